namespace Selrovel.Devices;

using System.Buffers.Binary;
using System.Diagnostics;
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

using Selrovel.Dsp;

/// <summary>
/// Plays back a recording of IQ samples from a file, so the analysis can be run on a never-ending,
/// identical input. The kinds of file it reads are
/// <list type="bullet">
///   <item>an IQ <b>WAV</b>: two channels, I on the left, Q on the right, 8-bit unsigned or 16-bit
///   or 32-bit floating point samples;</item>
///   <item>a <b>SigMF recording</b> (the <c>.sigmf-meta</c> file, with the sibling data file);</item>
///   <item>gqrx's <c>.raw</c> files (32-bit floating point I/Q), and the same by extension
///   <c>.cu8</c> / <c>.cs16</c> (and the shorter <c>.cf32</c>, <c>.cfile</c>).</item>
/// </list>
///
/// A raw file has no sample rate or centre frequency in it, so the ones a SigMF metadata file
/// carries are used, or, for a gqrx recording, taken off its name (a number of Hz in the name for
/// the frequency, <c>..._2400000sps...</c> for the rate). <see cref="SampleRateHz"/> and
/// <see cref="CenterFrequencyHz"/> are what they come to be, and the sample rate is never zero.
/// </summary>
public sealed partial class IqFileReceiver : IReceiver
{
    /// <summary>
    /// The unit the file is read and delivered in, in samples.
    /// </summary>
    private const int BufferSamples = 1 << 14;

    /// <summary>
    /// Gets the file the recording is read from, held open for reading with others allowed only to
    /// read it, read at its own position in <see cref="Read"/>.
    /// </summary>
    private readonly FileStream _file;

    /// <summary>
    /// Gets the buffer the file is read into, before it is decoded.
    /// </summary>
    private readonly byte[] _bytes;

    /// <summary>
    /// Gets the options, as given.
    /// </summary>
    private readonly IqFileOptions _options;

    /// <summary>
    /// Gets the wall clock, used to pace the playing at <see cref="IqFileOptions.RealTime"/>.
    /// </summary>
    private readonly Stopwatch _wallClock = new();

    /// <summary>
    /// Gets the offset of the first sample, within <see cref="_file"/>.
    /// </summary>
    private readonly long _dataStart;

    /// <summary>
    /// Gets the length of the recording, in bytes (whole samples only).
    /// </summary>
    private readonly long _dataLength;

    /// <summary>
    /// Gets the size of one sample, in bytes.
    /// </summary>
    private readonly int _bytesPerSample;

    /// <summary>
    /// Gets the kind of samples.
    /// </summary>
    private readonly Format _format;

    /// <summary>
    /// The offset of the next sample to be delivered, in bytes, <em>within</em> the recording.
    /// </summary>
    private long _position;

    /// <summary>
    /// The pacing clock: the stream time the last delivered batch ends at, in seconds.
    /// </summary>
    private double _pacedSeconds;

