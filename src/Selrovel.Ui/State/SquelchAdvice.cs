namespace Selrovel.Ui.State;

/// <summary>Advises raising the squelch when noise keeps opening channels. See also: [ScannerView](ScannerView.razor).</summary>
public static class SquelchAdvice
{
    /// <summary>How far back noise openings are counted: two minutes.</summary>
    public static TimeSpan Window { get; } = TimeSpan.FromMinutes(2);

    /// <summary>How many noise openings in the window make the advice due.</summary>
    public const int Many = 10;

    /// <summary>The squelch floor it suggests, in dB.</summary>
    public const double DefaultDb = 10;

    /// <summary>How many channels were set aside within the window because nothing was said or they kept opening.</summary>
    public static int NoiseOpenings(IEnumerable<SetAsideView> setAside, DateTimeOffset at)
    {
        // Empty input gives zero.
        ArgumentNullException.ThrowIfNull(setAside);
        // The window includes both ends: a channel set aside exactly two minutes before at still
        // counts, and one stamped after at never does.
        return setAside.Count(channel => channel.Reason is "nothingSaid" or "keepsOpening"
                                    && at - channel.Since <= Window && at >= channel.Since);
    }

    /// <summary>Whether to advise: many noise openings while the squelch is below the default.</summary>
    public static bool IsDue(int noiseOpenings, double squelchDb)
        => noiseOpenings >= Many && squelchDb < DefaultDb;

    /// <summary>The squelch it offers: the default, or the listener's own setting if it is already higher.</summary>
    public static double Suggest(double squelchDb) => Math.Max(DefaultDb, squelchDb);
}
