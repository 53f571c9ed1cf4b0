namespace Selrovel.Ui.Frames;

/// <summary>Where every channel sits on every screen, worked out once per list.</summary>
/// <remarks>
/// A screen is a region of app memory holding one fixed panel of cells. The panel does
/// not change with the screen, so what changes between screens is an assignment: a
/// scan row stays reserved on the screen that owns its slot and drawn on the others.
/// The rule used to be written out a second time by every view of the locator.
///
/// This is that rule, and the rest of how the screen is put together, worked out once
/// per list. It borrows the device's and sees no radio: a locator orders its own
/// measurements through this same plan, by doing them per screen in this order.
/// </remarks>
public sealed class ScanLayout
{
    /// <summary>How many receivers are measuring at once, one per row of the drop-down list.</summary>
    public int ReceiverCount { get; }

    /// <summary>Every channel's place, in the order measurements are taken.</summary>
    public IReadOnlyList<LayoutChannel> Channels { get; }

    /// <summary>Every screen's span of channels.</summary>
    public IReadOnlyList<LayoutScreen> Screens { get; }

    /// <summary>Each band's channels as one run, in the order they are scanned.</summary>
    public IReadOnlyList<LayoutBand> Bands { get; }

    private readonly int[][] _measured;

    private ScanLayout(IReadOnlyList<LayoutChannel> channels, IReadOnlyList<LayoutScreen> screens)
    {
        Channels = channels;
        Screens = screens;
        // Receiver indexes are zero-based, so the count is the highest index plus one; with no
        // screens there is still one receiver.
        ReceiverCount = screens.Count == 0 ? 1 : screens.Max(screen => screen.Receiver) + 1;
        // Offsets count from each screen's FirstChannel; a span reaching past the end of channels
        // throws here, which is the only check FromPlaces gets.
        _measured = screens.Select(screen => Enumerable.Range(0, screen.Count)
            .Where(offset => channels[screen.FirstChannel + offset].IsScanned).ToArray()).ToArray();

        // Only adjacent channels with the same RangeName join a run, so a band interrupted by
        // another band appears as two runs.
        List<LayoutBand> bands = [];
        for (int i = 0; i < channels.Count; i++)
        {
            if (bands.Count > 0 && bands[^1].Name == channels[i].RangeName)
            {
                bands[^1] = bands[^1] with { Count = bands[^1].Count + 1 };
            }
            else
            {
                bands.Add(new LayoutBand(channels[i].RangeName, i, 1));
            }
        }

        Bands = bands;
    }

    /// <summary>How many channels on <paramref name="screen"/> are scanned rather than left empty.</summary>
    public int MeasuredCount(int screen) => _measured[screen].Length;

    /// <summary>The offsets from a screen's first channel that are scanned, in layout order.</summary>
    public ReadOnlySpan<int> MeasuredOffsets(int screen) => _measured[screen];

    /// <summary>How many channels a band's run stands for, and how many of them were measured.</summary>
    public (int Represented, int Scanned) ChannelsOf(LayoutBand band)
    {
        ArgumentNullException.ThrowIfNull(band);
        int represented = 0, scanned = 0;
        for (int i = band.FirstChannel; i < band.FirstChannel + band.Count; i++)
        {
            represented += Channels[i].ChannelCount;
            scanned += Channels[i].IsScanned ? Channels[i].ChannelCount : 0;
        }
        return (represented, scanned);
    }

