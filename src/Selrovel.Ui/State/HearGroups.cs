namespace Selrovel.Ui.State;

/// <summary>
/// One group of the Hear page's switches: a set of bands and, for the saved
/// frequencies, their marks.
/// </summary>
public sealed record HearGroup(
    string Id,
    IReadOnlyList<BandView> Bands,
    bool IsExclusive)
{
    /// <summary>The saved frequencies that have nothing marking them.</summary>
    public int UntaggedCount { get; init; }

    /// <summary>Whether that group of frequencies is switched on.</summary>
    public bool UntaggedOn { get; init; }

    /// <summary>
    /// The saved frequencies that carry a mark, one row each. Empty in every
    /// group but <see cref="HearGroups.Saved" />.
    /// </summary>
    public IReadOnlyList<TagView> Tags { get; init; } = [];

    /// <summary>
    /// Parts the tab shows under the switches. Only the Amateur tab is split,
    /// into <see cref="HearGroups.Vhf" /> and <see cref="HearGroups.Shortwave" />;
    /// every other group has none.
    /// </summary>
    public IReadOnlyList<HearPart> Parts { get; init; } = [];

    /// <summary>What the group's switches say together.</summary>
    public HearState State
    {
        get
        {
            // Only the count of switches that are on matters, so the order they are added in does
            // not change the result.
            var switches = new List<bool>();
            switches.AddRange(Bands.Select(band => band.IsEnabled));
            switches.AddRange(Tags.Select(tag => tag.IsScanned));
            // The untagged switch counts only while there are untagged frequencies, so a stale
            // UntaggedOn of false cannot turn an all-on group into Some. A group with no switches
            // at all reads Off.
            switches.AddRange(UntaggedCount > 0 ? [UntaggedOn] : []);
            return HearGroups.StateOfSwitches(switches);
        }
    }
}

/// <summary>The Hear page's groups, named instead of counted in a translatable string.</summary>
public static class HearGroups
{
    /// <summary>The bands that carry a range of their own.</summary>
    public const string Own = "own";

    /// <summary>The bands without a range that no tab lists.</summary>
    public const string Other = "other";

    /// <summary>Every frequency you have saved, marked and not.</summary>
    public const string Saved = "saved";

    /// <summary>The Amateur tab's bands from <see cref="ShortwaveTopHz" /> up.</summary>
    public const string Vhf = "vhf";

    /// <summary>The Amateur tab's bands below <see cref="ShortwaveTopHz" />.</summary>
    public const string Shortwave = "shortwave";

    /// <summary>
    /// The Amateur bands that start below this are <see cref="Shortwave" />; the
    /// rest are <see cref="Vhf" />.
    /// </summary>
    /// <remarks>
    /// Tied to the band's own start rather than to a list of band names, so a
    /// band lands in one part or the other by its frequency instead of needing
    /// a row added here to be seen at all.
    /// </remarks>
    public const long ShortwaveTopHz = 30_000_000;

    /// <summary>The Amateur tab, which is split into two <see cref="HearPart" />s.</summary>
    private const string Amateur = "amateur";

    /// <summary>
    /// The Hear page's groups without any saved frequencies: one per
    /// <see cref="Presets" /> tab that has at least one band in it, then the
    /// bands with a range of their own, then the rest.
    /// </summary>
    /// <remarks>
    /// A tab none of whose bands are listed here simply has no row on the page,
    /// rather than a row with nothing on it.
    /// </remarks>
    public static IReadOnlyList<HearGroup> Of(IReadOnlyList<BandView> bands)
        => Of(bands, [], 0, untaggedOn: true);

    /// <summary>
    /// The Hear page's groups, including the saved frequencies, in the order
    /// the page draws them: each tab's own bands, the bands with a range of
    /// their own, the bands no tab lists, then every saved frequency.
    /// </summary>
    public static IReadOnlyList<HearGroup> Of(
        IReadOnlyList<BandView> bands,
        IReadOnlyList<TagView> tags,
        int untaggedCount,
        bool untaggedOn)
    {
        // Both lists are checked at the top so that a null list throws before any group is built.
        ArgumentNullException.ThrowIfNull(bands);
        ArgumentNullException.ThrowIfNull(tags);

        var groups = new List<HearGroup>();
        var placed = new HashSet<string>(StringComparer.Ordinal);

        // The order of Presets.Ids is the order the tab groups are drawn in.
        foreach (var id in Presets.Ids)
        {
            // The "everything" preset gets no group of its own; what it covers is read through
            // Everything and EverythingState.
            if (id == "everything")
            {
                continue;
            }

            // A null list of names gives the tab no group, just as an empty one does.
            var names = Presets.BandsOf(id, bands);
            if (names is null)
            {
                continue;
            }

            // A band with a Range never joins a tab, even one that lists its name; it appears only
            // in the Own group.
            var inTab = bands
                .Where(band => band.Range is null && names.Contains(band.Name))
                .ToArray();
            if (inTab.Length == 0)
            {
                continue;
            }

            // Only the "broadcast" tab's group is exclusive.
            groups.Add(new HearGroup(id, inTab, id == "broadcast")
            {
                Parts = id == Amateur ? PartsOf(inTab) : [],
            });
            // Names are recorded so that Other holds only bands no tab took. A band listed by two
            // tabs appears in both of them but is recorded once.
            placed.UnionWith(inTab.Select(band => band.Name));
        }

        // Unlike the tab and Other groups, this one is added whenever any band exists, so it may
        // hold no bands and then read Off.
        if (bands.Count > 0)
        {
            groups.Add(new HearGroup(Own, [.. bands.Where(band => band.Range is not null)], false));
        }

        // Names are matched ordinally, so "fm" and "FM" count as different bands.
        var others = bands.Where(band => band.Range is null && !placed.Contains(band.Name)).ToArray();
        if (others.Length > 0)
        {
            groups.Add(new HearGroup(Other, others, false));
        }

        // A true untaggedOn on its own adds no Saved group; there must be a marked or an untagged
        // frequency.
        if (tags.Count > 0 || untaggedCount > 0)
        {
            groups.Add(new HearGroup(Saved, [], false)
            {
                Tags = tags,
                UntaggedCount = untaggedCount,
                UntaggedOn = untaggedOn,
            });
        }

        return groups;
    }

