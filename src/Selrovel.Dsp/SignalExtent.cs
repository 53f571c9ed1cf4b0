namespace Selrovel.Dsp;

/// <summary>
/// Finds where a signal lies in a window of power-spectrum bins: the runs of bins that stand
/// above a threshold, and the one that covers or lies nearest a channel's middle.
/// </summary>
public static class SignalExtent
{
    /// <summary>
    /// Looks in the window of <paramref name="count"/> bins from <paramref name="first"/> (which
    /// may be negative; bins wrap around the spectrum) for the signal nearest the window's bin
    /// <paramref name="middle"/>.
    /// </summary>
    /// <param name="bins">The spectrum, bin 0 first.</param>
    /// <param name="threshold">The level a bin must reach to count as part of a signal.</param>
    /// <param name="reach">How far from the middle, in bins, a signal may lie and still be found.</param>
    /// <param name="narrowest">The fewest bins a run must span to count as a signal.</param>
    /// <param name="apart">How far either side of a middle that no signal covers a signal must lie
    /// for the middle to sit in the valley between two.</param>
    /// <param name="signalMiddle">The found signal's middle, in bins from the window's middle.</param>
    /// <param name="atValley">Whether the middle lies below the threshold with a signal on either side
    /// within <paramref name="apart"/> bins.</param>
    /// <returns>Whether a signal lies within reach.</returns>
    public static bool Find(ReadOnlySpan<float> bins, int first, int count, int middle, float threshold,
        int reach, int narrowest, int apart, out float signalMiddle, out bool atValley)
    {
        signalMiddle = float.NaN;
        atValley = false;
        int size = bins.Length;
        int bestDistance = int.MaxValue;
        bool leftNear = false, rightNear = false;

        int start = -1;
        for (int i = 0; i <= count; i++)
        {
            bool above = i < count && bins[((first + i) % size + size) % size] >= threshold;
            if (above && start < 0)
                start = i;
            if (above || start < 0)
                continue;

            // The run of bins from start to end has just ended.
            int end = i - 1;
            int runStart = start;
            start = -1;
            if (end - runStart + 1 < narrowest)
                continue;

            int distance = end < middle ? middle - end : runStart > middle ? runStart - middle : 0;
            leftNear |= end < middle && distance <= apart;
            rightNear |= runStart > middle && distance <= apart;
            if (distance <= reach && distance < bestDistance)
            {
                bestDistance = distance;
                signalMiddle = (runStart + end) / 2f - middle;
            }
        }

        atValley = bestDistance > 0 && leftNear && rightNear;
        return bestDistance != int.MaxValue;
    }
}
