namespace Selrovel.Devices.Airspy;

/// <summary>Configuration for an <see cref="AirspyIqSource"/> connection.</summary>
public sealed record AirspyOptions
{
    /// <summary>
    /// Capacity of the internal receiver ring buffer, expressed as the wall-clock time it
    /// holds at <see cref="IIqSource.SampleRate"/>. Resolved against that rate when the
    /// source opens.
    /// </summary>
    /// <remarks>
    /// Unlike a file source, the hardware driver drains the radio at a fixed cadence: if the
    /// consumer falls further behind than the ring holds, the ring overwrites the section that
    /// is being read. Size this for the DSP pipeline's worst-case stall. The default is ample
    /// for a GPU filter pipeline; lower rates or heavier DSP warrant more.
    /// </remarks>
    public TimeSpan BufferTime { get; init; } = ReceiverRing.DefaultTime;

    /// <summary>
    /// Capacity of the internal receiver ring buffer, in complex samples. Overrides
    /// <see cref="BufferTime"/> when set. Must be greater than zero.
    /// </summary>
    /// <remarks>
    /// Mirrors <see cref="RtlSdrOptions.BufferSamples"/>. Prefer <see cref="BufferTime"/> for
    /// sample-rate independence.
    /// </remarks>
    public int? BufferSamples { get; init; }
    /// <summary>
    /// Maximum time a synchronous <see cref="AirspyIqSource.Read(System.Span{System.Numerics.Complex})"/> call
    /// waits for samples before returning an empty result. Default five seconds.
    /// </summary>
    public TimeSpan ReadTimeout { get; init; } = TimeSpan.FromSeconds(5);
}
