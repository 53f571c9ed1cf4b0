using System;
using System.Collections.Generic;
using System.Linq;


namespace Selrovel.Engine;

/// <summary>One designation's share of the bands — Manual.txt section 13.4.8.</summary>
public sealed record BandShare(
    string BandName,
    long StartHz,
    long EndHz,
    int ChannelCount,
    int TuningCount)
{
    /// <summary>
    /// Every band touched by the scan, the lowest first (manual 13.4.8). Each channel counts
    /// once, and each screen counts once towards a band's tunings however many of its
    /// channels fall in that band. A band listed under no designation is left out.
    /// </summary>
    public static IReadOnlyList<BandShare> Of(IReadOnlyList<Screen> screens)
    {
        ArgumentNullException.ThrowIfNull(screens);
        var totals = new Dictionary<string, BandShare>(StringComparer.Ordinal);
        foreach (Screen screen in screens)
        {
            // Reset for each screen, so a band's tuning count rises at most once per screen
            // however many of its channels land there.
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (ScanChannel channel in screen.Channels)
            {
                // True only for this band's first channel on this screen; a band new to the totals
                // is always such a channel, so it starts at one tuning.
                bool merged = seen.Add(channel.RangeName);
                totals[channel.RangeName] = totals.TryGetValue(channel.RangeName, out BandShare? soFar)
                    ? soFar with
                    {
                        StartHz = Math.Min(soFar.StartHz, channel.FrequencyHz),
                        EndHz = Math.Max(soFar.EndHz, channel.FrequencyHz),
                        ChannelCount = soFar.ChannelCount + 1,
                        TuningCount = soFar.TuningCount + (merged ? 1 : 0),
                    }
                    : new BandShare(channel.RangeName, channel.FrequencyHz,
                        channel.FrequencyHz, ChannelCount: 1, TuningCount: 1);
            }
        }
        // Bands are ordered by their lowest channel seen; no screens or no channels gives an empty
        // list.
        return [.. totals.Values.OrderBy(static share => share.StartHz)];
    }
}
