namespace Selrovel.Dsp;

/// <summary>One keyed segment of a Morse transmission, as <see cref="KeyingMonitor"/> describes it.</summary>
public readonly record struct MorsePart(long StartSample, long EndSample, int TextStart, int TextLength);
