// Stands in for Concentus.OggFile's OpusOggReadStream: reads an Ogg Opus stream (RFC 7845) and decodes it with Concentus.
using System.Buffers.Binary;

namespace Concentus.Oggfile;

/// <summary>
/// Reads the packets of the first Opus stream in an Ogg file and decodes them one at a time,
/// dropping the pre-skip at the front and what the last page's granule position trims at the end.
/// </summary>
public sealed class OpusOggReadStream
{
    private const int GranuleRate = 48000;

    private readonly IOpusDecoder _decoder;
    private readonly Stream _input;
    private readonly Queue<(byte[] Packet, long Granule)> _packets = new();
    private readonly List<byte> _partial = new();
    private readonly uint _serial;
    private readonly int _preSkip;
    private readonly short[] _pcm;
    private bool _ended;
    /// <summary>Samples per channel decoded so far, pre-skip included, in 48 kHz units.</summary>
    private long _decoded;

    /// <exception cref="InvalidDataException">The stream does not begin with an Ogg Opus identification header.</exception>
    public OpusOggReadStream(IOpusDecoder decoder, Stream oggStream)
    {
        ArgumentNullException.ThrowIfNull(decoder);
        ArgumentNullException.ThrowIfNull(oggStream);
        _decoder = decoder;
        _input = oggStream;
        // 120 ms, the longest an Opus packet runs.
        _pcm = new short[decoder.SampleRate / 1000 * 120 * decoder.NumChannels];

        var first = OggPages.Read(oggStream) ?? throw new InvalidDataException("The stream holds no Ogg page.");
        _serial = first.Serial;
        var head = OggPages.Packets(first).FirstOrDefault().Part;
        if ((first.Flags & OggPages.FirstPage) == 0 || head.Count < 19 || !head.AsSpan(0, 8).SequenceEqual("OpusHead"u8))
            throw new InvalidDataException("The first Ogg page does not hold an OpusHead header.");
        _preSkip = BinaryPrimitives.ReadUInt16LittleEndian(head.AsSpan(10));

        if (oggStream.CanSeek)
        {
            // The length is read from the last granule position of the stream, then reading goes on
            // after the identification header.
            var afterHead = oggStream.Position;
            long granule = 0;
            for (var page = OggPages.Read(oggStream); page is not null; page = OggPages.Read(oggStream))
                if (page.Serial == _serial && page.Granule >= 0) granule = page.Granule;
            TotalTime = TimeSpan.FromSeconds(Math.Max(0, granule - _preSkip) / (double)GranuleRate);
            oggStream.Position = afterHead;
        }

        // A stream that ends before its comment header has no tags.
        if (Fill() && _packets.Peek().Packet is { } tags && tags.AsSpan().StartsWith("OpusTags"u8))
            Tags = OpusTags.Parse(_packets.Dequeue().Packet);
    }

    /// <summary>The stream's comments, or null where it has none.</summary>
    public OpusTags? Tags { get; }

    /// <summary>How long the stream plays: its last granule position less the pre-skip.</summary>
    public TimeSpan TotalTime { get; }

    public bool HasNextPacket => Fill();

    /// <summary>
    /// The next packet's samples, interleaved, or null where it yields none: a packet inside the
    /// pre-skip, an empty one, or one the decoder cannot read.
    /// </summary>
    public short[]? DecodeNextPacket()
    {
        if (!Fill()) return null;
        var (packet, granule) = _packets.Dequeue();
        if (packet.Length == 0) return null;

        int samples;
        try
        {
            samples = _decoder.Decode(packet, _pcm, _pcm.Length / _decoder.NumChannels, false);
        }
        catch (OpusException)
        {
            return null;
        }

        var scale = GranuleRate / _decoder.SampleRate;
        var before = _decoded;
        _decoded += samples * scale;
        var from = (int)Math.Clamp((_preSkip - before) / scale, 0, samples);
        var to = granule >= 0 ? (int)Math.Clamp((granule - before) / scale, 0, samples) : samples;
        if (to <= from) return null;
        return _pcm.AsSpan(from * _decoder.NumChannels, (to - from) * _decoder.NumChannels).ToArray();
    }

    /// <summary>Reads pages until a packet is waiting; false once the stream has no more.</summary>
    private bool Fill()
    {
        while (_packets.Count == 0 && !_ended)
        {
            var page = OggPages.Read(_input);
            if (page is null)
            {
                _ended = true;
                break;
            }
            if (page.Serial != _serial) continue;
            // A packet left open is lost when the next page does not continue it.
            if ((page.Flags & OggPages.Continued) == 0) _partial.Clear();
            foreach (var (part, complete) in OggPages.Packets(page))
            {
                _partial.AddRange(part);
                if (!complete) continue;
                _packets.Enqueue((_partial.ToArray(), page.Granule));
                _partial.Clear();
            }
            if ((page.Flags & OggPages.LastPage) != 0) _ended = true;
        }
        return _packets.Count > 0;
    }
}
