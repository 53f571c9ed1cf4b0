// Stands in for the page layer of the Concentus.OggFile package: Ogg pages as RFC 3533 sets them out.
using System.Buffers.Binary;

namespace Concentus.Oggfile;

/// <summary>Ogg page framing: the capture pattern, lacing, and the page checksum.</summary>
internal static class OggPages
{
    public const int HeaderBytes = 27;
    public const byte Continued = 0x01, FirstPage = 0x02, LastPage = 0x04;

    private static readonly uint[] CrcTable = BuildTable();

    /// <summary>CRC-32 with polynomial 0x04C11DB7, initial value 0, not reflected and not inverted (RFC 3533 §6).</summary>
    public static uint Crc(ReadOnlySpan<byte> bytes, uint crc = 0)
    {
        foreach (var b in bytes) crc = (crc << 8) ^ CrcTable[(crc >> 24) ^ b];
        return crc;
    }

    private static uint[] BuildTable()
    {
        var table = new uint[256];
        for (uint i = 0; i < 256; i++)
        {
            var r = i << 24;
            for (var bit = 0; bit < 8; bit++) r = (r & 0x80000000) != 0 ? (r << 1) ^ 0x04C11DB7 : r << 1;
            table[i] = r;
        }
        return table;
    }

    /// <summary>Writes one page: header, segment table and body, with its checksum filled in.</summary>
    public static void Write(Stream output, byte flags, long granule, uint serial, uint sequence,
        ReadOnlySpan<byte> lacing, ReadOnlySpan<byte> body)
    {
        var page = new byte[HeaderBytes + lacing.Length + body.Length];
        "OggS"u8.CopyTo(page);
        page[4] = 0; // stream structure version
        page[5] = flags;
        BinaryPrimitives.WriteInt64LittleEndian(page.AsSpan(6), granule);
        BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(14), serial);
        BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(18), sequence);
        page[26] = (byte)lacing.Length;
        lacing.CopyTo(page.AsSpan(HeaderBytes));
        body.CopyTo(page.AsSpan(HeaderBytes + lacing.Length));
        // The checksum is taken with its own field at zero, then put in place.
        BinaryPrimitives.WriteUInt32LittleEndian(page.AsSpan(22), Crc(page));
        output.Write(page);
    }

    /// <summary>
    /// Reads the page at the stream's position. Null at the end of the stream, and where a page is
    /// cut short or fails its checksum: a file still being written ends in such a page.
    /// </summary>
    public static OggPage? Read(Stream input)
    {
        Span<byte> header = stackalloc byte[HeaderBytes];
        if (!ReadFully(input, header)) return null;
        if (!header[..4].SequenceEqual("OggS"u8) || header[4] != 0)
            throw new InvalidDataException("Not an Ogg page.");

        var lacing = new byte[header[26]];
        if (!ReadFully(input, lacing)) return null;
        var length = 0;
        foreach (var l in lacing) length += l;
        var body = new byte[length];
        if (!ReadFully(input, body)) return null;

        var stored = BinaryPrimitives.ReadUInt32LittleEndian(header[22..]);
        BinaryPrimitives.WriteUInt32LittleEndian(header[22..], 0);
        if (Crc(body, Crc(lacing, Crc(header))) != stored) return null;

        return new OggPage(header[5], BinaryPrimitives.ReadInt64LittleEndian(header[6..]),
            BinaryPrimitives.ReadUInt32LittleEndian(header[14..]), lacing, body);
    }

    private static bool ReadFully(Stream input, Span<byte> buffer)
    {
        var read = 0;
        while (read < buffer.Length)
        {
            var n = input.Read(buffer[read..]);
            if (n == 0) return false;
            read += n;
        }
        return true;
    }

    /// <summary>
    /// Splits a page into its packets. The first may continue a packet of an earlier page, and the
    /// last stays open when its final lacing value is 255.
    /// </summary>
    public static IEnumerable<(ArraySegment<byte> Part, bool Complete)> Packets(OggPage page)
    {
        int start = 0, length = 0;
        for (var i = 0; i < page.Lacing.Length; i++)
        {
            length += page.Lacing[i];
            if (page.Lacing[i] == 255) continue;
            yield return (new ArraySegment<byte>(page.Body, start, length), true);
            start += length;
            length = 0;
        }
        if (length > 0) yield return (new ArraySegment<byte>(page.Body, start, length), false);
    }
}

/// <summary>One Ogg page as read.</summary>
internal sealed record OggPage(byte Flags, long Granule, uint Serial, byte[] Lacing, byte[] Body);

/// <summary>
/// Gathers packets into pages for one logical stream: up to 255 lacing values a page, a packet that
/// does not fit carried on to the next page, and the granule of the last packet completed on each.
/// </summary>
internal sealed class OggPageWriter(Stream output, uint serial)
{
    private readonly List<byte> _lacing = new();
    private readonly MemoryStream _body = new();
    private uint _sequence;
    private bool _first = true;
    private bool _continued;
    private long _granule = -1;
    private long _lastGranule = -1;

    /// <summary>Adds a packet that ends at <paramref name="granule"/>, writing out each page it fills.</summary>
    public void Add(ReadOnlySpan<byte> packet, long granule)
    {
        var offset = 0;
        while (true)
        {
            var part = Math.Min(255, packet.Length - offset);
            _lacing.Add((byte)part);
            _body.Write(packet.Slice(offset, part));
            offset += part;
            // A packet ends at its first lacing value under 255; one of a multiple of 255 bytes ends
            // with a zero.
            if (part < 255)
            {
                _granule = _lastGranule = granule;
                if (_lacing.Count == 255) Flush(false, nextContinued: false);
                return;
            }
            if (_lacing.Count == 255) Flush(false, nextContinued: true);
        }
    }

    /// <summary>Writes what is gathered as a page; the last page of the stream carries the end flag.</summary>
    public void Flush(bool last, bool nextContinued = false)
    {
        if (_lacing.Count == 0 && !last) return;
        // An end page left with no packet of its own repeats the granule the stream ended at.
        if (last && _lacing.Count == 0) _granule = _lastGranule;
        var flags = (byte)((_first ? OggPages.FirstPage : 0) | (_continued ? OggPages.Continued : 0) |
            (last ? OggPages.LastPage : 0));
        OggPages.Write(output, flags, _granule, serial, _sequence++, _lacing.ToArray(),
            _body.GetBuffer().AsSpan(0, (int)_body.Length));
        _first = false;
        _continued = nextContinued;
        _granule = -1;
        _lacing.Clear();
        _body.SetLength(0);
    }
}
