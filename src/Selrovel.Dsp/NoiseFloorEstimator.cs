namespace Selrovel.Dsp;

/// <summary>
/// Estimates each channel's noise floor from the lower quartile of the channel powers
/// around it, scaled back to the scale of the mean.
/// </summary>
public sealed class NoiseFloorEstimator
{
    /// <summary>Φ⁻¹(¼), the standard normal's lower quartile.</summary>
    private const double LowerQuartileZ = -0.6745;

    private readonly int _channelCount;
    private readonly int _halfWindow;
    private readonly float _quartileToMean;
    private readonly float[] _scratch;

    /// <param name="channelCount">Number of channels <see cref="Estimate"/> takes and produces.</param>
    /// <param name="halfWindow">Neighbours either side the level is taken over.</param>
    /// <param name="effectiveAverages">
    /// Uncorrelated powers averaged per channel; the quartile lies
    /// <c>LowerQuartileZ / √effectiveAverages</c> of the mean below it.
    /// </param>
    public NoiseFloorEstimator(int channelCount, int halfWindow, double effectiveAverages)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(channelCount, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(halfWindow, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(effectiveAverages, 1);
        _channelCount = channelCount;
        _halfWindow = halfWindow;
        _scratch = new float[2 * halfWindow + 1];
        // For example, 16 averages give 1/(1 − 0.6745/4) ≈ 1.203. At the minimum of 1 the factor
        // is about 3.07, and the denominator stays positive.
        _quartileToMean = (float)(1 / (1 + LowerQuartileZ / Math.Sqrt(effectiveAverages)));
    }

    /// <param name="channelPower">The <see cref="ChannelPowerMeter"/>'s output.</param>
    /// <param name="floor">One estimate per channel, in the same units.</param>
    public void Estimate(ReadOnlySpan<float> channelPower, Span<float> floor)
    {
        if (channelPower.Length != _channelCount || floor.Length != _channelCount)
            throw new ArgumentException("Buffer sizes do not match the estimator's channel count.");

        for (int i = 0; i < _channelCount; ++i)
        {
            // Near the ends the window is clipped, so channel 0 with halfWindow 3 sorts only 4
            // powers.
            int low = Math.Max(0, i - _halfWindow);
            int high = Math.Min(_channelCount - 1, i + _halfWindow);
            // The scratch array is shared, so Estimate must not run concurrently on one instance.
            Span<float> span = _scratch.AsSpan(0, high - low + 1);
            channelPower.Slice(low, span.Length).CopyTo(span);
            span.Sort();
            // Index Length/4: 1 for both 7 and 4 values.
            floor[i] = span[span.Length / 4] * _quartileToMean;
        }
    }
}
