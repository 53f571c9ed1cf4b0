using System.Runtime.CompilerServices;

namespace Selrovel.Engine;

/// <summary>
/// Splits scan ranges into screens: groups of channels a single device, with its usable bandwidth, can all measure
/// while tuned once per group.
/// </summary>
public static class ScanPlanner
{
    /// <summary>
    /// The fraction of the sample rate that a screen's tuned frequency is preferably kept clear of every channel,
    /// since the receiver's centre is where DC offset and local-oscillator leakage show up.
    /// </summary>
    public const double DcClearanceFraction = 0.01;

    /// <summary>
    /// Groups the ranges into screens sorted by <see cref="Screen.CenterHz"/>, each channel in
    /// <see cref="Screen.Channels"/> within `usableFraction * sampleRateHz / 2` of its screen's center.
    /// </summary>
    /// <param name="include">The ranges to scan. Must be non-null; may be empty.</param>
    /// <param name="exclude">The spans to leave unscanned. Must be non-null; may be empty.</param>
    /// <param name="sampleRateHz">The device's sample rate in samples per second — its bandwidth in hertz.</param>
    /// <param name="usableFraction">
    /// The portion of <paramref name="sampleRateHz"/> that is usable — not the device's weakest-response edges —
    /// and therefore the width of every screen. Defaults to 0.8.
    /// </param>
    /// <returns>One screen per tuned frequency, sorted by <see cref="Screen.CenterHz"/>.</returns>
    public static IReadOnlyList<Screen> Plan(
        IReadOnlyList<ScanRange> include,
        IReadOnlyList<FrequencySpan> exclude,
        int sampleRateHz,
        double usableFraction = 0.8)
    {
        ArgumentNullException.ThrowIfNull(include);
        ArgumentNullException.ThrowIfNull(exclude);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRateHz);
        if (usableFraction is <= 0 or > 1)
            throw new ArgumentOutOfRangeException(nameof(usableFraction), usableFraction, "Usable fraction must be within (0, 1].");

        var usable = sampleRateHz * usableFraction;
        var channels = new List<ScanChannel>();
        foreach (var range in include)
        {
            if (range.EndHz < range.StartHz || range.StepHz <= 0 || range.BandwidthHz <= 0 || range.BandwidthHz > usable)
                throw new ArgumentException($"Range '{range.Name}' is not valid for a {sampleRateHz} Hz screen.", nameof(include));

            for (var frequency = range.StartHz; frequency <= range.EndHz; frequency += range.StepHz)
                channels.Add(new ScanChannel(frequency, range.BandwidthHz, range.Modulation, range.Name));
        }

