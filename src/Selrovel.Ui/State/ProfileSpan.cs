namespace Selrovel.Ui.State;

/// <summary>A frequency span in a saved profile.</summary>
/// <param name="StartHz">Where the span starts, in hertz.</param>
/// <param name="EndHz">Where the span ends, in hertz.</param>
public sealed record ProfileSpan(long StartHz, long EndHz);
