namespace Selrovel.Ui.State;

/// <summary>The scanner's channel and screen counts, and how many channels were not scanned.</summary>
public sealed record ScannerMetrics(int ChannelCount, int ScreenCount)
{
    /// <summary>
    /// Zero unless an initializer sets it, yet still counted in record equality.
    /// </summary>
    public int NotScannedCount { get; init; }
}
