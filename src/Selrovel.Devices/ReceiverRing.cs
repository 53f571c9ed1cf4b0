namespace Selrovel.Devices;

/// <summary>Sizing of a receiver's sample ring.</summary>
public static class ReceiverRing
{
    /// <summary>
    /// How many samples a ring must hold to cover <paramref name="time"/> at the highest of the rates,
    /// rounded up. At the other rates the same ring holds longer — the ring is in <i>time</i>, not samples.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException"><paramref name="highestRateHz"/> is not positive, or <paramref name="time"/> is not.</exception>
    public static int SamplesFor(int highestRateHz, TimeSpan time)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(highestRateHz);
        ArgumentOutOfRangeException.ThrowIfLessThanOrEqual(time, TimeSpan.Zero);
        // The result is rounded up so the ring never falls short: 2_048_000 Hz for 0.5 s is
        // 1_024_000 samples. The checked cast throws OverflowException past int.MaxValue.
        return checked((int)Math.Ceiling(highestRateHz * time.TotalSeconds));
    }

    /// <summary>The default headroom: half a second.</summary>
    public static TimeSpan DefaultTime { get; } = TimeSpan.FromSeconds(0.5);
}