    /// <summary>Lays out the screens of a plan, filling in the channels a layout left out.</summary>
    /// <remarks>
    /// The channels that did not fit into a layout have to be shown somewhere, so each
    /// one is filled in with a slot that stays empty and that no receiver measures. It
    /// is placed by its own frequency, after the nearest lower channel of its band, else
    /// before the nearest higher one, else after the run of the nearest lower channel.
    /// </remarks>
    public static ScanLayout Create(
        IReadOnlyList<IReadOnlyList<LayoutChannel>> screens,
        IReadOnlyList<int>? receiverOfScreen = null,
        IReadOnlyList<LayoutChannel>? notScanned = null)
    {
        ArgumentNullException.ThrowIfNull(screens);
        if (receiverOfScreen is not null && receiverOfScreen.Count != screens.Count)
            throw new ArgumentException("There must be one receiver index per screen.", nameof(receiverOfScreen));

        LayoutChannel[] planned = screens.SelectMany(screen => screen).ToArray();
        // Holds the screen index of each planned channel, not its receiver.
        int[] receiverOfChannel = screens.SelectMany((screen, index) => Enumerable.Repeat(index, screen.Count)).ToArray();

        List<(int Place, LayoutChannel Channel)> gaps = [];
        foreach (LayoutChannel channel in notScanned ?? [])
        {
            // inRange and nextInBand are the nearest lower and higher channels of the same band;
            // previousInBand is the nearest lower channel of any band, so it is set before the
            // band filter.
            int inRange = -1, nextInBand = -1, previousInBand = -1;
            for (int i = 0; i < planned.Length; i++)
            {
                LayoutChannel channelOnScreen = planned[i];
                if (channelOnScreen.FrequencyHz < channel.FrequencyHz
                    && (previousInBand < 0 || channelOnScreen.FrequencyHz >= planned[previousInBand].FrequencyHz))
                    previousInBand = i;
                if (channelOnScreen.RangeName != channel.RangeName)
                    continue;
                if (channelOnScreen.FrequencyHz < channel.FrequencyHz
                    && (inRange < 0 || channelOnScreen.FrequencyHz >= planned[inRange].FrequencyHz))
                    inRange = i;
                else if (channelOnScreen.FrequencyHz > channel.FrequencyHz
                    && (nextInBand < 0 || channelOnScreen.FrequencyHz < planned[nextInBand].FrequencyHz))
                    nextInBand = i;
            }

            // Place is the planned index the gap goes before. With A 100, A 200, B 300 planned, a
            // missing A 150 goes to 1, a missing C 250 to 2 after A's run, and a missing C 50 to
            // 0.
            int place = inRange >= 0 ? inRange + 1
                : nextInBand >= 0 ? nextInBand
                : previousInBand >= 0 ? EndOfRun(planned, previousInBand) + 1 : 0;
            gaps.Add((place, channel with { IsScanned = false }));
        }

        // Gaps that share a place come out in rising frequency.
        ILookup<int, LayoutChannel> missing = gaps.OrderBy(gap => gap.Channel.FrequencyHz)
            .ToLookup(gap => gap.Place, gap => gap.Channel);

        List<LayoutChannel> channels = new(planned.Length + gaps.Count);
        int[] firstOfScreen = new int[screens.Count];
        int[] lastOfScreen = new int[screens.Count];
        // Runs one past the end so gaps placed after the last planned channel are still emitted.
        for (int place = 0; place <= planned.Length; place++)
        {
            channels.AddRange(missing[place]);
            if (place == planned.Length)
                break;

            int screen = receiverOfChannel[place];
            // A screen's channels are contiguous in planned, so the screen starts where the screen
            // index changes.
            if (place == 0 || receiverOfChannel[place - 1] != screen)
                firstOfScreen[screen] = channels.Count;
            lastOfScreen[screen] = channels.Count;
            // Planned channels count as scanned, whatever flag they came in with.
            channels.Add(planned[place] with { IsScanned = true });
        }

        // An empty screen sits just past the last channel with a count of zero, so its measured
        // offsets are empty.
        LayoutScreen[] laidOut = screens.Select((screen, s) => screen.Count == 0
            ? new LayoutScreen(channels.Count, 0, receiverOfScreen?[s] ?? 0)
            : new LayoutScreen(firstOfScreen[s], lastOfScreen[s] - firstOfScreen[s] + 1, receiverOfScreen?[s] ?? 0)).ToArray();

        return new ScanLayout(channels, laidOut);
    }

    /// <summary>Lays out a plan that already has its screens drawn up, in the order given.</summary>
    /// <remarks>The plan is taken as it stands: a locator derives each screen at the count the device can take, overflow included, before it gets here.</remarks>
    public static ScanLayout FromPlaces(IReadOnlyList<LayoutChannel> channels, IReadOnlyList<LayoutScreen> screens)
    {
        ArgumentNullException.ThrowIfNull(channels);
        ArgumentNullException.ThrowIfNull(screens);
        return new ScanLayout(channels, screens);
    }

    private static int EndOfRun(LayoutChannel[] planned, int i)
    {
        while (i + 1 < planned.Length && planned[i + 1].RangeName == planned[i].RangeName)
            i++;
        return i;
    }
}
