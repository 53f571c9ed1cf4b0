namespace Selrovel.Simulation;

/// <summary>
/// A continuous-wave carrier: a bare tone at <paramref name="FrequencyHz"/>.
/// </summary>
/// <param name="FrequencyHz">The carrier frequency.</param>
/// <param name="LevelDbfs">Its level in dBFS.</param>
public sealed record CarrierEmitter(long FrequencyHz, double LevelDbfs) : Emitter(FrequencyHz, LevelDbfs);
