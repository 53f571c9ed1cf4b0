using System.Buffers.Binary;

namespace Selrovel.Ui.Frames;

/// <summary>
/// Pulls runs of neighbouring channels together into bars, so that a layout
/// with more channels than there is room for still shows every one of them.
/// </summary>
/// <remarks>
/// A bar only takes channels of one range that are all scanned or all not,
/// and never reaches across the edge of a screen. A bar shows the loudest
/// channel under it, but a channel with the preferred flag wins over a louder
/// one without it.
/// </remarks>
public sealed class ScanDecimator
{
    /// <summary>
    /// The fewest pixels a bar takes.
    /// </summary>
    public const int MinBarPixels = 2;

    /// <summary>
    /// The channel flag that wins a bar over a louder channel without it.
    /// </summary>
    private const byte PreferredFlag = 4;

    private readonly int[][] _barEnds;
    private readonly int[] _firstBar;
    private readonly int[] _barStart;
    private readonly int[] _barEnd;

    private ScanDecimator(ScanLayout layout, int channelsPerBar)
    {
        ChannelsPerBar = channelsPerBar;

        var bars = new List<LayoutChannel>();
        var starts = new List<int>();
        var screens = new LayoutScreen[layout.Screens.Count];
        // A screen with no segment keeps an empty end list, so Decimate writes no bars for it.
        _barEnds = layout.Screens.Select(_ => Array.Empty<int>()).ToArray();
        _firstBar = new int[layout.Screens.Count];

        foreach ((int screen, int from, int to) in Segments(layout))
        {
            int firstBar = bars.Count;
            var ends = new List<int>();

            int start = from;
            while (start < to)
            {
                LayoutChannel first = layout.Channels[start];
                int end = start + 1;
                while (end < to
                    && end - start < channelsPerBar
                    && layout.Channels[end].RangeName == first.RangeName
                    && layout.Channels[end].IsScanned == first.IsScanned)
                    end++;

                LayoutChannel last = layout.Channels[end - 1];
                string? name = null;
                int channelCount = 0;
                for (int channel = start; channel < end; channel++)
                {
                    // The first channel in the run that has a name names the bar.
                    name ??= layout.Channels[channel].Name;
                    channelCount += layout.Channels[channel].ChannelCount;
                }

                bool single = end - start <= 1;
                bars.Add(new LayoutChannel(
                    (first.FrequencyHz + last.FrequencyHz) / 2,
                    (int)Math.Min(int.MaxValue, last.FrequencyHz - first.FrequencyHz + (first.BandwidthHz + last.BandwidthHz) / 2),
                    first.RangeName,
                    name)
                {
                    // A merged bar always gets an explicit span, falling back to the edge
                    // channels' centres. A single channel keeps its own span, which may be null.
                    SpanStartHz = single ? first.SpanStartHz : first.SpanStartHz ?? first.FrequencyHz,
                    SpanEndHz = single ? last.SpanEndHz : last.SpanEndHz ?? last.FrequencyHz,
                    IsScanned = first.IsScanned,
                    ChannelCount = channelCount,
                });
                starts.Add(start);
                ends.Add(end);

                start = end;
            }

            // Bars of channels that lie between or after screens stay in the layout and in rows,
            // but no screen frame points at them.
            if (screen >= 0)
            {
                // Stored relative to the screen's first channel, because a screen's frames index
                // its channels from zero.
                _barEnds[screen] = ends.Select(end => end - from).ToArray();
                _firstBar[screen] = firstBar;
                screens[screen] = new LayoutScreen(firstBar, ends.Count, layout.Screens[screen].Receiver);
            }
        }

        // An empty screen has no segment, so it is placed after the last bar.
        for (int screen = 0; screen < screens.Length; screen++)
        {
            if (layout.Screens[screen].Count == 0)
                screens[screen] = new LayoutScreen(bars.Count, 0, layout.Screens[screen].Receiver);
        }

        _barStart = starts.ToArray();
        // Segments cover every channel in order with no gaps, so a bar ends where the next one
        // starts and the last one ends at the channel count.
        _barEnd = starts
            .Select((_, bar) => bar + 1 < starts.Count ? starts[bar + 1] : layout.Channels.Count)
            .ToArray();
        Layout = ScanLayout.FromPlaces(bars, screens);
    }

