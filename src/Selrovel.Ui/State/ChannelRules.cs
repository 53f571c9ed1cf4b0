namespace Selrovel.Ui.State;

/// <summary>
/// Rules for a saved channel: name, frequency, an optional tunable range, bandwidth, way of listening
/// and tags.
/// </summary>
public static class ChannelRules
{
    /// <summary>Longest name.</summary>
    public const int MaxNameLength = 60;

    /// <summary>Most tags on one channel.</summary>
    public const int MaxTags = 10;

    /// <summary>Longest tag.</summary>
    public const int MaxTagLength = 30;

    /// <summary>
    /// The tags of a channel, tidied: trimmed at the edges, empty ones dropped, each once without
    /// regard to case, in alphabetical order without regard to case.
    /// </summary>
    public static IReadOnlyList<string> TidyTags(IEnumerable<string?> tags)
        => [.. (tags ?? Array.Empty<string>())
            .Select(tag => (tag ?? string.Empty).Trim())
            .Where(tag => tag.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Order(StringComparer.OrdinalIgnoreCase)];

    /// <summary>
    /// What is wrong with a channel: the name by length; the frequency positive and, where the
    /// hardware tunes over a declared range, inside it; the bandwidth positive and within the limit;
    /// the way of listening a known one; the tags by count, length and the reserved comma.
    /// </summary>
    /// <param name="tunable">The hardware's tunable range, or <c>null</c> when it does not tune over a declared range.</param>
    /// <returns>The resource key of the problem, or <c>null</c> when the channel passes.</returns>
    public static string? Problem(SavedChannelView? channel, TunableSpan? tunable)
    {
        // The name is trimmed first, so a name of only spaces fails, and a 60-character name
        // padded with spaces passes.
        var name = channel?.Name?.Trim() ?? string.Empty;
        if (channel is null || name.Length > MaxNameLength || name.Length == 0)
            return "Channel_Error_Name";

        if (channel.FrequencyHz <= 0L)
            return "Channel_Error_Frequency";

        // Both ends of the tunable range are allowed.
        if (tunable is not null && (channel.FrequencyHz < tunable.MinHz || channel.FrequencyHz > tunable.MaxHz))
            return "Channel_Error_Tunable";

        // Bandwidth may be 1 to 250 000 Hz, both ends included.
        if (channel.BandwidthHz <= 0 || channel.BandwidthHz > RangeRules.MaxBandwidthHz)
            return "Channel_Error_Bandwidth";

        if (!RangeRules.Modulations.Contains(channel.Modulation))
            return "Channel_Error_Modulation";

        // Tags are judged after tidying, so blanks and case duplicates never count toward MaxTags.
        // For example, [" b", "B", null, "a"] becomes ["a", "b"]: the first spelling seen is kept.
        var tags = TidyTags(channel.Tags);
        // The comma is reserved in tags.
        if (tags.Count > MaxTags || tags.Any(tag => tag.Length > MaxTagLength || tag.Contains(',', StringComparison.Ordinal)))
            return "Channel_Error_Tags";

        return null;
    }
}
