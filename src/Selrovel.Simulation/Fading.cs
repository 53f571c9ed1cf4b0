/*
 * Immutable record pairing a fading period in seconds with a depth in decibels.
 */
namespace Selrovel.Simulation;

public sealed record Fading(double PeriodSeconds, double DepthDb);
