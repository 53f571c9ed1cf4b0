namespace Selrovel.Ui.State;

/// <summary>Pre-rendered band row for the spectrum panel: band name, channel
/// count and enabled flag.</summary>
public sealed record BandView(
    string Name,
    int ChannelCount,
    bool IsEnabled)
{
    /// <summary>Central-frequency range of the band, if any.</summary>
    public RangeView? Range { get; init; }

    /// <summary>Visual receiver chosen for the band, if any.</summary>
    public int? ReceiverIndex { get; init; }

    /// <summary>Number of channels whose placement was left out.</summary>
    public int LeftOutCount { get; init; }

    /// <summary>
    /// Start of the band in hertz; left unset it stays 0, which looks the same as a real zero
    /// start.
    /// </summary>
    public long FromHz { get; init; }

    /// <summary>
    /// Width of the band in hertz; nothing here ties it to Range.
    /// </summary>
    public long WidthHz { get; init; }
}

/// <summary>Pre-rendered tag row for the spectrum panel: tag name, channel
/// count and scanned flag.</summary>
public sealed record TagView(
    string Name,
    int ChannelCount,
    bool IsScanned)
{
    /// <summary>Visual receiver chosen for the tag, if any.</summary>
    public int? ReceiverIndex { get; init; }
}
