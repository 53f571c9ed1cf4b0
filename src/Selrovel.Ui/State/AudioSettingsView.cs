/*
 * Holds the audio device choice, device list, buffer, gain and hiss filter as an immutable value
 * whose equality looks at the device list's contents.
 */
using System.Collections.Generic;
using System.Linq;

namespace Selrovel.Ui.State;

public sealed record AudioSettingsView(string? Device, IReadOnlyList<string> Devices, int BufferMs, double GainDb,
    bool HissFilter)
{
    public static AudioSettingsView Default { get; } = new(null, System.Array.Empty<string>(), 80, 0, false);

    /// <summary>
    /// Devices are compared element by element, so separately built lists with the same names make
    /// equal views.
    /// </summary>
    public bool Equals(AudioSettingsView? other) =>
        other is not null && Device == other.Device && Devices.SequenceEqual(other.Devices)
        && BufferMs == other.BufferMs && GainDb.Equals(other.GainDb) && HissFilter == other.HissFilter;

    public override int GetHashCode() => System.HashCode.Combine(Device, Devices.Count, BufferMs, GainDb, HissFilter);
}
