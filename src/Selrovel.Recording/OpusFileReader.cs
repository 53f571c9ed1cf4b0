using Concentus;
using Concentus.Oggfile;
using Concentus.Structs;

namespace Selrovel.Recording;

/// <summary>
/// Decodes an Ogg/Opus recording at 48 kHz, and reads what a recording is and how long it runs
/// without decoding it.
/// </summary>
public static class OpusFileReader
{
    /// <summary>Decodes every sample in the file. The whole recording is held in memory, so this is for verification and short clips.</summary>
    public static float[] ReadAll(string path)
    {
        using var stream = OpenShared(path);
        var decoder = new OpusDecoder(OpusFileWriter.SampleRate, 1);
        var ogg = new OpusOggReadStream(decoder, stream);

        var samples = new List<float>();
        while (ogg.HasNextPacket)
        {
            var packet = ogg.DecodeNextPacket();
            // A null packet is skipped. Only HasNextPacket ends the loop.
            if (packet is null) continue;
            // Packets arrive as 16-bit samples. Dividing by 32768 turns -32768 into -1.0 and 16384
            // into 0.5.
            foreach (var s in packet) samples.Add(s / 32768f);
        }
        return samples.ToArray();
    }

    /// <summary>
    /// What the library needs from a recording, without decoding a sample: what it is from its
    /// tags and a filename, and how long it runs. Still an Ogg parse and a step through its pages,
    /// so the library reads each file once and keeps the result.
    /// </summary>
    public static RecordingFacts? ReadInfo(string path)
    {
        // This check sits outside the try, so a blank path throws instead of being skipped as
        // unreadable.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        try
        {
            using var stream = OpenShared(path);
            // The decoder exists to let OpusOggReadStream parse the stream: reading an Ogg stream
            // needs one, and this never takes a packet from it.
            var ogg = new OpusOggReadStream(new OpusDecoder(OpusFileWriter.SampleRate, 1), stream);

            // A stream with no comment header reads as having no tags, so the filename is tried
            // instead.
            var tags = RecordingTags.Read(ogg.Tags?.Fields ?? new Dictionary<string, string>());
            // A recording without tags of its own is still in the library when its filename names
            // what it is.
            var info = tags ?? TransmissionRecorder.InfoFromPath(path);
            // Bytes is the length at the moment of reading, and a file still on air keeps growing
            // after it. FromTags tells whether the info came from the file or from its name.
            return info is null ? null : new RecordingFacts(info, ogg.TotalTime, stream.Length, tags is not null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidDataException or FormatException or ArgumentException or IndexOutOfRangeException)
        {
            // Unreadable or not an Ogg stream: the library skips it rather than failing the whole
            // list over one file.
            return null;
        }
    }

    /// <summary>
    /// Shared mode reads a recording that is still being written — the library opens the
    /// transmission that is on air, and that must neither fail nor take the file.
    /// </summary>
    private static FileStream OpenShared(string path) => new(path, FileMode.Open, FileAccess.Read,
        FileShare.Read | FileShare.Write | FileShare.Delete);
}
