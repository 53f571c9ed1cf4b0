namespace Selrovel.Simulation;

/// <summary>A stretch of time during which an <see cref="Emitter"/> is active.</summary>
/// <param name="StartSeconds">Start time, in seconds from the beginning of the track.</param>
/// <param name="EndSeconds">End time, in seconds from the beginning of the track.</param>
public readonly record struct ActivePeriod(double StartSeconds, double EndSeconds);

/// <summary>
/// One signal in a scenario.
/// </summary>
/// <param name="FrequencyHz">The emitter's frequency.</param>
/// <param name="LevelDbfs">Its level in dBFS.</param>
public abstract record Emitter(long FrequencyHz, double LevelDbfs)
{
    /// <summary>When it is active.</summary>
    public IReadOnlyList<ActivePeriod>? Schedule { get; init; }

    /// <summary>Repeat cycle, in seconds.</summary>
    public double? RepeatSeconds { get; init; }

    /// <summary>Edge fade-in/out.</summary>
    public Fading Fade { get; init; }
}
