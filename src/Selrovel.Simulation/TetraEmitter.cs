namespace Selrovel.Simulation;

/// <summary>
/// A TETRA π/4-DQPSK transmission.
/// </summary>
/// <param name="FrequencyHz">The emitter's frequency.</param>
/// <param name="LevelDbfs">Its level in dBFS.</param>
/// <param name="Symbols">Symbol values.</param>
public sealed record TetraEmitter(long FrequencyHz, double LevelDbfs, IReadOnlyList<sbyte> Symbols)
    : Emitter(FrequencyHz, LevelDbfs);
