using Concentus;
using Concentus.Enums;
using Concentus.Oggfile;
using Concentus.Structs;

namespace Selrovel.Recording;

/// <summary>
/// Writes a 48 kHz Ogg/Opus recording. Disposing the writer finishes the stream and flushes it to
/// the output.
/// </summary>
public sealed class OpusFileWriter : IRecordingWriter
{
    /// <summary>
    /// Opus's native rate. The reader decodes at this same constant, so both ends change together.
    /// </summary>
    public const int SampleRate = 48000;
    /// <summary>
    /// Bits per second for one channel: 24000 / 8 is 3000 bytes a second, about 10.8 MB an hour
    /// before Ogg framing.
    /// </summary>
    public const int Bitrate = 24000;

    private readonly OpusEncoder _encoder;
    private readonly OpusOggWriteStream _ogg;
    private bool _finished;

    // A capture writes every block it receives, and that arrives at different sizes. Rather than
    // allocate a copy per block, keep one buffer and enlarge it only when a block outgrows it.
    private float[] _buffer = new float[960];

    /// <summary>Tags the recording with a title alone — enough for a player; see <see cref="RecordingTags"/>.</summary>
    public OpusFileWriter(Stream output, string title)
        : this(output, fields => fields[RecordingTags.Title] = title ?? string.Empty)
    {
    }

    /// <summary>
    /// Tags the recording with what it records — its frequency, mode, receiver and moment — so the
    /// library can show and search the file without replaying it.
    /// </summary>
    public OpusFileWriter(Stream output, RecordingInfo info)
        : this(output, fields => RecordingTags.Write(fields, info))
    {
    }

    private OpusFileWriter(Stream output, Action<IDictionary<string, string>> tag)
    {
        ArgumentNullException.ThrowIfNull(output);

        // VOIP is the codec's mode for speech, which is what a radio channel carries.
        _encoder = new OpusEncoder(SampleRate, 1, OpusApplication.OPUS_APPLICATION_VOIP)
        {
            Bitrate = Bitrate,
        };

        var tags = new OpusTags();
        // The comments are filled in before the Ogg stream is built, because they are handed to it
        // there.
        tag(tags.Fields);

        // A writer is single-use: once disposed it has finished the stream and takes no more audio.
        _ogg = new OpusOggWriteStream(_encoder, output, tags, SampleRate, 0, enableFlushing: true);
    }

    public void Write(ReadOnlySpan<float> audio)
    {
        ObjectDisposedException.ThrowIf(_finished, this);
        // The buffer only grows, and stays at the largest block seen so far.
        if (_buffer.Length < audio.Length) _buffer = new float[audio.Length];
        audio.CopyTo(_buffer);
        // Only the first audio.Length samples go out, so a stale tail left by an earlier, larger
        // block is never encoded.
        _ogg.WriteSamples(_buffer, 0, audio.Length);
    }

    /// <summary>
    /// Terminates the audio stream and flushes it to the output. Idempotent, so it may be called
    /// more than once.
    /// </summary>
    public void Dispose()
    {
        if (_finished) return;
        // This is set before finishing, so if Finish throws, a second Dispose does not try it
        // again.
        _finished = true;
        _ogg.Finish();
        _encoder.Dispose();
    }
}
