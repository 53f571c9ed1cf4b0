// Stands in for Concentus.OggFile's OpusTags: the comment header of an Ogg Opus stream (RFC 7845 §5.2).
using System.Buffers.Binary;
using System.Text;

namespace Concentus.Oggfile;

/// <summary>The user comments of an Ogg Opus stream, as NAME=value pairs.</summary>
public sealed class OpusTags
{
    /// <summary>The comments, by name. A name repeated in a file keeps its last value.</summary>
    public IDictionary<string, string> Fields { get; } = new Dictionary<string, string>();

    /// <summary>The "OpusTags" packet: vendor string, then each comment, lengths 32-bit little-endian.</summary>
    internal byte[] ToPacket(string vendor)
    {
        using var packet = new MemoryStream();
        packet.Write("OpusTags"u8);
        WriteString(packet, vendor);
        Span<byte> count = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(count, (uint)Fields.Count);
        packet.Write(count);
        foreach (var (name, value) in Fields) WriteString(packet, name + "=" + value);
        return packet.ToArray();
    }

    private static void WriteString(Stream packet, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(length, (uint)bytes.Length);
        packet.Write(length);
        packet.Write(bytes);
    }

    /// <summary>Reads an "OpusTags" packet; a comment without '=' is left out.</summary>
    internal static OpusTags Parse(ReadOnlySpan<byte> packet)
    {
        if (packet.Length < 16 || !packet[..8].SequenceEqual("OpusTags"u8))
            throw new InvalidDataException("The second Ogg Opus packet is not an OpusTags header.");
        var tags = new OpusTags();
        var offset = 8;
        ReadString(packet, ref offset); // vendor
        var count = ReadLength(packet, ref offset);
        for (var i = 0; i < count; i++)
        {
            var comment = ReadString(packet, ref offset);
            var equals = comment.IndexOf('=');
            if (equals > 0) tags.Fields[comment[..equals]] = comment[(equals + 1)..];
        }
        return tags;
    }

    private static int ReadLength(ReadOnlySpan<byte> packet, ref int offset)
    {
        if (offset + 4 > packet.Length) throw new InvalidDataException("The OpusTags header is cut short.");
        var length = BinaryPrimitives.ReadUInt32LittleEndian(packet[offset..]);
        offset += 4;
        if (length > (uint)(packet.Length - offset)) throw new InvalidDataException("The OpusTags header is cut short.");
        return (int)length;
    }

    private static string ReadString(ReadOnlySpan<byte> packet, ref int offset)
    {
        var length = ReadLength(packet, ref offset);
        var text = Encoding.UTF8.GetString(packet.Slice(offset, length));
        offset += length;
        return text;
    }
}
