using System.Buffers.Binary;

namespace Selrovel.Ui.Frames;

/// <summary>
/// Encodes the binary scan frames and the JSON text frames of the scan stream.
/// </summary>
public static class ScanFrameEncoder
{
    /// <summary>
    /// First byte of a measurement frame.
    /// </summary>
    public const byte MeasurementType = 1;

    /// <summary>
    /// Bytes before the first channel flag.
    /// </summary>
    public const int HeaderLength = 14;

    /// <summary>
    /// The stay flag of a measurement frame.
    /// </summary>
    public const byte Staying = 0b00000001;

    /// <summary>
    /// First byte of an envelope frame.
    /// </summary>
    public const byte EnvelopeType = 3;

    /// <summary>
    /// Bytes of an envelope frame's header.
    /// </summary>
    public const int EnvelopeHeaderLength = 3;

    /// <summary>
    /// First byte of a power row response.
    /// </summary>
    public const byte RowType = 2;

    /// <summary>
    /// Bytes before the first channel of a power row response.
    /// </summary>
    public const int RowHeaderLength = 6;

    /// <summary>
    /// First byte of a spectrum frame.
    /// </summary>
    public const byte SpectrumType = 4;

    /// <summary>
    /// First byte of a watch frame: the screens a view does not watch.
    /// </summary>
    public const byte WatchType = 5;

    /// <summary>
    /// Bytes of a watch frame before its flags.
    /// </summary>
    public const int WatchHeaderLength = 5;

    /// <summary>
    /// Bytes of a spectrum frame before its points: type, screen index (two),
    /// first channel (four), channel count (two) and points per channel (one).
    /// </summary>
    public const int SpectrumHeaderLength = 10;

    /// <summary>
    /// Spectrum points per channel.
    /// </summary>
    public const int SpectrumPointsPerChannel = 32;

    /// <summary>
    /// SNR value for a level quantized to zero.
    /// </summary>
    public const float SnrMinDb = -5f;

    /// <summary>
    /// Step between adjacent quantized values.
    /// </summary>
    public const float SnrStepDb = 0.25f;

    /// <summary>
    /// Bytes in a measurement frame for the given channel count.
    /// </summary>
    public static int MeasurementLength(int channelCount) =>
        HeaderLength + 2 * channelCount;

    /// <summary>
    /// Bytes in a power row response for the given channel and point counts.
    /// </summary>
    public static int RowLength(int channelCount, int pointsPerChannel) =>
        RowHeaderLength + channelCount * pointsPerChannel;

    /// <summary>
    /// Bytes in a spectrum frame for the given channel and point counts.
    /// </summary>
    public static int SpectrumLength(int channelCount, int pointsPerChannel) =>
        SpectrumHeaderLength + channelCount * pointsPerChannel;

    /// <summary>
    /// Bytes in a watch frame for the given screen count.
    /// </summary>
    public static int WatchLength(int screenCount) => WatchHeaderLength + screenCount;

    /// <summary>
    /// Writes a watch frame: one flag per screen, set for each screen the view
    /// does not watch.
    /// </summary>
    public static int EncodeWatch(Span<byte> destination, ReadOnlySpan<bool> notWatched)
    {
        int length = WatchLength(notWatched.Length);
        if (destination.Length < length)
            throw new ArgumentException("The destination is too small for the frame.", nameof(destination));

        destination[0] = WatchType;
        // Screen count as four bytes, then one flag byte per screen.
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(1), (uint)notWatched.Length);
        for (int i = 0; i < notWatched.Length; i++)
            destination[WatchHeaderLength + i] = notWatched[i] ? (byte)1 : (byte)0;