    /// <summary>
    /// The decimated layout, whose channels are the bars.
    /// </summary>
    public ScanLayout Layout { get; }

    /// <summary>
    /// The most channels that one bar takes.
    /// </summary>
    public int ChannelsPerBar { get; }

    /// <summary>
    /// A decimator that brings the layout down to at most <paramref name="maxBars"/>
    /// bars where its screens allow it, or <see langword="null"/> if the layout
    /// already fits or <paramref name="maxBars"/> is not positive.
    /// </summary>
    public static ScanDecimator? Create(ScanLayout layout, int maxBars)
    {
        ArgumentNullException.ThrowIfNull(layout);

        if (maxBars <= 0 || layout.Channels.Count <= maxBars)
            return null;

        // The check above leaves at least one channel, so there is at least one segment for Max to
        // read.
        int longest = Segments(layout).Max(segment => segment.To - segment.From);
        // Ceiling division, so 1000 channels with 300 bars allowed start at 4 channels to a bar.
        int channelsPerBar = (layout.Channels.Count + maxBars - 1) / maxBars;
        var decimator = new ScanDecimator(layout, channelsPerBar);
        // Runs also break at screen edges and at changes of range or scan state, so there can be
        // more bars than the channel count divided by channelsPerBar. Widening stops at the
        // longest segment because no run can grow past it, so the result may still hold more than
        // maxBars bars.
        while (decimator.Layout.Channels.Count > maxBars && channelsPerBar < longest)
            decimator = new ScanDecimator(layout, ++channelsPerBar);

        return decimator;
    }

    /// <summary>
    /// The bar that summarises the channel.
    /// </summary>
    /// <remarks>
    /// The last bar whose run starts at or before it.
    /// </remarks>
    public int BarOf(int channel) =>
        Array.BinarySearch(_barStart, channel) is var index && index >= 0 ? index : ~index - 1;