    /// <summary>
    /// The Amateur tab's own bands, carved into <see cref="Vhf" /> and
    /// <see cref="Shortwave" />, each in frequency order.
    /// </summary>
    /// <remarks>
    /// Only the Amateur tab has parts: every other tab’s bands are of one kind,
    /// so splitting them only lengthens the list without telling you anything
    /// about any particular one of them.
    /// </remarks>
    private static List<HearPart> PartsOf(IReadOnlyList<BandView> bands)
    {
        var parts = new List<HearPart>();

        // Vhf comes before Shortwave here, and the parts are returned in that order. A part with
        // no bands is left out.
        foreach (var (id, shortwave) in (ReadOnlySpan<(string Id, bool Shortwave)>)[
            (Vhf, false),
            (Shortwave, true),
        ])
        {
            // A band that starts at 28,000,000 Hz is Shortwave. One at 30,000,000 Hz or 50,000,000
            // Hz is Vhf, and so is one starting at 0 or below.
            var inPart = bands.Where(band => IsShortwave(band) == shortwave)
                .OrderBy(band => band.FromHz)
                .ToArray();
            if (inPart.Length > 0)
            {
                parts.Add(new HearPart(id, inPart));
            }
        }

        return parts;
    }

    /// <summary>
    /// What switching everything on and off amounts to, for the page's master
    /// switch: off when none of its switches is on, on when all are, and
    /// <i>some</i> in between.
    /// </summary>
    /// <remarks>
    /// The <i>FM broadcast</i> band's switch is left out, so the master switch
    /// reads what the remaining band switches and the saved frequencies say.
    /// Narrower masters (one group's) read every switch they own instead.
    /// </remarks>
    public static HearState EverythingState(
        IReadOnlyList<BandView> bands,
        IReadOnlyList<TagView> tags,
        int untaggedCount,
        bool untaggedOn)
    {
        // bands is not checked here because Everything checks it on the next line.
        ArgumentNullException.ThrowIfNull(tags);

        var switches = new List<bool>();
        // The FM broadcast band is dropped here, so the master switch can read On while that band
        // is off.
        switches.AddRange(Everything(bands).Select(band => band.IsEnabled));
        switches.AddRange(tags.Select(tag => tag.IsScanned));
        // This follows the same rule as HearGroup.State: the untagged switch counts only when
        // untaggedCount is above zero.
        switches.AddRange(untaggedCount > 0 ? [untaggedOn] : []);
        return StateOfSwitches(switches);
    }

    /// <summary>
    /// The bands <i>Everything</i> covers: every band but the <i>FM broadcast</i> one.
    /// </summary>
    public static IReadOnlyList<BandView> Everything(IReadOnlyList<BandView> bands)
    {
        ArgumentNullException.ThrowIfNull(bands);
        // The match is exact and ordinal, so a band under any other spelling of the name stays in.
        return [.. bands.Where(band => band.Name != "FM broadcast")];
    }

    /// <summary>A switch per band, and what the switches together say.</summary>
    public static HearState StateOf(IReadOnlyList<BandView> bands)
    {
        ArgumentNullException.ThrowIfNull(bands);
        return StateOfSwitches(bands.Select(band => band.IsEnabled).ToList());
    }

    /// <summary>What a collection of switches says together.</summary>
    public static HearState StateOfSwitches(IReadOnlyList<bool> switches)
    {
        ArgumentNullException.ThrowIfNull(switches);

        // With [true, false, true] the result is Some, with [true, true] it is On, and with an
        // empty list it is Off rather than On.
        var on = switches.Count(isOn => isOn);
        if (on == 0)
        {
            return HearState.Off;
        }

        return on == switches.Count ? HearState.On : HearState.Some;
    }

    /// <summary>
    /// "Starts above zero and below 30 MHz" rather than something asked of the
    /// band's name: this is a question of where the band is, and must give the
    /// same answer for any band this version of the page has not been taught by name.
    /// </summary>
    internal static bool IsShortwave(BandView band)
        => band.FromHz > 0 && band.FromHz < ShortwaveTopHz;
}