        return length;
    }

    /// <summary>
    /// Writes a spectrum frame: <paramref name="snrDb"/>'s values are laid out
    /// channel by channel, <paramref name="pointsPerChannel"/> to a channel and
    /// quantized like a measurement frame's. The channel count is recovered from
    /// the array's length, which must be a whole number of <paramref name="pointsPerChannel"/>s.
    /// </summary>
    public static int EncodeSpectrum(
        Span<byte> destination,
        int screenIndex,
        int firstChannel,
        int pointsPerChannel,
        ReadOnlySpan<float> snrDb)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(screenIndex);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(screenIndex, ushort.MaxValue);
        ArgumentOutOfRangeException.ThrowIfNegative(firstChannel);
        // Points per channel must fit the single byte at offset 9.
        ArgumentOutOfRangeException.ThrowIfLessThan(pointsPerChannel, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(pointsPerChannel, byte.MaxValue);
        // The points must split evenly into channels: 96 points at 32 to a channel make 3
        // channels.
        if (snrDb.Length % pointsPerChannel != 0 || snrDb.Length / pointsPerChannel > ushort.MaxValue)
            throw new ArgumentException(
                "There must be the same number of points for every channel, and at most 65535 channels on a screen.",
                nameof(snrDb));

        int length = SpectrumLength(snrDb.Length / pointsPerChannel, pointsPerChannel);
        if (destination.Length < length)
            throw new ArgumentException("The destination is too small for the frame.", nameof(destination));

        destination[0] = SpectrumType;
        // Screen, first channel and count sit at the same offsets as in a measurement frame, so
        // the decimator rewrites bytes 3 and 7 alike for both kinds.
        BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(1), (ushort)screenIndex);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(3), (uint)firstChannel);
        BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(7), (ushort)(snrDb.Length / pointsPerChannel));
        destination[9] = (byte)pointsPerChannel;

        Span<byte> output = destination.Slice(SpectrumHeaderLength);
        for (int i = 0; i < snrDb.Length; i++)
            output[i] = QuantizeSnr(snrDb[i]);

        return length;
    }

    /// <summary>
    /// Writes the header of a power row response, which <paramref name="pointsPerChannel"/>
    /// quantized values for each of <paramref name="channelCount"/> channels follow.
    /// </summary>
    public static void EncodeRowHeader(Span<byte> destination, int channelCount, int pointsPerChannel)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(pointsPerChannel, 1);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(pointsPerChannel, byte.MaxValue);

        // Type, channel count (4 bytes), points per channel (1): 6 bytes. The destination length
        // is not checked here; DecimateRow and ThinRow check it against RowLength first.
        destination[0] = RowType;
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(1), (uint)channelCount);
        destination[5] = (byte)pointsPerChannel;
    }

    /// <summary>
    /// Quantizes an SNR to one byte, in steps of <see cref="SnrStepDb"/> above
    /// <see cref="SnrMinDb"/>.
    /// </summary>
    /// <remarks>
    /// The ceiling is <c>-5 + 0.25 * 255 = 58.75</c>&#xA0;dB.
    /// </remarks>
    public static byte QuantizeSnr(float snrDb)
    {
        // Rounds to the nearest step, ties to even: 10 dB gives (10 + 5) / 0.25 = 60. NaN fails
        // both comparisons and becomes 0, as does anything at or below -5 dB. Anything at or above
        // 58.75 dB becomes 255.
        float value = MathF.Round((snrDb - SnrMinDb) / SnrStepDb);
        return value >= byte.MaxValue ? byte.MaxValue : value > 0 ? (byte)value : (byte)0;
    }

    /// <summary>
    /// Writes a measurement frame for one screen: its index, the first channel it
    /// covers, its squelch level and one quantized SNR with its <see cref="ChannelFlags"/>
    /// per channel; plus the scanner's stay flag for that screen.
    /// </summary>
    public static int EncodeMeasurement(
        Span<byte> destination,
        int screenIndex,
        int firstChannel,
        float squelchDb,
        ReadOnlySpan<float> snrDb,
        ReadOnlySpan<ChannelFlags> flags,
        bool staying = false)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(screenIndex);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(screenIndex, ushort.MaxValue);
        ArgumentOutOfRangeException.ThrowIfNegative(firstChannel);
        // Either failure is reported against flags.
        if (snrDb.Length != flags.Length || snrDb.Length > ushort.MaxValue)
            throw new ArgumentException(
                "There must be one flag per SNR value, and at most 65535 channels on a screen.",
                nameof(flags));

        int length = MeasurementLength(snrDb.Length);
        if (destination.Length < length)
            throw new ArgumentException("The destination is too small for the frame.", nameof(destination));

        // Header: type, screen (2 bytes), first channel (4), channel count (2), squelch as a float
        // (4) and stay flag (1), 14 bytes in all. A level byte and a flag byte follow for each
        // channel.
        destination[0] = MeasurementType;
        BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(1), (ushort)screenIndex);
        BinaryPrimitives.WriteUInt32LittleEndian(destination.Slice(3), (uint)firstChannel);
        BinaryPrimitives.WriteUInt16LittleEndian(destination.Slice(7), (ushort)snrDb.Length);
        BinaryPrimitives.WriteSingleLittleEndian(destination.Slice(9), squelchDb);
        destination[13] = staying ? Staying : (byte)0;

        Span<byte> output = destination.Slice(HeaderLength);
        for (int i = 0; i < snrDb.Length; i++)
        {
            output[2 * i] = QuantizeSnr(snrDb[i]);
            // The flags go out as one byte, the byte that the decimator tests for its preferred
            // flag.
            output[(2 * i) + 1] = (byte)flags[i];
        }

        return length;
    }

    /// <summary>
    /// Encodes the open-channel labels as a JSON text frame: one entry per
    /// channel with its text, and the heard channel marked.
    /// </summary>
    public static string EncodeOpenLabels(IReadOnlyList<(int Channel, string Name)> labels, int heardChannel = -1)
    {
        ArgumentNullException.ThrowIfNull(labels);

        using var stream = new MemoryStream();
        // The writer's block ends before the buffer is read, and disposing it flushes its output
        // into the stream.
        using (var json = new System.Text.Json.Utf8JsonWriter(stream))
        {
            json.WriteStartObject();
            json.WriteString("type", "open");
            json.WriteStartArray("labels");
            foreach ((int channel, string name) in labels)
            {
                json.WriteStartObject();
                json.WriteNumber("channel", channel);
                json.WriteString("text", name);
                // With the default of -1, no entry is marked unless a label uses channel -1.
                if (channel == heardChannel)
                    json.WriteBoolean("heard", true);
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WriteEndObject();
        }

        // GetBuffer is read only up to Length, because its array can be longer than what was
        // written.
        return System.Text.Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);
    }

    /// <summary>
    /// Encodes a layout as a JSON text frame.
    /// </summary>
    /// <param name="labelOf">
    /// The label of each channel; omitted when <see langword="null"/>.
    /// </param>
    /// <param name="axisOf">
    /// The labels along the axis; none when <see langword="null"/>.
    /// </param>
    public static string EncodeLayout(
        ScanLayout layout,
        Func<LayoutChannel, string>? labelOf = null,
        Func<ScanLayout, IReadOnlyList<LayoutLabel>>? axisOf = null)
    {
        ArgumentNullException.ThrowIfNull(layout);

        using var stream = new MemoryStream();
        using (var json = new System.Text.Json.Utf8JsonWriter(stream))
        {
            json.WriteStartObject();
            json.WriteString("type", "layout");
            // The quantization, so that the client can turn levels back into SNR.
            json.WriteNumber("snrMinDb", SnrMinDb);
            json.WriteNumber("snrStepDb", SnrStepDb);
            json.WriteNumber("receivers", layout.ReceiverCount);

            json.WriteStartArray("channels");
            foreach (LayoutChannel channel in layout.Channels)
            {
                json.WriteStartObject();
                json.WriteNumber("hz", channel.FrequencyHz);
                json.WriteNumber("bw", channel.BandwidthHz);
                json.WriteString("name", channel.Name);
                // A channel without an explicit span gets a span that collapses to its centre
                // frequency.
                json.WriteNumber("from", channel.SpanStartHz ?? channel.FrequencyHz);
                json.WriteNumber("to", channel.SpanEndHz ?? channel.FrequencyHz);
                // The key is only written when false, so a missing key means the channel is
                // scanned.
                if (!channel.IsScanned)
                    json.WriteBoolean("scanned", false);
                // The label key is left out entirely when no labelOf is given.
                if (labelOf is not null)
                    json.WriteString("label", labelOf(channel));
                json.WriteEndObject();
            }
            json.WriteEndArray();

            json.WriteStartArray("screens");
            foreach (LayoutScreen screen in layout.Screens)
            {
                json.WriteStartObject();
                json.WriteNumber("first", screen.FirstChannel);
                json.WriteNumber("count", screen.Count);
                json.WriteNumber("receiver", screen.Receiver);
                json.WriteEndObject();
            }
            json.WriteEndArray();

            json.WriteStartArray("bands");
            foreach (LayoutBand band in layout.Bands)
            {
                json.WriteStartObject();
                json.WriteString("name", band.Name);
                json.WriteNumber("first", band.FirstChannel);
                json.WriteNumber("count", band.Count);
                json.WriteEndObject();
            }
            json.WriteEndArray();

            json.WriteStartArray("labels");
            // Without axisOf the labels array is still written, empty.
            IReadOnlyList<LayoutLabel> axisLabels = axisOf?.Invoke(layout) ?? Array.Empty<LayoutLabel>();
            foreach (LayoutLabel label in axisLabels)
            {
                json.WriteStartObject();
                json.WriteString("text", label.Text);
                json.WriteNumber("row", label.Row);
                json.WriteNumber("first", label.FirstChannel);
                json.WriteNumber("count", label.Count);
                // Any alignment other than Start or End is sent as middle.
                json.WriteString("align", label.Align switch
                {
                    LabelAlign.Start => "start",
                    LabelAlign.End => "end",
                    _ => "middle",
                });
                json.WriteEndObject();
            }
            json.WriteEndArray();

            json.WriteEndObject();
        }

        return System.Text.Encoding.UTF8.GetString(stream.GetBuffer(), 0, (int)stream.Length);
    }

    /// <summary>
    /// How often the tuner asks for a power row response.
    /// </summary>
    public static readonly TimeSpan RowInterval = TimeSpan.FromSeconds(0.2);
}
