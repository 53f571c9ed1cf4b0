namespace Selrovel.Engine;

/// <summary>
/// A span of frequencies, from <see cref="StartHz"/> to <see cref="EndHz"/> in hertz; the planner leaves every
/// channel that overlaps one unscanned.
/// </summary>
/// <param name="StartHz">The first frequency in the span, in hertz.</param>
/// <param name="EndHz">The last frequency in the span, in hertz.</param>
public readonly record struct FrequencySpan(long StartHz, long EndHz);