    /// <summary>
    /// A boolean value indicating whether this instance has been disposed.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// Initializes a new instance of the <see cref="IqFileReceiver"/> class.
    /// </summary>
    /// <param name="path">
    /// The receiver recording. Which kind is said by its extension, and a SigMF recording is found
    /// whether its metadata file or its data file is the one named.
    /// </param>
    /// <param name="options">How it is played back. Defaults are used for what is left out.</param>
    /// <exception cref="ArgumentException"/>
    /// <exception cref="FileNotFoundException"/>
    /// <exception cref="InvalidDataException">
    /// The file is not an IQ recording this reads. Its sample rate or centre frequency are not in it
    /// (or, for a gqrx recording, are not in its name), hence ought to be given.
    /// </exception>
    public IqFileReceiver(string path, IqFileOptions? options = null)
    {
        ArgumentException.ThrowIfNullOrEmpty(path);
        _options = options ?? new();

        // May throw before anything is opened. When it gives a recording, the data file is what is
        // opened, even if the metadata file was the one named.
        var sigMf = SigMf.Beside(path);
        var name = Path.GetFileName(sigMf?.DataPath ?? path);
        // With a buffer size of 1, FileStream keeps no buffer of its own. Every Read seeks, then
        // fills _bytes directly.
        _file = new(
            sigMf?.DataPath ?? path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 1,
            FileOptions.SequentialScan);

        try
        {
            var sampleRate = _options.SampleRateHz;
            var frequency = _options.CenterFrequencyHz;

            // What the recording holds, and where its samples begin and end inside the file.
            if (sigMf is not null)
            {
                (_format, _dataStart, _dataLength) = (sigMf.Format, 0, _file.Length);
                sampleRate ??= sigMf.SampleRateHz;
                frequency ??= sigMf.CenterFrequencyHz;
            }
            else if (Path.GetExtension(name).Equals(".wav", StringComparison.OrdinalIgnoreCase))
            {
                (_format, var wavSampleRate, _dataStart, _dataLength) = ReadWavHeader(_file, name);
                // For a WAV file, the rate in the header replaces any rate given in the options. A
                // header rate of zero is refused below.
                sampleRate = wavSampleRate;
            }
            else
            {
                _format = Path.GetExtension(name).ToLowerInvariant() switch
                {
                    ".cu8" => Format.Unsigned8,
                    ".cs16" => Format.Signed16,
                    ".cf32" or ".raw" or ".cfile" => Format.Float32,
                    _ => throw new InvalidDataException(
                        $"'{name}' is not a kind of IQ recording this app reads: .wav, .sigmf-meta, .cu8, .cs16, .cf32 or gqrx's .raw."),
                };
                (_dataStart, _dataLength) = (0, _file.Length);
                sampleRate ??= RateIn(name);
            }

            // A frequency from the name is only the last resort, after the options and the SigMF
            // metadata. It applies to WAV and SigMF files too.
            frequency ??= FrequencyIn(name);

            CenterFrequencyHz = frequency ?? throw new InvalidDataException(
                sigMf is not null
                ? $"The metadata of '{name}' does not say the centre frequency of the recording (core:frequency), so it has to be given."
                : $"The name of '{name}' does not say the centre frequency of the recording (as in \"…_145500000Hz…\"), so it has to be given.");

            // Zero or a negative rate is refused, which keeps Duration and the pacing from
            // dividing by zero.
            SampleRateHz = sampleRate is not null and > 0
                ? sampleRate.Value
                : throw new InvalidDataException(
                    sigMf is not null
                    ? $"The metadata of '{name}' does not say the sample rate of the recording (core:sample_rate), so it has to be given."
                    : $"The name of '{name}' does not say the sample rate of the recording (as in \"…_2400000sps…\"), so it has to be given.");

            _bytesPerSample = 2 * _format switch
            {
                Format.Unsigned8 => 1,
                Format.Signed16 => 2,
                _ => 4,
            };
            // Only whole samples are played. A 1001-byte cs16 recording (4 bytes a sample) becomes
            // 1000 bytes, 250 samples.
            _dataLength -= _dataLength % _bytesPerSample;
            _bytes = new byte[BufferSamples * _bytesPerSample];

            Info = new ReceiverInfo("iqfile", name);
            Capabilities = new ReceiverCapabilities(
                new FrequencyRange(CenterFrequencyHz, CenterFrequencyHz),
                SampleRatesHz: [SampleRateHz]);
        }
        catch
        {
            // The constructor did not finish, so nothing else will ever dispose the file. It is
            // closed here before the error goes on.
            _file.Dispose();
            throw;
        }
    }

    /// <inheritdoc/>
    public ReceiverInfo Info { get; }

    /// <inheritdoc/>
    public ReceiverCapabilities Capabilities { get; }

    /// <inheritdoc/>
    public bool IsStreaming { get; private set; }

    /// <summary>
    /// Gets the centre frequency, in Hz.
    /// </summary>
    public long CenterFrequencyHz { get; }

