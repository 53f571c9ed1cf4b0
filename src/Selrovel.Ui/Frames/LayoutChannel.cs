namespace Selrovel.Ui.Frames;

/// <summary>A channel as it has to be laid out on a screen.</summary>
/// <remarks>
/// This is a channel once the grid has looked at it, not yet an activity: where the channel
/// is, how wide it is, and what it says on the screen. Where a measurement goes is
/// the part of the layout that does not change, so it stays outside.
/// </remarks>
/// <param name="FrequencyHz">Where on the air this channel is, in Hz.</param>
/// <param name="BandwidthHz">How wide it is, in Hz.</param>
/// <param name="RangeName">The band it belongs to, exactly as it reads on the screen.</param>
/// <param name="Name">What the screen says about it.</param>
public sealed record LayoutChannel(long FrequencyHz, int BandwidthHz, string RangeName, string Name)
{
    /// <summary>The spectrum this channel is measured from, or empty for a fixed channel.</summary>
    public long? SpanStartHz { get; init; }

    /// <summary>The end of that spectrum, in Hz, or empty for a fixed channel.</summary>
    public long? SpanEndHz { get; init; }

    /// <summary>Whether the receiver measures this channel itself; false when it reports from afar.</summary>
    public bool IsScanned { get; init; } = true;

    /// <summary>How many channels this one stands for; 1, or more for a remote spectrum.</summary>
    public int ChannelCount { get; init; } = 1;
}
