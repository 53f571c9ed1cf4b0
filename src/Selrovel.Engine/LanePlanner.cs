using Selrovel.Dsp;
using Selrovel.Devices;

namespace Selrovel.Engine;

/// <summary>
/// Assigns scan channels to receiver lanes and plans each lane's screens. Channels filed to a receiver stay on
/// its lane; the rest are split so that every lane gets a balanced share of screens, cutting at a range
/// boundary where one lies next to the even share.
/// </summary>
public static class LanePlanner
{
    /// <summary>The default fraction of each receiver's rate usable before its alias edges.</summary>
    private const double DefaultUsableFraction = 0.8;

    /// <summary>
    /// Partitions <paramref name="channels"/> among the receivers and plans each lane's screens.
    /// </summary>
    /// <param name="receiverOfBand">The receiver's index per scan range, when ranges are known.</param>
    /// <param name="fixedTunings">Each lane's fixed tuning in hertz, or null for a lane whose tuning the scan
    /// chooses. A lane with a tuning plans a single screen at it, taking the channels that fit around it.</param>
    /// <param name="receiverOfChannel">The receiver's index per active channel's frequency, taking precedence
    /// over <paramref name="receiverOfBand"/>.</param>
    /// <param name="usableFractions">Each receiver's usable fraction of its rate, or null for
    /// <see cref="DefaultUsableFraction"/> on every lane.</param>
    public static IReadOnlyList<IReadOnlyList<Screen>> Plan(
        IEnumerable<ScanChannel> channels,
        IReadOnlyList<FrequencySpan> exclude,
        IReadOnlyList<int> sampleRatesHz,
        IReadOnlyDictionary<string, int>? receiverOfBand = null,
        IReadOnlyList<long?>? fixedTunings = null,
        IReadOnlyDictionary<long, int>? receiverOfChannel = null,
        IReadOnlyList<double>? usableFractions = null)
    {
        ArgumentNullException.ThrowIfNull(channels);
        ArgumentNullException.ThrowIfNull(sampleRatesHz);
        if (sampleRatesHz.Count == 0)
            throw new ArgumentException("There must be at least one receiver.", nameof(sampleRatesHz));
        if (usableFractions is not null && usableFractions.Count != sampleRatesHz.Count)
            throw new ArgumentException("There must be a usable fraction for every receiver.", nameof(usableFractions));

        // Any pinned lane sends the whole plan down the fixed-tuning path. The channels are
        // materialised once there because that path walks them several times.
        if (fixedTunings is not null && fixedTunings.Any(tuning => tuning is not null))
            return PlanAroundFixedTunings(
                channels is List<ScanChannel> all ? all : channels.ToList(),
                exclude, sampleRatesHz, receiverOfBand, fixedTunings, receiverOfChannel, usableFractions);

        var lanes = sampleRatesHz.Count;
        var own = new List<ScanChannel>[lanes];
        var rest = new List<ScanChannel>();
        for (var lane = 0; lane < lanes; lane++)
            own[lane] = new List<ScanChannel>();
        foreach (var channel in channels)
        {
            // A channel takes the receiver filed for it, else the one filed for its range; one with neither is
            // shared among the lanes below.
            var lane = receiverOfChannel is not null && receiverOfChannel.TryGetValue(channel.FrequencyHz, out var filed)
                && filed >= 0 && filed < lanes
                ? filed
                : receiverOfBand is not null && receiverOfBand.TryGetValue(channel.RangeName, out var filedRange) && filedRange >= 0 && filedRange < lanes
                    ? filedRange
                    : -1;
            (lane >= 0 ? own[lane] : rest).Add(channel);
        }
        // These are the screens each lane's own channels need on their own, so the even share
        // below can count them. A lane with no channels of its own needs zero and skips the
        // planner.
        var counts = own.Select((owned, lane) => owned.Count == 0 ? 0 : ScanPlanner.PlanChannels(owned, exclude, sampleRatesHz[lane], Fraction(lane)).Count).ToArray();

        var plans = new List<IReadOnlyList<Screen>>(lanes);
        var remaining = (IReadOnlyList<ScanChannel>)rest;
        for (var lane = 0; lane < lanes; lane++)
        {
            var receiversAfter = lanes - lane;
            // The shared channels are planned at this receiver's rate, so the share is counted in
            // this receiver's screens. The channels left over are planned afresh at the next
            // receiver's rate on the next pass.
            var planned = ScanPlanner.PlanChannels(remaining, exclude, sampleRatesHz[lane], Fraction(lane));

            // Each receiver from this one on is entitled to an equal share of all the screens left, its own
            // channels' screens included.
            var share = Math.Clamp((planned.Count + counts.Skip(lane).Sum() + receiversAfter - 1) / receiversAfter - counts[lane], 0, planned.Count);
            // The last lane takes everything still left, so no shared channel is dropped.
            var take = lane == lanes - 1 ? planned.Count : NearestBandBoundary(planned, share, receiversAfter - 1);
            plans.Add(own[lane].Count != 0
                // A lane with channels of its own plans them together with its share of the rest.
                ? ScanPlanner.PlanChannels(new List<ScanChannel>(own[lane]).Concat(planned.Take(take).SelectMany(screen => screen.Channels)).ToList(), exclude, sampleRatesHz[lane], Fraction(lane))
                : new List<Screen>(planned.Take(take)));
            remaining = planned.Skip(take).SelectMany(screen => screen.Channels).ToList();
        }
        return plans;

        double Fraction(int lane) => usableFractions?[lane] ?? DefaultUsableFraction;
    }

