using System.Runtime.CompilerServices;

namespace Selrovel.Engine;

/// <summary>
/// The unit a scan is built of: one tuned frequency, the band it came from and how to listen to it.
/// </summary>
/// <remarks>
/// <para>
/// It is the unit the planning works in: <see cref="ScanPlanner.PlanChannels"/> takes them as they arrive
/// and returns them grouped into the screens a device must be held on.
/// </para>
/// </remarks>
/// <param name="FrequencyHz">The placed frequency, where the hardware's centre goes.</param>
/// <param name="BandwidthHz">The width the channel lives in, placed or not.</param>
/// <param name="Modulation">How the channel is listened to — what <see cref="OccupiedCenterHz"/> means.</param>
/// <param name="RangeName">The configured label of the band the channel came from.</param>
public sealed record ScanChannel(long FrequencyHz, int BandwidthHz, Modulation Modulation, string RangeName)
{
    /// <summary>The placed frequency, where the hardware's centre goes.</summary>
    public long FrequencyHz { get; init; } = FrequencyHz;

    /// <summary>The width the channel lives in, placed or not.</summary>
    public int BandwidthHz { get; init; } = BandwidthHz;

    /// <summary>How the channel is listened to — and so what <see cref="OccupiedCenterHz"/> means.</summary>
    public Modulation Modulation { get; init; } = Modulation;

    /// <summary>The configured label of the band the channel came from — the channels made from one share it.</summary>
    public string RangeName { get; init; } = RangeName;

    /// <summary>The channel's own name, set by whoever builds it.</summary>
    public string Name { get; init; }

    /// <summary>
    /// Where the channel's energy is expected to sit: on the placement itself for most modulations, and offset
    /// half a bandwidth into the passband for <see cref="Modulation.Usb"/> and <see cref="Modulation.Lsb"/>.
    /// </summary>
    public double OccupiedCenterHz => Modulation switch
    {
        Modulation.Usb => FrequencyHz + (BandwidthHz / 2.0),
        Modulation.Lsb => FrequencyHz - (BandwidthHz / 2.0),
        _ => FrequencyHz
    };

    /// <summary>The lower edge of the band the channel's energy occupies.</summary>
    public double LowEdgeHz => OccupiedCenterHz - (BandwidthHz / 2.0);

    /// <summary>The upper edge of the band the channel's energy occupies.</summary>
    public double HighEdgeHz => OccupiedCenterHz + (BandwidthHz / 2.0);
}
