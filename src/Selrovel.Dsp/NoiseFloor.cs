namespace Selrovel.Dsp;

/// <summary>
/// Tail statistics of averaged noise power.
/// </summary>
public static class NoiseLevel
{
    private const int MostSamples = 2000;

    /// <summary>
    /// The level, in dB over the mean, that the average of <paramref name="bins"/> independent
    /// noise powers exceeds once in <paramref name="odds"/> tries. Averages beyond
    /// <see cref="MostSamples"/> are taken as that many, which puts the level a little high.
    /// </summary>
    public static double ReachedOnceInDb(int bins, double odds)
    {
        int averages = Math.Clamp(bins, 1, MostSamples);
        double target = -Math.Log(odds);
        // The tail falls as the level rises; the single-power tail e^-x bounds the top.
        double low = 0, high = Math.Max(2, 2 * Math.Log(odds));
        for (int i = 0; i < 100; i++)
        {
            double level = (low + high) / 2;
            if (LogTail(averages, level) > target) low = level;
            else high = level;
        }
        return 10 * Math.Log10((low + high) / 2);
    }

    /// <summary>
    /// The logarithm of <c>e^-λ · Σ_{k &lt; averages} λ^k / k!</c> with
    /// <c>λ = averages · effectiveAverages</c>, summed in log space so that small tails do
    /// not underflow.
    /// </summary>
    private static double LogTail(int averages, double effectiveAverages)
    {
        // For example, 4 averages with effectiveAverages 1 give λ = 4.
        double lambda = averages * effectiveAverages;
        double logLambda = Math.Log(lambda);
        double shift = 0, running = double.NegativeInfinity, sum = 0;
        for (int k = 0; k < averages; k++)
        {
            // shift accumulates log k!, so term is log(λ^k / k!).
            shift += k == 0 ? 0 : Math.Log(k);
            double term = k * logLambda - shift;
            // Log-sum-exp: running holds the largest term so far and sum holds Σ exp(term −
            // running). When a larger term arrives, the old sum is rescaled to it.
            if (term > running)
            {
                sum = sum * Math.Exp(running - term) + 1;
                running = term;
            }
            else
                sum += Math.Exp(term - running);
        }
        // With averages of zero or less the loop never runs, and the result is negative infinity.
        return -lambda + running + Math.Log(sum);
    }
}

/// <summary>
/// One channel's band of a power spectrum.
/// </summary>
/// <param name="Center">Cycles per sample, must lie within ±0.5.</param>
/// <param name="Width">Cycles per sample whose bins are summed.</param>
public readonly record struct ChannelBand(double Center, double Width);

/// <summary>
/// Sums power-spectrum bins into per-channel powers. Each channel covers the whole bins
/// inside its band, at least one.
/// </summary>
public sealed class ChannelPowerMeter
{
    /// <summary>The number of adjacent bins <see cref="MeasureLine"/> sums.</summary>
    public const int LineBins = 4;

    private readonly int _blockSize;
    private readonly int[] _firstBin;
    private readonly int[] _binCount;

    public ChannelPowerMeter(int blockSize, IReadOnlyList<ChannelBand> channels)
    {
        ArgumentNullException.ThrowIfNull(channels);
        // Bins are indexed with & (blockSize − 1), which wraps correctly only when blockSize is a
        // power of two.
        _blockSize = blockSize;
        _firstBin = new int[channels.Count];
        _binCount = new int[channels.Count];
        for (int i = 0; i < channels.Count; ++i)
        {
            (double center, double width) = channels[i];
            if (width <= 0 || Math.Abs(center) + width / 2 > 0.5)
                throw new ArgumentOutOfRangeException(nameof(channels), channels[i],
                    "Channel must lie within ±0.5 cycles per sample.");

            double low = center - width / 2, high = center + width / 2;
            // Only whole bins inside the band are counted. Worked example with 1024 bins, centre
            // 0.1 and width 0.01: 97.28 rounds up to 98, 107.52 rounds down to 107, giving 10
            // bins.
            int first = (int)Math.Ceiling(low * blockSize);
            // A band lying between two bins still gets one bin.
            int count = Math.Max(1, (int)Math.Floor(high * blockSize) - first + 1);

            // C# % keeps the sign of the dividend, hence the double modulo. For example, a centre
            // of −0.1 starts at −107, which wraps to 917.
            _firstBin[i] = (first % blockSize + blockSize) % blockSize;
            _binCount[i] = count;
        }
    }

