/*
 * Scales each sample of a buffer in place so that a tracked signal envelope is pulled toward a
 * target level, with the gain capped at a maximum. The envelope rises quickly on louder input and
 * decays slowly on quieter input, and it is carried between calls so consecutive buffers continue
 * smoothly.
 */
namespace Selrovel.Dsp;

/// <summary>
/// Fast attack, slow release automatic gain control.
/// </summary>
public sealed class Agc
{
    private const double AttackSeconds = 0.002;
    private const double ReleaseSeconds = 0.300;

    private readonly float _target;
    private readonly float _maxGain;
    private readonly float _attack;
    private readonly float _release;
    private float _envelope;

    public Agc(double sampleRate, double targetLevel = 0.3, double maxGainDb = 40.0)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(targetLevel);

        _target = (float)targetLevel;
        // Decibels converted to a linear amplitude factor, so the default 40 dB allows a gain of
        // at most 100.
        _maxGain = (float)Math.Pow(10.0, maxGainDb / 20.0);
        // One-pole smoothing coefficient 1 - exp(-1 / (rate * time)); at 48000 Hz the 2 ms attack
        // spans 96 samples and gives about 0.0104.
        _attack = (float)(1.0 - Math.Exp(-1.0 / (sampleRate * AttackSeconds)));
        _release = (float)(1.0 - Math.Exp(-1.0 / (sampleRate * ReleaseSeconds)));
    }

    public void Process(Span<float> buffer)
    {
        var envelope = _envelope;

        for (var index = 0; index < buffer.Length; index++)
        {
            var magnitude = Math.Abs(buffer[index]);
            // Moves the envelope a fraction of the way toward the current magnitude, using the
            // attack coefficient when the signal is rising and the release coefficient when it is
            // falling.
            envelope += (magnitude > envelope ? _attack : _release) * (magnitude - envelope);

            // Divide by the larger of envelope and sample so a sudden peak is
            // not amplified beyond the target level.
            var divisor = Math.Max(envelope, magnitude);
            // When even the maximum gain cannot reach the target, including silence where the
            // divisor is zero, the gain is clamped to the maximum instead of dividing.
            var gain = divisor * _maxGain > _target ? _target / divisor : _maxGain;
            buffer[index] *= gain;
        }

        _envelope = envelope;
    }
}
