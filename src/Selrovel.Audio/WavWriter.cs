/*
 * Turns float sample blocks into a PCM16 WAV stream. The constructor writes a 44-byte header whose
 * length fields are still zero, and each Write appends converted samples and adds to the byte
 * count. Dispose then steps back over those bytes to rewrite the header with the real lengths, if
 * the stream can seek. On a stream that cannot seek, both length fields stay zero.
 */
using System.Buffers.Binary;
using System.Text;

namespace Selrovel.Audio;

/// <summary>Writes interleaved float frames as a PCM16 WAV file: samples are clamped to [-1, 1] and
/// rounded when they are stored. The header's lengths are filled in on dispose when the stream can seek.</summary>
public sealed class WavWriter : IDisposable
{
    private const int HeaderLength = 44;

    private readonly Stream _stream;
    private readonly bool _leaveOpen;
    private readonly int _sampleRate;
    private readonly int _channels;
    /// <summary>
    /// Sample bytes written since the header; both header length fields are computed from it.
    /// </summary>
    private long _dataBytes;
    private bool _disposed;
    /// <summary>
    /// Grown to fit the largest block so far and reused afterwards.
    /// </summary>
    private byte[] _buffer = new byte[8192];

    public WavWriter(Stream stream, int sampleRate, int channels, bool leaveOpen = false)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(channels);

        _stream = stream;
        _leaveOpen = leaveOpen;
        _sampleRate = sampleRate;
        _channels = channels;
        WriteHeader();
    }

    public void Write(ReadOnlySpan<float> interleaved)
    {
        // Two bytes per sample whatever the channel count: 480 stereo frames are 960 samples, or
        // 1920 bytes.
        int bytes = interleaved.Length * 2;
        if (_buffer.Length < bytes) _buffer = new byte[bytes];
        for (int i = 0; i < interleaved.Length; i++)
        {
            float v = Math.Clamp(interleaved[i], -1f, 1f);
            // Full scale is 32767, so -1 stores as -32767. 0.5 gives 16383.5, which rounds to
            // even: 16384.
            BinaryPrimitives.WriteInt16LittleEndian(_buffer.AsSpan(2 * i), (short)MathF.Round(v * 32767f));
        }
        _stream.Write(_buffer, 0, bytes);
        _dataBytes += bytes;
    }
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_stream.CanSeek)
        {
            // The header's length fields could not be filled in until now: patch them in place.
            long end = _stream.Position;
            // The header's start is found by going back from the current position, so anything
            // else written to the stream after the header would put the patch in the wrong place.
            _stream.Position = end - _dataBytes - HeaderLength;
            WriteHeader();
            _stream.Position = end;
        }
        _stream.Flush();
        if (!_leaveOpen) _stream.Dispose();
    }

    private void WriteHeader()
    {
        Span<byte> header = stackalloc byte[HeaderLength];
        int blockAlign = _channels * 2;
        Encoding.ASCII.GetBytes("RIFF".AsSpan(), header);
        // The RIFF size counts everything after its own first 8 bytes: 1920 data bytes give 1956.
        BinaryPrimitives.WriteInt32LittleEndian(header[4..], (int)(_dataBytes + HeaderLength - 8));
        Encoding.ASCII.GetBytes("WAVEfmt ".AsSpan(), header[8..]);
        BinaryPrimitives.WriteInt32LittleEndian(header[16..], 16);                  // fmt chunk length: PCM.
        BinaryPrimitives.WriteInt16LittleEndian(header[20..], 1);                   // WAVE_FORMAT_PCM.
        BinaryPrimitives.WriteInt16LittleEndian(header[22..], (short)_channels);
        BinaryPrimitives.WriteInt32LittleEndian(header[24..], _sampleRate);
        // Bytes per second: 48000 Hz stereo gives 192000.
        BinaryPrimitives.WriteInt32LittleEndian(header[28..], _sampleRate * blockAlign);
        BinaryPrimitives.WriteInt16LittleEndian(header[32..], (short)blockAlign);
        BinaryPrimitives.WriteInt16LittleEndian(header[34..], 16);                  // Bits per sample.
        Encoding.ASCII.GetBytes("data".AsSpan(), header[36..]);
        BinaryPrimitives.WriteInt32LittleEndian(header[40..], (int)_dataBytes);
        _stream.Write(header);
    }
}
