/*
 * Immutable record holding an impulse-noise rate per second and a level in dBFS.
 */
namespace Selrovel.Simulation;

/// <summary>
/// Samples defaults to 8 when a caller omits it.
/// </summary>
public sealed record ImpulseNoise(double PerSecond, double LevelDbfs, int Samples = 8);