    /// <summary>
    /// Gets the sample rate, in samples per second, which is never zero.
    /// </summary>
    public int SampleRateHz { get; }

    /// <summary>
    /// Gets how many samples have been read, over all streamings there have been.
    /// </summary>
    public long SamplesRead { get; private set; }

    /// <summary>
    /// Gets how long the recording is.
    /// </summary>
    public TimeSpan Duration => TimeSpan.FromSeconds((double)(_dataLength / _bytesPerSample) / SampleRateHz);

    /// <summary>
    /// Gets a boolean value indicating whether the recording has been read all through, which no more
    /// samples will come of (reading meanwhile delivers none). Always <see langword="false"/> when
    /// the recording is <see cref="IqFileOptions.Loop">looped</see>.
    /// </summary>
    /// <remarks>
    /// True from the beginning of the reading when the recording holds no whole sample.
    /// </remarks>
    public bool HasEnded => !_options.Loop && _position >= _dataLength;

    /// <inheritdoc/>
    /// <remarks>
    /// Starts (or resumes) the playback from where it is. The receiver is not streaming at first.
    /// </remarks>
    /// <exception cref="ObjectDisposedException"/>
    /// <exception cref="InvalidOperationException"/>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (IsStreaming)
        {
            throw new InvalidOperationException("The receiver is already streaming.");
        }

