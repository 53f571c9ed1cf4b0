using Selrovel.Dsp.Digital;

namespace Selrovel.Simulation.Digital;

/// <summary>Shared helpers for assembling controlled protocol frame streams.</summary>
public static class DigitalFrames
{
    /// <summary>A known generic sync/training word by pattern name.</summary>
    public static SyncPattern Word(string name)
        => SyncPatterns.All.Single(pattern => pattern.Name == name);

    /// <summary>A repetitive frame-symbol stream with the named sync/training word at its frame start.</summary>
    public static sbyte[] Of(string word, int frameSymbols, double seconds, int seed = 1)
    {
        // Throws unless exactly one known pattern has this name, so a misspelt or duplicated name
        // fails here rather than yielding an empty stream.
        var pattern = Word(word);
        var random = new Random(seed);
        var count = (int)(seconds * pattern.SymbolRate);
        var levels = new sbyte[] { 3, 1, -1, -3 };
        var output = new sbyte[count];
        for (var index = 0; index < count; index++)
        {
            // Every frame restarts the sync word, so frameSymbols must be at least the word length
            // or later frames carry only part of it.
            var position = index % frameSymbols;
            output[index] = position < pattern.Symbols.Length ? pattern.Symbols[position] : levels[random.Next(4)];
        }
        return output;
    }
}
