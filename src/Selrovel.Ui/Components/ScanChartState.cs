namespace Selrovel.Ui.Components;

/// <summary>
/// One kind of occupied channel: which bits it is, what colour it draws in, and how.
/// </summary>
public sealed record ScanChartState(
    int Mask,
    string Color,
    ScanChartCue Cue,
    string Name,
    string? Term = null);