        return PlanChannels(channels, exclude, sampleRateHz, usableFraction);
    }

    /// <summary>
    /// Groups channels already built into screens sorted by <see cref="Screen.CenterHz"/>, each within
    /// `usableFraction * sampleRateHz / 2` of its screen's center.
    /// </summary>
    /// <param name="channels">The channels to group. Must be non-null; may be empty.</param>
    /// <param name="exclude">The spans to leave unscanned. Must be non-null; may be empty.</param>
    /// <param name="sampleRateHz">The device's sample rate in samples per second — its bandwidth in hertz.</param>
    public static IReadOnlyList<Screen> PlanChannels(
        IEnumerable<ScanChannel> channels,
        IReadOnlyList<FrequencySpan> exclude,
        int sampleRateHz,
        double usableFraction = 0.8)
    {
        ArgumentNullException.ThrowIfNull(channels);
        ArgumentNullException.ThrowIfNull(exclude);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRateHz);
        if (usableFraction is <= 0 or > 1)
            throw new ArgumentOutOfRangeException(nameof(usableFraction), usableFraction, "Usable fraction must be within (0, 1].");

        var usable = sampleRateHz * usableFraction;

        // The same frequency given twice is one tuning, not two: de-duplicate before planning, keeping the first
        // channel given for it, so a screen never tunes — or reports — it twice.
        var kept = new SortedDictionary<long, ScanChannel>();
        foreach (var channel in channels)
        {
            if (channel.BandwidthHz <= 0 || channel.BandwidthHz > usable)
                throw new ArgumentException($"Channel {channel.FrequencyHz} Hz is not valid for a {sampleRateHz} Hz screen.", nameof(channels));
            if (!exclude.Any(span => HighEdge(channel) > span.StartHz && LowEdge(channel) < span.EndHz))
                kept.TryAdd(channel.FrequencyHz, channel);
        }

        var all = kept.Values.ToArray();
        var screens = new List<Screen>();

        for (var first = 0; first < all.Length;)
        {
            var leftmostEdge = LowEdge(all[first]);

            // Start from the widest run of consecutive channels that fits in the usable span.
            var last = first;
            while (last + 1 < all.Length && HighEdge(all[last + 1]) <= leftmostEdge + usable)
                last++;

            // Shrink the run until a center can be placed for it; a single channel that cannot be placed is an error.
            long center;
            while (!TryPlaceCenter(all, first, last, usable, sampleRateHz, out center))
            {
                if (last == first)
                    throw new InvalidOperationException(
                        $"No tuning can hold the channel at {all[first].FrequencyHz} Hz clear of the receiver's centre.");

                last = HasAGapInside(all, first, last)
                    ? last - 1
                    : Math.Max(first, LastWithin(all, first, last - 1, usable / 2));
            }

            screens.Add(new Screen(center, all[first..(last + 1)]));
            first = last + 1;
        }

        return screens;
    }

    /// <summary>Whether the channels between <paramref name="first"/> and <paramref name="last"/> fail to overlap
    /// somewhere, edges that only touch counting as a gap.</summary>
    private static bool HasAGapInside(ScanChannel[] channels, int first, int last)
    {
        var reach = HighEdge(channels[first]);
        for (var i = first + 1; i <= last; i++)
        {
            if (reach <= LowEdge(channels[i])) return true;
            reach = Math.Max(reach, HighEdge(channels[i]));
        }

        return false;
    }

    /// <summary>The largest index <c>e</c> in <c>first..max</c> with
    /// <c>HighEdge(channels[e]) - LowEdge(channels[first]) &lt;= usableSpan</c>, or <c>first</c> if none.</summary>
    private static int LastWithin(ScanChannel[] channels, int first, int max, double usableSpan)
    {
        var leftmostEdge = LowEdge(channels[first]);
        var last = max;
        while (last > first && HighEdge(channels[last]) - leftmostEdge > usableSpan)
            last--;

        return last;
    }

    /// <summary>Whether no channel's footprint — its span plus an <paramref name="clearance"/> guard on each
    /// edge — contains <paramref name="at"/>, considering only channels between <paramref name="first"/> and
    /// <paramref name="last"/> (inclusive).</summary>
    private static bool IsClear(ScanChannel[] channels, int first, int last, long at, double clearance, double widest)
    {
        var footprint = widest + clearance;

        // Channels are ascending, so a binary search finds the first channel whose frequency lies a full
        // footprint above `at`, and the scan below walks down from there until the frequencies fall a full
        // footprint below it.
        var low = first;
        var high = last + 1;
        while (low < high)
        {
            var mid = (low + high) / 2;
            if (channels[mid].FrequencyHz < at + footprint)
                low = mid + 1;
            else
                high = mid;
        }

        for (var i = low - 1; i >= first && channels[i].FrequencyHz + footprint > at; i--)
        {
            // Touching either edge of the guarded span does not enter it — only lying strictly inside does.
            if (at <= channels[i].LowEdgeHz - clearance || at >= channels[i].HighEdgeHz + clearance) continue;
            return false;
        }

        return true;
    }

    /// <summary>
    /// The candidate centers are tried in order: one between the channels' outer edges that falls in no channel,
    /// then one anywhere within reach that stays <see cref="DcClearanceFraction"/> of the sample rate clear of
    /// every channel, then one anywhere within reach that falls in no channel.
    /// </summary>
    private static bool TryPlaceCenter(ScanChannel[] channels, int first, int last, double usable, int sampleRateHz, out long center)
    {
        return TryPlaceCenter(channels, first, last, usable, 0, inside: true, out center)
               || TryPlaceCenter(channels, first, last, usable, sampleRateHz * DcClearanceFraction, inside: false, out center)
               || TryPlaceCenter(channels, first, last, usable, 0, inside: false, out center);
    }

    /// <summary>The candidate nearest the midpoint of the channels' outer edges — the midpoint itself, or just
    /// beyond either edge of a channel by <paramref name="clearance"/> widened to whole steps — that keeps every
    /// channel within half of <paramref name="usable"/> of it, lies strictly between the outer edges when
    /// <paramref name="inside"/> is set, and is clear of every channel's guarded span.</summary>
    private static bool TryPlaceCenter(
        ScanChannel[] channels,
        int first,
        int last,
        double usable,
        double clearance,
        bool inside,
        out long center)
    {
        var group = channels[first..(last + 1)];
        var low = group.Min(LowEdge);
        var high = group.Max(HighEdge);
        var ideal = (low + high) / 2.0;

        // Candidates: the rounded midpoint, and the whole hertz just outside each channel's guarded edges,
        // tried nearest the midpoint first.
        var candidates = group
            .SelectMany((_, i) =>
            {
                var step = Step(channels, first + i, first, last);

                var guard = WholeSteps(clearance, step);
                return new[]
                {
                    Math.Floor(LowEdge(channels[first + i]) - guard),
                    Math.Ceiling(HighEdge(channels[first + i]) + guard)
                };
            })
            .Prepend(Math.Round(ideal))
            .OrderBy(c => Math.Abs(c - ideal));

        var widest = 0.0;
        for (var i = first; i <= last; i++) widest = Math.Max(widest, channels[i].BandwidthHz);

        foreach (var candidate in candidates)
        {
            var at = (long)candidate;
            if (Math.Max(at - low, high - at) > usable / 2) continue;
            if (inside && (at <= low || at >= high)) continue;
            if (!IsClear(channels, first, last, at, clearance, widest)) continue;

            center = at;
            return true;
        }

        center = default;
        return false;
    }

    /// <summary>The distance from a channel to its nearest neighbor between <paramref name="first"/> and
    /// <paramref name="last"/>, or its own bandwidth when it has no neighbor there or shares a neighbor's
    /// frequency.</summary>
    private static double Step(ScanChannel[] channels, int at, int first, int last)
    {
        var step = double.PositiveInfinity;
        if (at > first) step = Math.Min(step, channels[at].FrequencyHz - channels[at - 1].FrequencyHz);
        if (at < last) step = Math.Min(step, channels[at + 1].FrequencyHz - channels[at].FrequencyHz);
        return double.IsPositiveInfinity(step) || step <= 0 ? channels[at].BandwidthHz : step;
    }

    /// <summary>Rounds <paramref name="clearance"/> up to a whole number of <paramref name="step"/>s;
    /// no clearance stays zero.</summary>
    private static double WholeSteps(double clearance, double step) =>
        clearance <= 0 ? 0 : Math.Ceiling(clearance / step) * step;

    private static double LowEdge(ScanChannel channel) => channel.LowEdgeHz;

    private static double HighEdge(ScanChannel channel) => channel.HighEdgeHz;
}
