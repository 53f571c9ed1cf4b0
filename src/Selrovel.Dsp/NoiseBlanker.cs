namespace Selrovel.Dsp;

/// <summary>
/// Takes out impulse noise (clicks) ahead of the channelizer: a sample whose magnitude stands
/// more than a set factor above the running mean magnitude is zeroed.
/// </summary>
public sealed class NoiseBlanker
{
    private readonly float _threshold;
    private readonly float _alpha;
    private float _mean;

    /// <param name="sampleRate">The I/Q rate, samples per second.</param>
    /// <param name="threshold">How many times the mean magnitude a sample must reach to be blanked.</param>
    /// <param name="averageSeconds">The time constant of the mean magnitude.</param>
    public NoiseBlanker(int sampleRate, double threshold, double averageSeconds)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(averageSeconds);
        _threshold = (float)threshold;
        _alpha = (float)(1 - Math.Exp(-1 / (sampleRate * averageSeconds)));
    }

    /// <summary>Blanks the impulses in place.</summary>
    public void Process(Span<ComplexF> samples)
    {
        float mean = _mean;
        for (int n = 0; n < samples.Length; n++)
        {
            float magnitude = samples[n].Magnitude;
            // Until a level is known, the first sample sets it.
            if (mean == 0)
                mean = magnitude;
            else if (magnitude > _threshold * mean)
            {
                samples[n] = default;
                magnitude = _threshold * mean;
            }
            // A blanked sample feeds the mean at the threshold, so a short impulse barely moves
            // it, while a signal that comes on at once lifts it within milliseconds and is then
            // let through.
            mean += _alpha * (magnitude - mean);
        }
        _mean = mean;
    }
}
