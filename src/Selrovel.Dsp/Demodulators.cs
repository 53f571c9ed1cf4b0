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

    public void Process(ReadOnlySpan<ComplexF> input, Span<float> audio)
    {
        if (audio.Length < input.Length) throw new ArgumentException("The audio buffer is shorter than the input.", nameof(audio));

        float carrier = _carrier;
        for (int n = 0; n < input.Length; n++)
        {
            // The envelope less the slowly tracked carrier level leaves the modulation, centred
            // on zero.
            float envelope = input[n].Magnitude;
            carrier += _alpha * (envelope - carrier);
            audio[n] = envelope - carrier;
        }
        _carrier = carrier;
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

    public void Process(ReadOnlySpan<ComplexF> input, Span<float> audio)
    {
        if (audio.Length < input.Length) throw new ArgumentException("The audio buffer is shorter than the input.", nameof(audio));

        double phase = _phase;
        for (int n = 0; n < input.Length; n++)
        {
            // Shifting the passband's centre up (or down) by half the bandwidth puts the
            // suppressed carrier at zero; the real part is then the audio.
            var (sin, cos) = Math.SinCos(phase);
            ComplexF sample = input[n];
            audio[n] = (float)(sample.Re * cos - sample.Im * sin);
            phase += _step;
            if (phase > Math.PI) phase -= 2 * Math.PI;
            else if (phase < -Math.PI) phase += 2 * Math.PI;
        }
        _phase = phase;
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

    public void Process(ReadOnlySpan<ComplexF> input, Span<float> audio)
    {
        if (audio.Length < input.Length) throw new ArgumentException("The audio buffer is shorter than the input.", nameof(audio));

        double phase = _phase;
        for (int n = 0; n < input.Length; n++)
        {
            // Both low-pass sections narrow each component to half the filter width; the beat
            // oscillator then lifts the carrier to BeatHz, and the real part is the tone.
            double re = _re2.Next(_re1.Next(input[n].Re));
            double im = _im2.Next(_im1.Next(input[n].Im));
            var (sin, cos) = Math.SinCos(phase);
            audio[n] = (float)(re * cos - im * sin);
            phase += _step;
            if (phase > Math.PI) phase -= 2 * Math.PI;
        }
        _phase = phase;
    }
}
