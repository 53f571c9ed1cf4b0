using System.Buffers.Binary;

namespace Selrovel.Recording;

// Reads a WAV a recorder wrote back in, the counterpart of WavFileWriter: 16-bit PCM at any rate,
// the first channel taken as the mono stream, whatever else sits in the file.

/// <summary>Reads the sample rate and the mono samples of a WAV file.</summary>
public static class WavFileReader
{
    /// <summary>
    /// The file's samples put back at the full scale the modem works at: the writer's stored headroom
    /// (WavFileWriter.FullScale against the 16-bit limit) is taken off again.
    /// </summary>
    public static (int SampleRate, float[] Mono) ReadRaw(string path)
    {
        (int rate, float[] mono) = Read(path);
        // 32768 / 8192 gives a gain of 4, so a file value of 0.25 comes back as 1.0; values past
        // the writer's clamp cannot be restored.
        for (int i = 0; i < mono.Length; i++) mono[i] *= 32768f / WavFileWriter.FullScale;
        return (rate, mono);
    }

    /// <summary>
    /// The file's samples and its rate, 16-bit PCM scaled so that the 16-bit limit is ±1.0; the
    /// writer's headroom is left in.
    /// </summary>
    /// <exception cref="InvalidDataException">The file is not a WAV this reader knows -- a cut-off file
    /// turns up here, not as a damaged recording.</exception>
    public static (int SampleRate, float[] Mono) Read(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        byte[] bytes = File.ReadAllBytes(path);
        string name = Path.GetFileName(path);
        if (bytes.Length < 12 || !bytes.AsSpan(0, 4).SequenceEqual("RIFF"u8) || !bytes.AsSpan(8, 4).SequenceEqual("WAVE"u8))
            throw new InvalidDataException($"'{name}' is not a WAV file.");

        int channels = 0, rate = 0;
        int offset = 12;
        while (offset + 8 <= bytes.Length)
        {
            ReadOnlySpan<byte> tag = bytes.AsSpan(offset, 4);
            // The declared size is capped at the bytes left, so a chunk claiming more than the
            // file holds is read only as far as it goes.
            int size = (int)Math.Min(BinaryPrimitives.ReadUInt32LittleEndian(bytes.AsSpan(offset + 4)), bytes.Length - offset - 8);
            offset += 8;
            if (tag.SequenceEqual("fmt "u8) && size >= 16)
            {
                int format = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(offset));
                channels = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(offset + 2));
                rate = BinaryPrimitives.ReadInt32LittleEndian(bytes.AsSpan(offset + 4));
                int width = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(offset + 14));
                // WAVE_FORMAT_EXTENSIBLE (0xFFFE) keeps the real format code in the first two
                // bytes of its subformat GUID, 24 bytes into the chunk.
                if (format == 0xFFFE && size >= 26) format = BinaryPrimitives.ReadUInt16LittleEndian(bytes.AsSpan(offset + 24));
                if (format != 1 || width != 16 || channels < 1)
                    throw new InvalidDataException($"'{name}' holds {width}-bit samples of a kind this reader does not take: 16-bit PCM is read.");
            }
            else if (tag.SequenceEqual("data"u8))
            {
                // A data chunk ahead of any fmt chunk ends the scan, and the call then throws as a
                // file lacking both parts.
                if (channels == 0) break; // the format is named no earlier, so the samples cannot be read
                // Samples are interleaved, so each frame is 2 bytes per channel and only the first
                // channel's value is taken.
                int stride = 2 * channels;
                // A trailing partial frame is dropped by the integer division.
                float[] mono = new float[size / stride];
                for (int i = 0; i < mono.Length; i++)
                    mono[i] = BinaryPrimitives.ReadInt16LittleEndian(bytes.AsSpan(offset + i * stride)) / 32768.0f;
                return (rate, mono);
            }
            // An odd-sized chunk is followed by one pad byte, which is skipped here.
            offset += size + (size & 1); // chunks are word-aligned
        }
        throw new InvalidDataException($"'{name}' is a WAV file without the parts a recording needs (\"fmt \" and \"data\").");
    }
}