    public int ChannelCount => _firstBin.Length;

    public int BinCount(int channel) => _binCount[channel];

    /// <summary>Each channel's summed bin power, divided by 1.5.</summary>
    public void Measure(ReadOnlySpan<float> power, Span<float> channelPower)
    {
        if (power.Length != _blockSize || channelPower.Length != ChannelCount)
            throw new ArgumentException("Buffer sizes do not match the meter's block size and channel count.");

        // Lets a band that spans bin 0 wrap from the top of the spectrum to the bottom.
        int mask = _blockSize - 1;
        for (int channel = 0; channel < _firstBin.Length; ++channel)
        {
            float sum = 0;
            int first = _firstBin[channel];
            for (int bin = 0; bin < _binCount[channel]; ++bin)
                sum += power[(first + bin) & mask];
            channelPower[channel] = sum / 1.5f;
        }
    }

    /// <summary>
    /// Each channel's strongest run of <see cref="LineBins"/> adjacent bins (or all of its
    /// bins if it has fewer), divided by 1.5.
    /// </summary>
    public void MeasureLine(ReadOnlySpan<float> power, Span<float> line)
    {
        if (power.Length != _blockSize || line.Length != ChannelCount)
            throw new ArgumentException("Buffer sizes do not match the meter's block size and channel count.");

        int mask = _blockSize - 1;
        for (int channel = 0; channel < _firstBin.Length; ++channel)
        {
            int first = _firstBin[channel];
            int count = _binCount[channel];
            int span = Math.Min(LineBins, count);
            float sum = 0;
            for (int bin = 0; bin < span; ++bin)
                sum += power[(first + bin) & mask];
            float best = sum;
            for (int bin = span; bin < count; ++bin)
            {
                // Sliding sum: adds the bin entering the run and drops the one leaving it.
                sum += power[(first + bin) & mask] - power[(first + bin - span) & mask];
                best = Math.Max(best, sum);
            }
            line[channel] = best / 1.5f;
        }
    }

    /// <summary>
    /// Splits each channel's bins into <paramref name="pointsPerChannel"/> runs and writes
    /// the peak bin power of each, channel by channel.
    /// </summary>
    public void MeasurePeaks(ReadOnlySpan<float> power, int pointsPerChannel, Span<float> peaks)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(pointsPerChannel, 1);
        if (power.Length != _blockSize || peaks.Length != pointsPerChannel * ChannelCount)
            throw new ArgumentException(
                "Buffer sizes do not match the meter's block size, channel count and points per channel.");

        int mask = _blockSize - 1;
        for (int channel = 0; channel < _firstBin.Length; ++channel)
        {
            int first = _firstBin[channel];
            int count = _binCount[channel];
            for (int point = 0; point < pointsPerChannel; ++point)
            {
                // Point p covers bins [p·count/n, (p+1)·count/n), with long arithmetic so the
                // product cannot overflow. For example, 10 bins in 4 points split as 0–2, 2–5, 5–7
                // and 7–10.
                int start = (int)((long)point * count / pointsPerChannel);
                // Each point reads at least one bin even when points outnumber bins.
                int end = Math.Max(start + 1, (int)((long)(point + 1) * count / pointsPerChannel));
                float peak = 0;
                for (int bin = start; bin < end; ++bin)
                    peak = Math.Max(peak, power[(first + bin) & mask]);
                peaks[channel * pointsPerChannel + point] = peak;
            }
        }
    }
}
