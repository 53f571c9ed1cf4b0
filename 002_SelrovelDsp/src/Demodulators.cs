using System.Runtime.CompilerServices;

namespace Selrovel.Dsp;

/// <summary>
/// AM detector with a one-pole carrier level tracker.
/// </summary>
public sealed class AmDemodulator : IDemodulator
{
    private const double CarrierTimeConstant = 0.05;

    private readonly float _alpha;
    private float _carrier;

    public AmDemodulator(double sampleRate)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        // Per-sample smoothing factor, for example 1 − exp(−1/2400) ≈ 0.000417 at 48000 Hz.
        _alpha = (float)(1 - Math.Exp(-1 / (sampleRate * CarrierTimeConstant)));
    }
}

/// <summary>
/// Single-sideband detector whose mixing oscillator sits half the passband above or below
/// zero, depending on the sideband.
/// </summary>
public sealed class SsbDemodulator : IDemodulator
{
    private readonly double _step;
    private double _phase;

    public SsbDemodulator(double sampleRate, double bandwidthHz, Sideband sideband)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(bandwidthHz);
        // For example, 2400 Hz on the upper sideband puts the oscillator at +1200 Hz; on the lower
        // sideband it sits at −1200 Hz.
        double centre = sideband == Sideband.Upper ? bandwidthHz / 2 : -bandwidthHz / 2;
        _step = 2 * Math.PI * centre / sampleRate;
    }

}

/// <summary>
/// Continuous-wave detector: a beat oscillator at <see cref="BeatHz"/> and two cascaded
/// low-pass sections per component at half the filter width.
/// </summary>
public sealed class CwDemodulator : IDemodulator
{
    /// <summary>The beat-note oscillator's offset.</summary>
    public const double BeatHz = 700;

    private readonly Biquad _re1, _re2, _im1, _im2;
    private readonly double _step;
    private double _phase;

    public CwDemodulator(double sampleRate, double filterWidthHz)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(filterWidthHz);
        // Limits the corner to 700 Hz, never above BeatHz. Biquad.LowPass also throws if the
        // corner reaches half the sample rate.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(filterWidthHz, 1400);
        double cornerHz = filterWidthHz / 2;
        _re1 = Biquad.LowPass(sampleRate, cornerHz);
        _re2 = Biquad.LowPass(sampleRate, cornerHz);
        _im1 = Biquad.LowPass(sampleRate, cornerHz);
        _im2 = Biquad.LowPass(sampleRate, cornerHz);
        // Radians per sample, for example 2π·700/48000 ≈ 0.0916 at 48000 Hz.
        _step = 2 * Math.PI * BeatHz / sampleRate;
    }
}
