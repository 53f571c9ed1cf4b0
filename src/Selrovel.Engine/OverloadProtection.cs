namespace Selrovel.Engine;

/// <summary>Parameters of <see cref="OverloadProtection"/>.</summary>
public sealed record OverloadProtectionSettings
{
    /// <summary>The peak level at or above which the gain is stepped down.</summary>
    public double CeilingDbfs { get; init; } = -3.0;

    /// <summary>The headroom recovery keeps beneath <see cref="CeilingDbfs"/>.</summary>
    public double MarginDb { get; init; } = 3.0;

    /// <summary>The time after the last change before the gain is stepped back up; three seconds by default.</summary>
    public TimeSpan Recovery { get; init; } = TimeSpan.FromSeconds(3);

    /// <summary>A peak at or above this level steps down by at least <see cref="ClippedStepDb"/>.</summary>
    public double ClippingDbfs { get; init; } = -0.2;

    /// <summary>The minimum step taken on a clip.</summary>
    public double ClippedStepDb { get; init; } = 6.0;
}

/// <summary>
/// One lane's receiver gain: the wanted setting, stepped down when the peak input reaches the ceiling and stepped
/// back up once the input has stayed low enough. The gain in force is <see cref="AppliedDb"/>. Gain tables are
/// ascending.
/// </summary>
/// <remarks>
/// After every change the lane settles for the settle time, during which its measurements are ignored.
/// <see cref="SetWanted"/> also starts the settle afresh.
/// </remarks>
public sealed class OverloadProtection
{
    private readonly double[] _steps;
    private readonly OverloadProtectionSettings _settings;
    private readonly TimeSpan _settleTime;

    private int _wanted, _applied;
    private TimeSpan? _changedAt;
    /// <summary>
    /// This sentinel means no counted change yet, which satisfies the two-sweep recovery rule. The
    /// counter stops at it, so it never overflows.
    /// </summary>
    private int _sweepsSinceChange = int.MaxValue / 2;

    // The loudest input, net of the applied gain, this sweep and last sweep.
    private double _inputThisSweep = double.NegativeInfinity, _inputLastSweep = double.NegativeInfinity;

    /// <param name="gainStepsDb">Ascending and non-empty.</param>
    /// <param name="settleTime">Measurements are ignored until this long after a change.</param>
    public OverloadProtection(
        IReadOnlyList<double> gainStepsDb, double wantedDb, OverloadProtectionSettings? settings = null, TimeSpan settleTime = default)
    {
        ArgumentNullException.ThrowIfNull(gainStepsDb);
        if (gainStepsDb.Count == 0 || gainStepsDb.Zip(gainStepsDb.Skip(1)).Any(pair => pair.Second <= pair.First))
            throw new ArgumentException("The gain table must be non-empty and ascending.", nameof(gainStepsDb));
        _steps = gainStepsDb.ToArray();
        _settings = settings ?? new();
        _settleTime = settleTime;
        // Both settings start at the step nearest the requested gain. A tie keeps the lower step.
        _wanted = _applied = Nearest(wantedDb);
    }

    public double WantedDb => _steps[_wanted];
    public double AppliedDb => _steps[_applied];
    public bool IsReducing => _applied < _wanted;

    /// <summary>False while the applied gain is the lowest step.</summary>
    public bool CanReduce => _applied > 0;

    public double CeilingDbfs => _settings.CeilingDbfs;

    public void SetWanted(double gainDb, TimeSpan signalTime)
    {
        _wanted = Nearest(gainDb);
        Reset(signalTime);
    }

    /// <summary>Returns the applied gain to the wanted one and starts the settle afresh.</summary>
    public void Reset(TimeSpan signalTime)
    {
        _applied = _wanted;
        _changedAt = signalTime;
        _sweepsSinceChange = int.MaxValue / 2;
    }

    /// <summary>True until the settle time after the last change has passed; measurements are ignored meanwhile.</summary>
    public bool IsSettling(TimeSpan signalTime) =>
        _changedAt is { } at && signalTime - at < _settleTime;

    /// <remarks>
    /// Called once per sweep: this sweep's input becomes the last sweep's, and the sweeps since the last change
    /// are counted.
    /// </remarks>
    public void SweepCompleted()
    {
        _inputLastSweep = _inputThisSweep;
        _inputThisSweep = double.NegativeInfinity;
        if (_sweepsSinceChange < int.MaxValue / 2) _sweepsSinceChange++;
    }

    /// <param name="signalTime">The time of the measurement.</param>
    /// <returns>True when the applied gain changed.</returns>
    public bool Measure(double peakDbfs, TimeSpan signalTime)
    {
        if (IsSettling(signalTime)) return false;

        // The input net of the applied gain, for the recovery decision.
        _inputThisSweep = Math.Max(_inputThisSweep, peakDbfs - AppliedDb);
        if (peakDbfs >= _settings.CeilingDbfs)
        {
            // At the lowest step there is nothing to cut, and no settle starts.
            if (_applied == 0) return false;
            // Stepping down by at least the overshoot above the ceiling, and by at least the clipped step on a
            // clip.
            double cut = peakDbfs - _settings.CeilingDbfs;
            if (peakDbfs >= _settings.ClippingDbfs) cut = Math.Max(cut, _settings.ClippedStepDb);
            // This always steps down by at least one step. With steps 0, 10, 20, 30 and 40 applied
            // at 40, a peak of 0 dBFS cuts max(3, 6) = 6 dB, so 30 is the first step at or below
            // 34.
            int step = _applied - 1;
            while (step > 0 && _steps[step] > AppliedDb - cut) step--;
            return Change(step, signalTime);
        }

        // At least two completed sweeps since the change mean the last sweep's input was measured
        // wholly after it.
        if (_applied < _wanted && _sweepsSinceChange >= 2 && signalTime - (_changedAt ?? TimeSpan.Zero) >= _settings.Recovery)
        {
            // Stepping up, towards the wanted gain, as far as the louder of this sweep's and the last sweep's
            // input still stays the margin beneath the ceiling.
            double fits = _settings.CeilingDbfs - _settings.MarginDb - Math.Max(_inputThisSweep, _inputLastSweep);
            int step = _applied;
            while (step < _wanted && _steps[step + 1] <= fits) step++;
            // When no step fits, the timer keeps running, so recovery is tried again at the next
            // measurement.
            return step != _applied && Change(step, signalTime);
        }
        return false;
    }

    private bool Change(int step, TimeSpan signalTime)
    {
        _applied = step;
        // Every change restarts both the settle time and the sweep count.
        _changedAt = signalTime;
        _sweepsSinceChange = 0;
        return true;
    }

    private int Nearest(double gainDb)
    {
        int index = 0;
        for (int i = 1; i < _steps.Length; i++)
            if (Math.Abs(_steps[i] - gainDb) < Math.Abs(_steps[index] - gainDb)) index = i;
        return index;
    }
}
