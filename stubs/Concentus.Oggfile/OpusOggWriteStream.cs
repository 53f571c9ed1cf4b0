// Stands in for Concentus.OggFile's OpusOggWriteStream: encodes audio with Concentus into an Ogg Opus stream (RFC 7845).
using System.Buffers.Binary;

namespace Concentus.Oggfile;

/// <summary>
/// Encodes samples into 20 ms Opus packets and writes them as an Ogg Opus stream: the OpusHead and
/// OpusTags headers on pages of their own, then audio pages whose granule positions count 48 kHz
/// samples, pre-skip included, the last trimmed to the audio given.
/// </summary>
public sealed class OpusOggWriteStream
{
    /// <summary>Granule positions are counted at 48 kHz whatever rate the encoder runs at.</summary>
    private const int GranuleRate = 48000;
    /// <summary>About a second of 20 ms packets to a page.</summary>
    private const int PacketsPerPage = 50;

    private readonly IOpusEncoder _encoder;
    private readonly Stream _output;
    private readonly bool _flush;
    private readonly OggPageWriter _pages;
    private readonly IResampler? _resampler;
    private readonly int _channels;
    private readonly int _inputRate;
    private readonly int _frameSize;
    private readonly int _preSkip;
    private readonly float[] _frame;
    private readonly byte[] _packet = new byte[1275 * 3];
    private int _buffered;
    private int _packetsOnPage;
    /// <summary>Samples per channel given, and those encoded, both in 48 kHz units.</summary>
    private long _input;
    private long _encoded;
    private bool _finished;

    /// <param name="inputSampleRate">The rate of the samples given; they are resampled to the encoder's rate where it differs.</param>
    /// <param name="resamplerQuality">0 to 10, used only where resampling is needed.</param>
    /// <param name="enableFlushing">Flush the output after each page, so a reader sees the stream as it grows.</param>
    public OpusOggWriteStream(IOpusEncoder encoder, Stream outputStream, OpusTags? fileTags = null,
        int inputSampleRate = 48000, int resamplerQuality = 5, bool enableFlushing = false)
    {
        ArgumentNullException.ThrowIfNull(encoder);
        ArgumentNullException.ThrowIfNull(outputStream);
        _encoder = encoder;
        _output = outputStream;
        _flush = enableFlushing;
        _inputRate = inputSampleRate;
        _channels = encoder.NumChannels;
        _frameSize = encoder.SampleRate / 50;
        _frame = new float[_frameSize * _channels];
        if (inputSampleRate != encoder.SampleRate)
            _resampler = ResamplerFactory.CreateResampler(_channels, inputSampleRate, encoder.SampleRate, resamplerQuality, null);
        // The encoder's look-ahead is what a decoder must drop from the front.
        _preSkip = encoder.Lookahead * (GranuleRate / encoder.SampleRate);
        _pages = new OggPageWriter(outputStream, (uint)Random.Shared.Next());

        // Identification header, alone on the first page (RFC 7845 §5.1).
        var head = new byte[19];
        "OpusHead"u8.CopyTo(head);
        head[8] = 1; // version
        head[9] = (byte)_channels;
        BinaryPrimitives.WriteUInt16LittleEndian(head.AsSpan(10), (ushort)_preSkip);
        BinaryPrimitives.WriteUInt32LittleEndian(head.AsSpan(12), (uint)inputSampleRate);
        // Output gain 0 and channel mapping family 0 (mono or stereo) are left at zero.
        _pages.Add(head, 0);
        _pages.Flush(false);
        // Comment header, ending its own page, so audio starts on a fresh one (§3).
        _pages.Add((fileTags ?? new OpusTags()).ToPacket(encoder.GetVersionString()), 0);
        _pages.Flush(false);
        FlushOutput();
    }

    /// <summary>Takes interleaved samples at full scale ±1; whole 20 ms frames are encoded as they fill.</summary>
    public void WriteSamples(float[] data, int offset, int count)
    {
        ObjectDisposedException.ThrowIf(_finished, this);
        ArgumentNullException.ThrowIfNull(data);
        var input = data.AsSpan(offset, count);
        if (_resampler is null)
        {
            Take(input);
            return;
        }
        var output = new float[(int)((long)count * _encoder.SampleRate / _inputRate) + 16 * _channels];
        int inLength = count / _channels, outLength = output.Length / _channels;
        _resampler.ProcessInterleaved(input.ToArray(), ref inLength, output, ref outLength);
        Take(output.AsSpan(0, outLength * _channels));
    }

    private void Take(ReadOnlySpan<float> samples)
    {
        _input += samples.Length / _channels * (GranuleRate / _encoder.SampleRate);
        while (samples.Length > 0)
        {
            var n = Math.Min(samples.Length, _frame.Length - _buffered);
            samples[..n].CopyTo(_frame.AsSpan(_buffered));
            _buffered += n;
            samples = samples[n..];
            if (_buffered == _frame.Length) EncodeFrame(last: false);
        }
    }

    private void EncodeFrame(bool last)
    {
        var bytes = _encoder.Encode(_frame, _frameSize, _packet, _packet.Length);
        _buffered = 0;
        _encoded += _frameSize * (GranuleRate / _encoder.SampleRate);
        // End trimming: the last page's granule counts only the samples given, after the pre-skip.
        _pages.Add(_packet.AsSpan(0, bytes), last ? Math.Min(_encoded, _preSkip + _input) : _encoded);
        if (++_packetsOnPage >= PacketsPerPage && !last)
        {
            _pages.Flush(false);
            _packetsOnPage = 0;
            FlushOutput();
        }
    }

    /// <summary>
    /// Encodes what is left, padded with silence until the look-ahead has come out of the encoder, and
    /// ends the stream with its last page. The output stream is left open.
    /// </summary>
    public void Finish()
    {
        if (_finished) return;
        _finished = true;
        do
        {
            _frame.AsSpan(_buffered).Clear();
            _buffered = _frame.Length;
            EncodeFrame(last: _encoded + _frameSize * (GranuleRate / _encoder.SampleRate) >= _preSkip + _input);
        } while (_encoded < _preSkip + _input);
        _pages.Flush(true);
        FlushOutput();
    }

    private void FlushOutput()
    {
        if (_flush) _output.Flush();
    }
}
