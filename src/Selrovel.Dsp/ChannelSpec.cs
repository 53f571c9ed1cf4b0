namespace Selrovel.Dsp;

/// <summary>The requirements for extracting one decimated channel.</summary>
public readonly record struct ChannelSpec(
    double Center,
    double Bandwidth,
    double Transition,
    double AttenuationDb = 70.0)
{
    /// <summary>
    /// The lowest output rate the caller needs, as a fraction of the input
    /// sample rate.
    /// </summary>
    public double MinimumOutputRate { get; init; }
}
