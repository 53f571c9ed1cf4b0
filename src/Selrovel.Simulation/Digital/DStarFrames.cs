using System.Text;
using Selrovel.Dsp.Digital.DStar;

namespace Selrovel.Simulation.Digital;

/// <summary>Assembles D‑STAR frame streams.</summary>
public static class DStarFrames
{
    // Frame, voice-frame and end sync bit patterns.
    public const string FrameSync = "111011001010000";
    public const string VoiceSync = "101010101011010001101000";
    public const string EndSync = "0001001101011110";

    /// <summary>
    /// Any character other than '0' or '1' yields a byte other than 0 or 1.
    /// </summary>
    public static byte[] Bits(string pattern) => [.. pattern.Select(c => (byte)(c - '0'))];

    private static void PutCallsign(byte[] header, int at, int length, string callsign)
        => Encoding.ASCII.GetBytes(callsign.PadRight(length)).AsSpan(0, length).CopyTo(header.AsSpan(at));

    /// <summary>The 41-byte header with its CRC: X.25 (1), CRC-CCITT-FALSE (2) or a fixed value otherwise.</summary>
    public static byte[] Header(string own, string suffix = "", string companion = "CQCQCQ", string departure = "",
                                string destination = "", int flags1 = 0, int crcKind = 1)
    {
        var header = new byte[41];
        header[0] = (byte)flags1;                            // first flag byte
        PutCallsign(header, 3, 8, destination);
        PutCallsign(header, 11, 8, departure);
        PutCallsign(header, 19, 8, companion);
        PutCallsign(header, 27, 8, own);
        PutCallsign(header, 35, 4, suffix);
        var crc = crcKind switch
        {
            1 => DStarCodes.CrcX25(header.AsSpan(0, 39)),
            2 => DStarCodes.CrcCcittFalse(header.AsSpan(0, 39)),
            _ => 0x1234
        };
        // The CRC is stored low byte first.
        header[39] = (byte)(crc & 0xFF);
        header[40] = (byte)(crc >> 8);
        return header;
    }

    /// <summary>The header's air bits: its bytes LSB-first, convolutionally encoded, interleaved and scrambled.</summary>
    public static byte[] HeaderBits(byte[] header41)
    {
        // 41 bytes give 328 bits; the last two of the 330 stay zero.
        var headerBits = new byte[330];
        for (var index = 0; index < 41; index++)
            for (var bit = 0; bit < 8; bit++)
                headerBits[8 * index + bit] = (byte)((header41[index] >> bit) & 1);
        var viterbi = new byte[660];
        DStarCodes.ConvolutionalEncode(headerBits, viterbi);
        var interleaved = new byte[660];
        DStarCodes.Interleave(viterbi, interleaved);
        DStarCodes.Scramble(interleaved);
        return interleaved;
    }

    /// <summary>A transmission's bits: a preamble (alternating bits), the frame sync and air-interface header, then frames of
    /// 72 voice bits and 24 further bits — a voice sync every 21st frame, random bits otherwise — and the end sync.</summary>
    /// <param name="voice72">The frames' 72 voice bits, cycled; null makes the frames randomised.</param>
    public static byte[] TransmissionBits(byte[] header41, int frames, IReadOnlyList<byte[]>? voice72 = null, bool end = true, int seed = 7)
    {
        var random = new Random(seed);
        var bits = new List<byte>();
        for (var pair = 0; pair < 16; pair++)
            bits.AddRange(Bits("1010"));                // the 64-bit alternating preamble
        bits.AddRange(Bits(FrameSync));
        bits.AddRange(HeaderBits(header41));
        for (var frame = 0; frame < frames; frame++)
        {
            bits.AddRange(voice72 is { Count: > 0 } ? voice72[frame % voice72.Count] : Enumerable.Range(0, 72).Select(_ => (byte)random.Next(2)));
            // Frame 0 and every 21st frame after it carry the voice sync in place of the 24 random
            // bits.
            if (frame % 21 == 0) bits.AddRange(Bits(VoiceSync));
            else bits.AddRange(Enumerable.Range(0, 24).Select(_ => (byte)random.Next(2)));
        }
        if (end)
        {
            for (var pair = 0; pair < 8; pair++)
                bits.AddRange(Bits("1010"));            // an alternating tail before the end sync
            bits.AddRange(Bits(EndSync));
        }
        return bits.ToArray();
    }

    /// <summary>The channel symbols as ±3 levels.</summary>
    public static sbyte[] Symbols(ReadOnlySpan<byte> bits)
    {
        var symbols = new sbyte[bits.Length];
        for (var index = 0; index < bits.Length; index++)
            symbols[index] = bits[index] != 0 ? (sbyte)3 : (sbyte)-3;
        return symbols;
    }

    /// <summary>A whole transmission as channel symbols.</summary>
    public static sbyte[] Transmission(string own, string suffix = "", string companion = "CQCQCQ",
                                       string departure = "", string destination = "", int flags1 = 0,
                                       int frames = 45, IReadOnlyList<byte[]>? voice72 = null, bool end = true, int seed = 7)
        => Symbols(TransmissionBits(Header(own, suffix, companion, departure, destination, flags1), frames, voice72, end, seed));
}
