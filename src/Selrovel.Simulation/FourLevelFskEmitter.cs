namespace Selrovel.Simulation;

/// <summary>
/// A four-level FSK transmission.
/// </summary>
/// <param name="FrequencyHz">The emitter's frequency.</param>
/// <param name="LevelDbfs">Its level in dBFS.</param>
/// <param name="SymbolRate">Symbols per second.</param>
/// <param name="OuterDeviationHz">
/// The outer tone relative to <paramref name="FrequencyHz"/>, in Hz.
/// </param>
/// <param name="Symbols">Symbol values.</param>
public sealed record FourLevelFskEmitter(
    long FrequencyHz,
    double LevelDbfs,
    int SymbolRate,
    double OuterDeviationHz,
    IReadOnlyList<sbyte> Symbols)
    : Emitter(FrequencyHz, LevelDbfs);
