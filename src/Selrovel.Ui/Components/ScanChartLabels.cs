namespace Selrovel.Ui.Components;

/// <summary>Hover strings, passed in so the component owns no strings.</summary>
public sealed record ScanChartLabels(
    string Squelch,
    string Disconnected,
    string HoverLevel,
    string WaterfallNow,
    string WaterfallAgo,
    string Unit,
    string HoverNotWatched);
