namespace Selrovel.Simulation;

using Selrovel.Dsp;

/// <summary>
/// A narrow-FM transmission, keyed over <see cref="Emitter.Schedule"/>.
/// </summary>
/// <param name="FrequencyHz">The emitter's frequency.</param>
/// <param name="LevelDbfs">Its level in dBFS.</param>
/// <param name="DeviationHz">Peak frequency deviation, in Hz.</param>
/// <param name="ToneHz">The test tone, in Hz.</param>
public sealed record NfmEmitter(
    long FrequencyHz,
    double LevelDbfs,
    double DeviationHz,
    double ToneHz)
    : Emitter(FrequencyHz, LevelDbfs)
{
    /// <summary>CTCSS guard tone, in Hz; null leaves no subtone.</summary>
    public double? CtcssHz { get; init; }

    /// <summary>DCS code; null means no DCS.</summary>
    public int? DcsCode { get; init; }

    /// <summary>Whether the DCS word is bit-inverted on the air.</summary>
    public bool DcsInverted { get; init; }

    /// <summary>Audio to modulate.</summary>
    public AudioClip? Audio { get; init; }

    /// <summary>Whether the modulating audio is pre-emphasised.</summary>
    public bool PreEmphasis { get; init; } = true;
}
