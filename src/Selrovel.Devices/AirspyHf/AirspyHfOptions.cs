/*
 * Immutable per-receiver settings: buffer time defaults to the receiver ring's default, and reads
 * time out after five seconds.
 */
namespace Selrovel.Devices.AirspyHf;

/// <summary>Per-receiver Airspy HF+ binding options.</summary>
public sealed record AirspyHfOptions
{
    public TimeSpan BufferTime { get; init; } = ReceiverRing.DefaultTime;
    /// <summary>
    /// Null by default, so no sample count is set unless one is given.
    /// </summary>
    public int? BufferSamples { get; init; }
    public TimeSpan ReadTimeout { get; init; } = TimeSpan.FromSeconds(5);
}
