namespace Selrovel.Ui.Components;

/// <summary>
/// How one kind of slice is drawn: a dash/gap pattern along the bar, plus an optional
/// cap above it. <see cref="Solid"/> is a plain bar.
/// </summary>
public sealed record ScanChartCue(
    IReadOnlyList<int> Dash,
    int Cap = 0,
    int CapGap = 0,
    string? CapColor = null)
{
    /// <summary>No cue at all: a plain bar.</summary>
    public static ScanChartCue Solid { get; } = new([]);
}
