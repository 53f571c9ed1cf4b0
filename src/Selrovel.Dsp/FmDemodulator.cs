using System.Numerics;

namespace Selrovel.Dsp;

/// <summary>Discriminates complex baseband with a quadrature discriminator, the primitive that wide-band FM radio, packet
/// video and the CPM family all share.</summary>
/// <remarks>Each output is the phase advance caused by one sample. Comparing against the consecutive sample rather than
/// against a fixed carrier phase gives the discriminator its noise immunity and its indifference to frequency offset:
/// a carrier that has drifted off centre simply maps to a constant, which the audio low-pass already removes.</remarks>
/// <param name="sampleRate">The complex input rate, samples per second.</param>
/// <param name="deviationHz">The peak frequency deviation. The full-scale output magnitude corresponds to it.</param>
public sealed class FmDemodulator : IDemodulator
{
    private readonly float _gain;
    private ComplexF _previous;

    public FmDemodulator(double sampleRate, double deviationHz)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(deviationHz);
        // atan2 returns radians per sample, and the peak deviation advances
        // 2π·deviationHz/sampleRate per sample, so this gain maps the peak to 1.0. At 240000 Hz
        // and 75000 Hz deviation the peak step is about 1.963 rad and the gain about 0.509.
        _gain = (float) (sampleRate / (2.0 * Math.PI * deviationHz));
    }

    public void Process(ReadOnlySpan<ComplexF> input, Span<float> audio)
    {
        if (audio.Length < input.Length) throw new ArgumentException("The audio buffer is shorter than the input.", nameof(audio));

        ComplexF previous = _previous;

        for (int n = 0; n < input.Length; n++)
        {
            ComplexF current = input[n];
            // Multiplying by the conjugate leaves the phase difference. Atan2 confines it to ±π,
            // so deviation beyond half the sample rate wraps.
            ComplexF step = current * previous.Conjugate();
            audio[n] = MathF.Atan2(step.Im, step.Re) * _gain;
            previous = current;
        }

        // Carrying the last sample across calls keeps the first output of the next buffer
        // continuous.
        _previous = previous;
    }
}