    // Moves a cut that falls inside a range by one screen onto a range boundary, when one lies there, so the range
    // is not split between two lanes.
    private static int NearestBandBoundary(IReadOnlyList<Screen> plan, int share, int receiversAfter)
    {
        // A cut at either end counts as a boundary. Anywhere else, a cut is a boundary only when
        // the range changes between the screens on either side.
        bool IsBoundary(IReadOnlyList<Screen> shares, int cut) =>
            cut <= 0 || cut >= shares.Count || shares[cut - 1].Channels[^1].RangeName != shares[cut].Channels[0].RangeName;

        if (IsBoundary(plan, share)) return share;

        // A later cut must still leave the receivers after it as many screens as the share left them, up to one each.
        var farthest = Math.Max(share, plan.Count - Math.Min(receiversAfter, plan.Count - share));
        // The earlier cut is tried first, so it wins a tie. A cut at zero is never chosen here.
        foreach (var step in new[] { share - 1, share + 1 })
            if (step > 0 && step <= farthest && IsBoundary(plan, step)) return step;
        return share;
    }

    private static IReadOnlyList<Screen>[] PlanAroundFixedTunings(
        List<ScanChannel> channels,
        IReadOnlyList<FrequencySpan> exclude,
        IReadOnlyList<int> sampleRatesHz,
        IReadOnlyDictionary<string, int>? receiverOfBand,
        IReadOnlyList<long?> fixedTunings,
        IReadOnlyDictionary<long, int>? receiverOfChannel,
        IReadOnlyList<double>? usableFractions)
    {
        // Each fixed-tuning lane plans a screen at its own tuning, taking the channels that fit within its usable
        // band without straddling the tuning or touching an excluded span.
        var plans = new IReadOnlyList<Screen>?[sampleRatesHz.Count];
        // These are the frequencies already claimed by an earlier pinned lane, so no channel lands
        // on two lanes.
        var taken = new HashSet<long>();
        for (var lane = 0; lane < plans.Length; lane++)
        {
            // Lanes past the end of the tunings, or with a null tuning, stay null here and are
            // planned below.
            if (lane >= fixedTunings.Count || fixedTunings[lane] is not { } tuning) continue;
            // This is half the usable band. For example, 2,400,000 Hz at 0.8 gives 960,000 Hz on
            // either side of the tuning.
            var half = sampleRatesHz[lane] * (usableFractions?[lane] ?? DefaultUsableFraction) / 2.0;
            var occupying = channels
                .Where(channel => !taken.Contains(channel.FrequencyHz)
                    && Math.Abs(channel.OccupiedCenterHz - tuning) + channel.BandwidthHz / 2.0 <= half
                    && (tuning <= channel.LowEdgeHz || tuning >= channel.HighEdgeHz)
                    && !exclude.Any(span => channel.HighEdgeHz > span.StartHz && channel.LowEdgeHz < span.EndHz))
                .DistinctBy(channel => channel.FrequencyHz)
                .OrderBy(channel => channel.FrequencyHz)
                .ToArray();
            taken.UnionWith(occupying.Select(channel => channel.FrequencyHz));
            // An empty array rather than null keeps a pinned lane that has no channels out of the
            // open lanes.
            plans[lane] = occupying.Length == 0 ? Array.Empty<Screen>() : new[] { new Screen(tuning, occupying) };
        }

        // The lanes without a fixed tuning share the channels the pinned ones left, with the receiver indices
        // renumbered among themselves.
        var open = Enumerable.Range(0, plans.Length).Where(lane => plans[lane] is null).ToArray();
        if (open.Length > 0)
        {
            // Filings that point at pinned lanes are dropped, so those channels join the shared
            // pool of the open lanes.
            var openOfBand = receiverOfBand is null ? null : receiverOfBand
                .Where(pair => Array.IndexOf(open, pair.Value) >= 0)
                .ToDictionary(pair => pair.Key, pair => Array.IndexOf(open, pair.Value));
            var openOfChannel = receiverOfChannel is null ? null : receiverOfChannel
                .Where(pair => Array.IndexOf(open, pair.Value) >= 0)
                .ToDictionary(pair => pair.Key, pair => Array.IndexOf(open, pair.Value));
            // Passing null tunings makes this call take the balancing path, so it recurses only
            // once.
            var openPlans = Plan(
                channels.Where(channel => !taken.Contains(channel.FrequencyHz)), exclude,
                open.Select(lane => sampleRatesHz[lane]).ToList(), openOfBand, null, openOfChannel,
                usableFractions is null ? null : open.Select(lane => usableFractions[lane]).ToList());
            for (var index = 0; index < open.Length; index++) plans[open[index]] = openPlans[index];
        }

        // Every entry is set by now: pinned lanes in the loop above, and the rest from the open
        // plan.
        return plans!;
    }
}
