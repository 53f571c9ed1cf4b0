/*
 * Smooths float buffers in place with a one-pole low-pass whose state carries across calls, so
 * consecutive buffers are filtered as one stream.
 */
namespace Selrovel.Dsp;

/// <summary>
/// Single-pole low-pass for FM de-emphasis at the audio rate.
/// </summary>
public sealed class DeEmphasis
{
    private readonly float _alpha;
    private float _state;

    public DeEmphasis(double sampleRate, double timeConstantSeconds)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(timeConstantSeconds);
        // For example, 48 kHz with 50 µs gives a decay of exp(−1/2.4) ≈ 0.659, so alpha ≈ 0.341.
        _alpha = (float)(1 - Math.Exp(-1 / (sampleRate * timeConstantSeconds)));
    }

    public void Process(Span<float> buffer)
    {
        float state = _state;
        for (int i = 0; i < buffer.Length; ++i)
        {
            state += _alpha * (buffer[i] - state);
            buffer[i] = state;
        }
        _state = state;
    }
}
