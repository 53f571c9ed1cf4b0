namespace Selrovel.Engine;

/// <summary>Times relative to the release's signal; text is what the cycle decoded.</summary>
public readonly record struct MorseSpan(TimeSpan Start, TimeSpan End, string Text);