    /// <summary>
    /// Writes the measurement frame of a screen's bars, each carrying the level
    /// and flags of the channel that wins it.
    /// </summary>
    public int Decimate(ReadOnlySpan<byte> frame, Span<byte> destination)
    {
        int screen = BinaryPrimitives.ReadUInt16LittleEndian(frame.Slice(1));
        int[] ends = _barEnds[screen];
        int length = ScanFrameEncoder.MeasurementLength(ends.Length);
        if (destination.Length < length)
            throw new ArgumentException("The destination is too small for the frame.", nameof(destination));

        frame.Slice(0, ScanFrameEncoder.HeaderLength).CopyTo(destination);
        // Type, screen index, squelch and stay flag stay as read; only the first channel and the
        // count are rewritten in bars.
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(3), (uint)_firstBar[screen]);
        BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(7), (ushort)ends.Length);

        // Channels are indexed from the screen's first channel, to match the relative ends in
        // _barEnds.
        ReadOnlySpan<byte> input = frame.Slice(ScanFrameEncoder.HeaderLength);
        Span<byte> output = destination.Slice(ScanFrameEncoder.HeaderLength);
        int start = 0;
        for (int bar = 0; bar < ends.Length; bar++)
        {
            int best = start;
            for (int channel = start + 1; channel < ends[bar]; channel++)
            {
                bool preferred = (input[(2 * channel) + 1] & PreferredFlag) != 0;
                bool bestPreferred = (input[(2 * best) + 1] & PreferredFlag) != 0;
                // The preferred flag decides first. Between channels that both have it or both
                // lack it, only a strictly louder level wins, so a tie keeps the earliest channel.
                if (preferred != bestPreferred ? preferred : input[2 * channel] > input[2 * best])
                    best = channel;
            }

            // The bar takes the winner's level and its flags as they are; the flags of the other
            // channels are not merged in.
            output[2 * bar] = input[2 * best];
            output[(2 * bar) + 1] = input[(2 * best) + 1];
            start = ends[bar];
        }

        return length;
    }

    /// <summary>
    /// Writes a power row response over the bars, with <paramref name="pointsOut"/>
    /// peak points to a bar.
    /// </summary>
    public int DecimateRow(ReadOnlySpan<byte> row, Span<byte> destination, int pointsOut)
    {
        int pointsIn = row[5];
        int length = ScanFrameEncoder.RowLength(Layout.Channels.Count, pointsOut);
        if (destination.Length < length)
            throw new ArgumentException("The destination is too small for the row.", nameof(destination));

        ScanFrameEncoder.EncodeRowHeader(destination, Layout.Channels.Count, pointsOut);
        // A row covers the whole layout, so bars are found by their global channel range and not
        // per screen.
        Reduce(
            row.Slice(ScanFrameEncoder.RowHeaderLength),
            destination.Slice(ScanFrameEncoder.RowHeaderLength),
            _barStart,
            _barEnd,
            pointsIn,
            pointsOut);

        return length;
    }

    /// <summary>
    /// Writes the spectrum frame of a screen's bars, with <paramref name="pointsOut"/>
    /// peak points to a bar.
    /// </summary>
    public int DecimateSpectrum(ReadOnlySpan<byte> frame, Span<byte> destination, int pointsOut)
    {
        int screen = BinaryPrimitives.ReadUInt16LittleEndian(frame.Slice(1));
        int pointsIn = frame[9];
        int[] ends = _barEnds[screen];
        int length = ScanFrameEncoder.SpectrumLength(ends.Length, pointsOut);
        if (destination.Length < length)
            throw new ArgumentException("The destination is too small for the frame.", nameof(destination));

        frame.Slice(0, ScanFrameEncoder.SpectrumHeaderLength).CopyTo(destination);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(3), (uint)_firstBar[screen]);
        BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(7), (ushort)ends.Length);
        // Only the point count changes beyond the bar fields; the byte cast needs pointsOut to be
        // at most 255.
        destination[9] = (byte)pointsOut;

        ReadOnlySpan<byte> input = frame.Slice(ScanFrameEncoder.SpectrumHeaderLength);
        Span<byte> output = destination.Slice(ScanFrameEncoder.SpectrumHeaderLength);
        int start = 0;
        for (int bar = 0; bar < ends.Length; bar++)
        {
            Peak(
                input.Slice(start * pointsIn, (ends[bar] - start) * pointsIn),
                output.Slice(bar * pointsOut, pointsOut));
            start = ends[bar];
        }

        return length;
    }

    /// <summary>
    /// Writes a spectrum frame with the same channels and <paramref name="pointsOut"/>
    /// peak points to a channel.
    /// </summary>
    public static int ThinSpectrum(ReadOnlySpan<byte> frame, Span<byte> destination, int pointsOut)
    {
        int channelCount = BinaryPrimitives.ReadUInt16LittleEndian(frame.Slice(7));
        int pointsIn = frame[9];
        int length = ScanFrameEncoder.SpectrumLength(channelCount, pointsOut);
        if (destination.Length < length)
            throw new ArgumentException("The destination is too small for the frame.", nameof(destination));

        frame.Slice(0, ScanFrameEncoder.SpectrumHeaderLength).CopyTo(destination);
        // First channel and count stay as read, because thinning keeps every channel.
        destination[9] = (byte)pointsOut;
        Thin(
            frame.Slice(ScanFrameEncoder.SpectrumHeaderLength),
            destination.Slice(ScanFrameEncoder.SpectrumHeaderLength),
            channelCount,
            pointsIn,
            pointsOut);

        return length;
    }

    /// <summary>
    /// Writes a power row response with the same channels and <paramref name="pointsOut"/>
    /// peak points to a channel.
    /// </summary>
    public static int ThinRow(ReadOnlySpan<byte> row, Span<byte> destination, int pointsOut)
    {
        int channelCount = (int)BinaryPrimitives.ReadUInt32LittleEndian(row.Slice(1));
        int pointsIn = row[5];
        int length = ScanFrameEncoder.RowLength(channelCount, pointsOut);
        if (destination.Length < length)
            throw new ArgumentException("The destination is too small for the row.", nameof(destination));

        ScanFrameEncoder.EncodeRowHeader(destination, channelCount, pointsOut);
        Thin(
            row.Slice(ScanFrameEncoder.RowHeaderLength),
            destination.Slice(ScanFrameEncoder.RowHeaderLength),
            channelCount,
            pointsIn,
            pointsOut);

        return length;
    }

    private static void Thin(ReadOnlySpan<byte> points, Span<byte> output, int count, int perChannel, int pointsOut)
    {
        for (int channel = 0; channel < count; channel++)
            Peak(points.Slice(channel * perChannel, perChannel), output.Slice(channel * pointsOut, pointsOut));
    }

    private static void Reduce(
        ReadOnlySpan<byte> points,
        Span<byte> bars,
        int[] barStart,
        int[] barEnd,
        int perChannel,
        int pointsOut)
    {
        for (int bar = 0; bar < barStart.Length; bar++)
        {
            // The run joins the points of all the bar's channels, so a part may cross a channel
            // edge. Three channels of 32 points brought down to 32 give each output the peak of 3
            // points.
            Peak(
                points.Slice(barStart[bar] * perChannel, (barEnd[bar] - barStart[bar]) * perChannel),
                bars.Slice(bar * pointsOut, pointsOut));
        }
    }

    /// <summary>
    /// Splits the run into as many even parts as there are outputs and writes
    /// the highest value of each.
    /// </summary>
    private static void Peak(ReadOnlySpan<byte> run, Span<byte> output)
    {
        int length = run.Length;
        for (int i = 0, count = output.Length; i < count; i++)
        {
            int from = (int)((long)i * length / count);
            // Each output reads at least one input. With more outputs than inputs the values
            // repeat instead of staying zero: 3 inputs over 5 outputs read inputs 0, 0, 1, 1, 2.
            // The long product keeps i * length from overflowing.
            int to = Math.Max(from + 1, (int)((long)(i + 1) * length / count));
            byte peak = 0;
            for (int j = from; j < to; j++)
                peak = Math.Max(peak, run[j]);

            output[i] = peak;
        }
    }

    /// <summary>
    /// The channel runs in channel order: each non-empty screen, and the
    /// channels between and after them with a screen of -1.
    /// </summary>
    private static List<(int Screen, int From, int To)> Segments(ScanLayout layout)
    {
        var segments = new List<(int Screen, int From, int To)>();
        // Empty screens are left out here; the constructor places them after the last bar.
        int[] order = Enumerable.Range(0, layout.Screens.Count)
            .Where(s => layout.Screens[s].Count > 0)
            .OrderBy(s => layout.Screens[s].FirstChannel)
            .ToArray();

        int next = 0;
        foreach (int index in order)
        {
            LayoutScreen screen = layout.Screens[index];
            // A gap before a screen becomes a segment of its own, so no bar mixes channels on and
            // off a screen.
            if (screen.FirstChannel > next)
                segments.Add((-1, next, screen.FirstChannel));

            segments.Add((index, screen.FirstChannel, screen.FirstChannel + screen.Count));
            next = screen.FirstChannel + screen.Count;
        }

        if (next < layout.Channels.Count)
            segments.Add((-1, next, layout.Channels.Count));

        return segments;
    }
}
