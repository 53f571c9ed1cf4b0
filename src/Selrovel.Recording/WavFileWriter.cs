using System.Buffers.Binary;

namespace Selrovel.Recording;

// A WAV file a recording is written into as it runs: mono 16-bit PCM, the counterpart of WavFileReader.
// The header is written last, once the sample count it carries is known. Samples are stored at -12 dB
// (FullScale, below) as headroom against clipping.

/// <summary>Writes mono 16-bit PCM WAV, the header filled in once the recording ends.</summary>
public sealed class WavFileWriter : IRecordingWriter
{
    /// <summary>The sample value full scale (1.0) is stored at; what the samples are multiplied by on
    /// the way in. It leaves 12 dB of headroom below the 16-bit limit.</summary>
    public const short FullScale = 8192;

    private readonly Stream _output;
    private readonly int _sampleRate;
    private long _dataBytes;
    private bool _finished;

    /// <summary>
    /// A header of zeros is written now and overwritten once the total is known. Dispose finishes the
    /// file; that must happen, or the header keeps no sizes.
    /// </summary>
    public WavFileWriter(Stream output, int sampleRate)
    {
        ArgumentNullException.ThrowIfNull(output);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        _output = output;
        _sampleRate = sampleRate;
        // The output must be seekable and start at position 0, since Dispose seeks back there to
        // overwrite this placeholder.
        _output.Write(new byte[HeaderBytes]); // the header and, in it, nothing yet
    }

    private const int HeaderBytes = 44; // RIFF + fmt + data
    private byte[] _bytes = new byte[8192];

    public void Write(ReadOnlySpan<float> audio)
    {
        ObjectDisposedException.ThrowIf(_finished, this);
        // The buffer only grows, so it is reused across calls of equal or smaller size.
        if (_bytes.Length < 2 * audio.Length) _bytes = new byte[2 * audio.Length];
        for (int i = 0; i < audio.Length; i++)
            BinaryPrimitives.WriteInt16LittleEndian(_bytes.AsSpan(2 * i), (short)Math.Clamp(MathF.Round(audio[i] * FullScale), short.MinValue, short.MaxValue));
        _output.Write(_bytes.AsSpan(0, 2 * audio.Length));
        _dataBytes += 2 * audio.Length;
    }

    public void Dispose()
    {
        if (_finished) return;
        _finished = true;
        Span<byte> header = stackalloc byte[HeaderBytes];
        "RIFF"u8.CopyTo(header);
        // The RIFF size counts everything after its own 8 bytes; sizes beyond 4 GiB are capped
        // instead of wrapping.
        BinaryPrimitives.WriteUInt32LittleEndian(header[4..], (uint)Math.Min(uint.MaxValue, _dataBytes + HeaderBytes - 8));
        "WAVEfmt "u8.CopyTo(header[8..]);
        BinaryPrimitives.WriteUInt32LittleEndian(header[16..], 16);
        BinaryPrimitives.WriteUInt16LittleEndian(header[20..], 1); // PCM
        BinaryPrimitives.WriteUInt16LittleEndian(header[22..], 1); // mono
        BinaryPrimitives.WriteUInt32LittleEndian(header[24..], (uint)_sampleRate);
        // Byte rate is rate × 2 bytes per mono 16-bit frame; 48000 Hz gives 96000.
        BinaryPrimitives.WriteUInt32LittleEndian(header[28..], (uint)(_sampleRate * 2));
        BinaryPrimitives.WriteUInt16LittleEndian(header[32..], 2);
        BinaryPrimitives.WriteUInt16LittleEndian(header[34..], 16);
        "data"u8.CopyTo(header[36..]);
        BinaryPrimitives.WriteUInt32LittleEndian(header[40..], (uint)Math.Min(uint.MaxValue, _dataBytes));
        _output.Position = 0;
        _output.Write(header);
        _output.Flush();
    }
}