        IsStreaming = true;
        // The pacing restarts with every Start, so the time spent stopped is not made up
        // afterwards with a burst of fast reads.
        _pacedSeconds = 0;
        _wallClock.Restart();
    }

    /// <inheritdoc/>
    /// <exception cref="ObjectDisposedException"/>
    public void Stop()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // The position is kept, so the next Start resumes where playback stopped.
        IsStreaming = false;
    }

    /// <inheritdoc/>
    /// <remarks>
    /// A recording is of one tuning and cannot be tuned to another, hence the only value accepted is
    /// the <see cref="CenterFrequencyHz">centre frequency</see> already held.
    /// </remarks>
    /// <exception cref="ObjectDisposedException"/>
    /// <exception cref="ArgumentOutOfRangeException"/>
    public void Tune(long centerFrequencyHz)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // The only accepted value is the frequency already held. Any other, including one within a
        // few Hz, throws.
        if (centerFrequencyHz != CenterFrequencyHz)
        {
            throw new ArgumentOutOfRangeException(
                nameof(centerFrequencyHz),
                centerFrequencyHz,
                "A recording is of one tuning and cannot be tuned to another.");
        }
    }

    /// <inheritdoc/>
    /// <remarks>
    /// A recording has the sample rate it was made at, hence the only value accepted is the
    /// <see cref="SampleRateHz">sample rate</see> already held.
    /// </remarks>
    /// <exception cref="ObjectDisposedException"/>
    /// <exception cref="InvalidOperationException"/>
    /// <exception cref="ArgumentOutOfRangeException"/>
    public void SetSampleRate(int sampleRateHz)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Refused while streaming, even for the rate already held.
        if (IsStreaming)
        {
            throw new InvalidOperationException("The sample rate can only be changed while the receiver is stopped.");
        }

        if (sampleRateHz != SampleRateHz)
        {
            throw new ArgumentOutOfRangeException(
                nameof(sampleRateHz),
                sampleRateHz,
                "A recording has the sample rate it was made at.");
        }
    }

    /// <inheritdoc/>
    /// <returns>How many samples were read, at most <paramref name="destination"/>'s length.</returns>
    /// <exception cref="ObjectDisposedException"/>
    /// <exception cref="InvalidOperationException"/>
    public int Read(Span<ComplexF> destination)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (!IsStreaming)
        {
            throw new InvalidOperationException("The receiver is not streaming.");
        }

        var read = 0;
        while (read < destination.Length)
        {
            if (_position >= _dataLength)
            {
                // A looped recording with no whole sample in it would otherwise go round this loop
                // forever delivering nothing.
                if (!_options.Loop || _dataLength == 0)
                {
                    break;
                }

                _position = 0;
            }

            // The bytes to read: limited by the room left in the destination, by one buffer and by
            // what is left of the recording. With cf32 (8 bytes a sample), a 100000-sample
            // destination and 1 MB left, that is 16384 * 8 = 131072 bytes.
            var wanted = (int)Math.Min(((long)Math.Min(destination.Length - read, BufferSamples) * _bytesPerSample), _dataLength - _position);
            // The position is set before every read, so _position alone says where playback is,
            // whatever was done to the stream before.
            _file.Position = _dataStart + _position;
            var got = _file.ReadAtLeast(_bytes.AsSpan(0, wanted), wanted, throwOnEndOfStream: false);

            // A sample torn off at the end of the file is left out, never turned into garbage.
            got -= got % _bytesPerSample;
            // Nothing came although the recording was not at its end, so the file is shorter than
            // expected. That is taken as the end, which either starts the loop again or stops,
            // rather than asking again forever.
            if (got == 0)
            {
                _position = _dataLength;
                continue;
            }

            // The destination has room for these samples, because wanted was limited by
            // destination.Length - read.
            Decode(_bytes.AsSpan(0, got), destination[read..]);
            _position += got;
            read += got / _bytesPerSample;
        }

        // Counts across every Start and Stop, and across loops of the recording.
        SamplesRead += read;

        // _pacedSeconds is the stream time delivered since Start. Reads sleep only while that is
        // more than 1 ms ahead of the wall clock. At 2400000 sps, a 16384-sample read adds about
        // 6.8 ms. When behind, nothing sleeps, so playback catches up at full speed.
        if (_options.RealTime && read > 0)
        {
            _pacedSeconds += (double)read / SampleRateHz;
            var ahead = TimeSpan.FromSeconds(_pacedSeconds) - _wallClock.Elapsed;
            if (ahead > TimeSpan.FromMilliseconds(1))
            {
                Thread.Sleep(ahead);
            }
        }

        return read;
    }

    /// <inheritdoc/>
    /// <remarks>
    /// Stops the playback, and closes the file. Subsequent calls do nothing.
    /// </remarks>
    public void Dispose()
    {
        if (!_disposed)
        {
            _disposed = true;
            // Disposing also ends the streaming, so IsStreaming reads false afterwards.
            IsStreaming = false;
            _file.Dispose();
        }
    }

    /// <summary>
    /// Decodes interleaved samples, in <see cref="_format"/>, from "<paramref name="bytes"/>" into
    /// "<paramref name="destination"/>" (its length, in samples, has to suffice).
    /// </summary>
    private void Decode(ReadOnlySpan<byte> bytes, Span<ComplexF> destination)
    {
        var count = bytes.Length / _bytesPerSample;
        switch (_format)
        {
            case Format.Unsigned8:
                for (var i = 0; i < count; i++)
                {
                    // 0 maps to -1, 255 to +1 and 127.5 to 0, so 128 gives about +0.0039.
                    destination[i] = new(
                        (bytes[(2 * i)] - 127.5f) / 127.5f,
                        (bytes[(2 * i) + 1] - 127.5f) / 127.5f);
                }

                break;

            case Format.Signed16:
                for (var i = 0; i < count; i++)
                {
                    // -32768 maps to -1 exactly and 32767 to about +0.99997.
                    destination[i] = new(
                        BinaryPrimitives.ReadInt16LittleEndian(bytes[(4 * i)..]) / 32768f,
                        BinaryPrimitives.ReadInt16LittleEndian(bytes[((4 * i) + 2)..]) / 32768f);
                }

                break;

            default:
                for (var i = 0; i < count; i++)
                {
                    destination[i] = new(
                        WithinFullScale(BinaryPrimitives.ReadSingleLittleEndian(bytes[(8 * i)..])),
                        WithinFullScale(BinaryPrimitives.ReadSingleLittleEndian(bytes[((8 * i) + 4)..])));
                }

                break;
        }
    }

    /// <summary>
    /// Clamps "<paramref name="value"/>" to full scale, -1 to 1, and turns a value that is not
    /// finite into 0.
    /// </summary>
    private static float WithinFullScale(float value)
        => float.IsFinite(value) ? Math.Clamp(value, -1, 1) : 0;

    /// <summary>
    /// Reads the header of the WAV file of "<paramref name="name"/>" from "<paramref name="file"/>"
    /// (at position 0), into the kind of samples it holds, its sample rate, and the bounds of the
    /// samples (its <c>data</c> chunk).
    /// </summary>
    private static (Format Format, int SampleRateHz, long DataStart, long DataLength) ReadWavHeader(FileStream file, string name)
    {
        Span<byte> chunk = stackalloc byte[12];
        if (file.ReadAtLeast(chunk, 12, throwOnEndOfStream: false) < 12
            || !chunk[..4].SequenceEqual("RIFF"u8)
            || !chunk[8..].SequenceEqual("WAVE"u8))
        {
            throw new InvalidDataException($"'{name}' is called .wav but is not a WAV file.");
        }

        Format? format = null;
        var sampleRateHz = 0;
        Span<byte> head = stackalloc byte[8];
        Span<byte> fmt = stackalloc byte[16 + 24];
        // Walks the chunks in order, each an 8-byte head (4-byte id, 32-bit little-endian size)
        // and its body. A truncated head ends the walk.
        while (file.ReadAtLeast(head, 8, throwOnEndOfStream: false) == 8)
        {
            long size = BinaryPrimitives.ReadUInt32LittleEndian(head[4..]);
            if (head[..4].SequenceEqual("fmt "u8))
            {
                // Reads at most 40 bytes of the fmt body, the size of an extensible header. The 16
                // bytes of a plain PCM header are the least that is accepted.
                var got = file.ReadAtLeast(fmt[..(int)Math.Min(size, fmt.Length)], 16, throwOnEndOfStream: false);
                if (got < 16)
                {
                    break;
                }

                var audioFormat = BinaryPrimitives.ReadUInt16LittleEndian(fmt);
                var channels = BinaryPrimitives.ReadUInt16LittleEndian(fmt[2..]);
                sampleRateHz = BinaryPrimitives.ReadInt32LittleEndian(fmt[4..]);
                var bits = BinaryPrimitives.ReadUInt16LittleEndian(fmt[14..]);
                // 0xFFFE is WAVE_FORMAT_EXTENSIBLE. Its real format code is the first two bytes of
                // the sub-format GUID at offset 24, so at least 26 bytes must have been read.
                if (audioFormat == 0xFFFE && got >= 26)
                {
                    audioFormat = BinaryPrimitives.ReadUInt16LittleEndian(fmt[24..]);
                }

                if (channels != 2)
                {
                    throw new InvalidDataException($"'{name}' has {channels} channel(s). An IQ recording has two channels: I on the left, Q on the right.");
                }

                format = (audioFormat, bits) switch
                {
                    (1, 8) => Format.Unsigned8,
                    (1, 16) => Format.Signed16,
                    (3, 32) => Format.Float32,
                    _ => throw new InvalidDataException(
                        $"'{name}' holds {bits}-bit samples of a kind this app does not read (8-bit, 16-bit and 32-bit float are read)."),
                };

                // Skips what is left of the fmt chunk past the bytes read, plus the pad byte RIFF
                // adds after a chunk of odd size. For a 40-byte extensible fmt with all 40 read,
                // that moves 0 bytes; for an 18-byte one with 18 read, also 0.
                file.Position += size - got + (size & 1);
            }
            else if (head[..4].SequenceEqual("data"u8))
            {
                // A data chunk before any fmt chunk stops the walk, and the error below is thrown.
                if (format is null)
                {
                    break;
                }

                var start = file.Position;

                // An unknown or absent size (0, or the 4 bytes all set) runs to the end of the file.
                var length = size == 0 || size == uint.MaxValue ? file.Length - start : Math.Min(size, file.Length - start);
                return (format.Value, sampleRateHz, start, length);
            }
            else
            {
                // Any other chunk (LIST and the like) is skipped together with its pad byte.
                file.Position += size + (size & 1);
            }
        }

        throw new InvalidDataException($"'{name}' is a WAV file without the parts a recording needs (\"fmt \" and \"data\").");
    }

    /// <summary>
    /// Finds the frequency, in Hz, from a gqrx recording's name (as gqrx itself names them, with the
    /// frequency first), else from any "…Hz" (with an SI prefix) said in it.
    /// </summary>
    /// <returns><see langword="null"/> when the name says no frequency.</returns>
    private static long? FrequencyIn(string name)
    {
        // The gqrx name is tried first. For "..._145500000_2400000_fc.raw" the frequency is
        // 145500000 Hz.
        if (GqrxName().Match(name) is { Success: true } gqrx)
        {
            return long.Parse(gqrx.Groups[1].ValueSpan, CultureInfo.InvariantCulture);
        }

        if (FrequencyInName().Match(name) is not { Success: true } metric)
        {
            return null;
        }

        // A decimal comma is read as a point: "145,5MHz" gives 145.5 * 1000000 = 145500000 Hz.
        var number = double.Parse(metric.Groups[1].Value.Replace(',', '.'), CultureInfo.InvariantCulture);
        // The prefix is matched regardless of case, so "mHz" is read as MHz, and "k" and "K" are
        // the same.
        double scale = metric.Groups[2].Value.ToUpperInvariant() switch
        {
            "K" => 1_000,
            "M" => 1_000_000,
            "G" => 1_000_000_000,
            _ => 1,
        };

        return (long)Math.Round(number * scale);
    }

    /// <summary>
    /// Finds the sample rate, in samples per second, from a gqrx recording's name (as gqrx itself
    /// names them, with the sample rate last), else from any "…sps" said in it.
    /// </summary>
    /// <returns><see langword="null"/> when the name says no sample rate.</returns>
    private static int? RateIn(string name)
    {
        if (GqrxName().Match(name) is { Success: true } gqrx)
        {
            // For "..._145500000_2400000_fc.raw" the rate is 2400000 samples per second.
            return int.Parse(gqrx.Groups[2].ValueSpan, CultureInfo.InvariantCulture);
        }

        // Matches the digits just before "sps", in any case, with one optional space: "2400000
        // SPS" gives 2400000.
        return RateInName().Match(name) is { Success: true } sps
            ? int.Parse(sps.Groups[1].ValueSpan, CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>
    /// Group 1 is the number with an optional decimal part, group 2 the optional SI prefix just
    /// before "Hz".
    /// </summary>
    [GeneratedRegex(@"(\d+(?:[.,]\d+)?)\s?([kKmMgG]?)Hz", RegexOptions.CultureInvariant)]
    private static partial Regex FrequencyInName();

    [GeneratedRegex(@"(\d+)\s?sps", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex RateInName();

    /// <summary>
    /// Anchored at the end of the name, with the frequency then the rate, both in whole numbers,
    /// before "_fc.raw".
    /// </summary>
    [GeneratedRegex(@"_(\d+)_(\d+)_fc\.raw$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex GqrxName();

    /// <summary>
    /// What a SigMF recording says about its samples: the data file (holding them), and the ones the
    /// metadata says: the kind, the sample rate (if it says one) and the (centre) frequency (if it
    /// says one).
    /// </summary>
    /// <param name="DataPath">
    /// The file holding the samples, beside the metadata file.
    /// </param>
    private sealed record SigMf(string DataPath, Format Format, int? SampleRateHz, long? CenterFrequencyHz)
    {
        /// <summary>
        /// Reads the SigMF recording of "<paramref name="path"/>", by either of its files (that is
        /// found beside, by the name with its extension changed).
        /// </summary>
        /// <returns><see langword="null"/> when "<paramref name="path"/>" is not a SigMF one.</returns>
        /// <exception cref="FileNotFoundException">It has no metadata file.</exception>
        /// <exception cref="InvalidDataException">The metadata file says of other samples.</exception>
        public static SigMf? Beside(string path)
        {
            var extension = Path.GetExtension(path);
            if (!extension.Equals(MetaExtension, StringComparison.OrdinalIgnoreCase)
                && !extension.Equals(DataExtension, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            // Both names come from the one given, so either of the two files leads to the same
            // pair.
            var meta = Path.ChangeExtension(path, MetaExtension);
            var data = Path.ChangeExtension(path, DataExtension);
            // Only the metadata file is checked here. A missing data file shows up when it is
            // opened.
            if (!File.Exists(meta))
            {
                throw new FileNotFoundException(
                    $"'{Path.GetFileName(data)}' has no '{MetaExtension}' file beside it, which is where a SigMF recording says its sample rate and frequency.",
                    meta);
            }

            // A UTF-8 byte order mark at the start of the metadata file is skipped.
            var bytes = File.ReadAllBytes(meta);
            using var document = JsonDocument.Parse(bytes.AsMemory(bytes.AsSpan().StartsWith(byteOrderMark) ? byteOrderMark.Length : 0));
            var recording = Path.GetFileName(meta);
            if (!document.RootElement.TryGetProperty("global", out var global)
                || !global.TryGetProperty("core:datatype", out var datatype))
            {
                throw new InvalidDataException($"'{recording}' is not a SigMF metadata file: it has no global core:datatype.");
            }

            // A datatype without an endianness suffix is read as little-endian too.
            var format = datatype.GetString() switch
            {
                "ci16_le" or "ci16" => Format.Signed16,
                "cf32_le" or "cf32" => Format.Float32,
                "cu8" => Format.Unsigned8,
                { } other => throw new InvalidDataException(
                    $"'{recording}' holds samples of the kind {other}, which this app does not read (ci16_le, cf32_le and cu8 are read)."),
                null => throw new InvalidDataException($"'{recording}' does not say the kind of its samples (core:datatype)."),
            };

            // A rate that is not a number or not above zero counts as unstated. A fractional rate
            // is rounded to whole samples per second.
            int? sampleRate = global.TryGetProperty("core:sample_rate", out var rate)
                && rate.TryGetDouble(out var hz)
                && hz > 0
                ? (int)Math.Round(hz)
                : null;

            // The frequency is the one of the first capture that says one.
            long? frequency = null;
            // A captures entry that is not an array, or has no frequency in any capture, leaves
            // the frequency unstated.
            if (document.RootElement.TryGetProperty("captures", out var captures) && captures.ValueKind == JsonValueKind.Array)
            {
                foreach (var capture in captures.EnumerateArray())
                {
                    if (capture.TryGetProperty("core:frequency", out var value) && value.TryGetDouble(out var hz2))
                    {
                        frequency = (long)Math.Round(hz2);
                        break;
                    }
                }
            }

            return new(data, format, sampleRate, frequency);
        }

        private const string MetaExtension = ".sigmf-meta";

        private const string DataExtension = ".sigmf-data";

        private static ReadOnlySpan<byte> byteOrderMark => [0xEF, 0xBB, 0xBF];
    }

    /// <summary>
    /// The kind of samples a recording holds.
    /// </summary>
    internal enum Format
    {
        /// <summary>
        /// Interleaved 8-bit unsigned integer samples, 127.5 for zero signal and 0 respectively
        /// 255 for -/+ maximum.
        /// </summary>
        Unsigned8,

        /// <summary>
        /// Little-endian interleaved 16-bit two's-complement integer samples (as a SigMF "ci16_le"
        /// recording holds).
        /// </summary>
        Signed16,

        /// <summary>
        /// Little-endian interleaved 32-bit floating-point samples, within -1 and 1 (as gqrx's .raw
        /// files hold).
        /// </summary>
        Float32,
    }
}
