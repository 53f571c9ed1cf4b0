namespace Selrovel.Ui.State;

/// <summary>
/// A frequency range taken off the scan, as the list shows it.
/// </summary>
public sealed record ExclusionView(long StartHz, long EndHz)
{
    /// <summary>Saved channels inside the range.</summary>
    public int ChannelCount { get; init; }
}
