/*
 * Holds whether raw sound is on, the chosen device, the available devices and an optional problem
 * key, as a value compared by contents.
 */
using System.Collections.Generic;
using System.Linq;

namespace Selrovel.Ui.State;

public sealed record RawSoundView(bool IsOn, string? Device, IReadOnlyList<string> Devices, string? Problem = null)
{
    public static RawSoundView Default { get; } = new(false, null, System.Array.Empty<string>(), null);

    /// <summary>
    /// Devices compare by contents, so an equal rebuilt list keeps the views equal.
    /// </summary>
    public bool Equals(RawSoundView? other) =>
        other is not null && IsOn == other.IsOn && Device == other.Device
        && Devices.SequenceEqual(other.Devices) && Problem == other.Problem;

    public override int GetHashCode() => System.HashCode.Combine(IsOn, Device, Devices.Count, Problem);
}
