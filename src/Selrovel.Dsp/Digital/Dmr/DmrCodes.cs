using System;
using System.Numerics;

namespace Selrovel.Dsp.Digital.Dmr;

/// <summary>
/// The small error-correcting codes DMR lives on, and the few check sums that sit on the
/// edges of its frames.
///
/// <para>Where the BPTC(196,96) block code is DMR's big one, these are the short ones: the
/// Golay(20,8), the (16,7,6) quadratic residue code and the Hamming codes, together with
/// the Reed-Solomon(12,9,4) check bytes, a modulo 31 checksum, CRC CCITT and a CRC-8.</para>
/// </summary>
public static class DmrCodes
{
    // ------------------------------------------------------------------ table building

    // Every code here is parity = (info × G) with a fixed generator, so encoding is a
    // parity table lookup per set bit; Golay and QR decoding is "find the nearest code word".
    static readonly int[] Golay20Parity = { 0b0011_1101_1010, 0b1101_1001_1001, 0b0110_1100_1101, 0b0011_0110_0111, 0b1101_1100_0110, 0b1010_1001_0111, 0b1001_0011_1110, 0b1000_1110_1011 };
    static readonly int[] Qr16Parity = { 0b0_0100_1111, 0b1_0001_1110, 0b1_1011_0111, 0b1_1110_0010, 0b1_1100_1001, 0b0_1110_0101, 0b0_0111_0011 };
    static readonly int[] Hamming1712Parity = { 0b1_1011, 0b1_1111, 0b1_1101, 0b1_1100, 0b0_1110, 0b0_0111, 0b1_0001, 0b1_1010, 0b0_1101, 0b1_0100, 0b0_1010, 0b0_0101 };
    static readonly int[] Hamming139Parity = { 0b01111, 0b01110, 0b00111, 0b01010, 0b00101, 0b01011, 0b01100, 0b00110, 0b00011 };
    static readonly int[] Hamming1511Parity = { 0b1001, 0b1101, 0b1111, 0b1110, 0b0111, 0b1010, 0b0101, 0b1011, 0b1100, 0b0110, 0b0011 };
    static readonly int[] Hamming1611Parity = { 0b10011, 0b11010, 0b11111, 0b11100, 0b01110, 0b10101, 0b01011, 0b10110, 0b11001, 0b01101, 0b00111 };
    static readonly int[] Hamming74Parity = { 0b0101, 0b0111, 0b0110, 0b0011 };

    // Code word tables: info bits in the high part, parity in the low part, 2^k entries.
    static readonly int[] Golay20Words = MakeWords(Golay20Parity, 8, 12);
    static readonly int[] Qr16Words = MakeWords(Qr16Parity, 7, 9);

    /// <summary>
    /// Bit j of info, counted from the most significant of the infoBits, selects parity[j]; for
    /// example, with infoBits 8 and info 0b1000_0001, the result is parity[0] ^ parity[7].
    /// </summary>
    static int ParityOf(int[] parity, int infoBits, int info)
    {
        int p = 0;
        for (int j = 0; j < infoBits; j++)
            if (((info >> (infoBits - 1 - j)) & 1) != 0) p ^= parity[j];
        return p;
    }

    /// <summary>
    /// The table is indexed by the info value itself, so the index Nearest returns is the decoded
    /// information.
    /// </summary>
    static int[] MakeWords(int[] parity, int infoBits, int parityBits)
    {
        var words = new int[1 << infoBits];
        for (int info = 0; info < words.Length; info++)
            words[info] = (info << parityBits) | ParityOf(parity, infoBits, info);
        return words;
    }

    // ---------------------------------------------------------------- Golay (20,8,7)

    /// <summary>Encode 8 information bits (a PI block, or a burst type code) to 20.</summary>
    public static int Golay20Encode(int info8) => Golay20Words[info8 & 0xFF];

    /// <summary>
    /// Decode a 20 bit Golay word, correcting up to three errors (the code's minimum
    /// distance is 7), or <c>null</c> when the received word is nearer to no code word
    /// than that. Returns the 8 information bits.
    /// </summary>
    public static int? Golay20Decode(int word20, int maxErrors = 3)
        => Nearest(Golay20Words, word20 & 0xFFFFF, System.Math.Min(maxErrors, 3), 12);

    // --------------------------------------------------------------- QR (16,7,6)

    /// <summary>Encode 7 information bits (anything up to 127) to 16.</summary>
    public static int Qr16Encode(int info7) => Qr16Words[info7 & 0x7F];

    /// <summary>Decode QR(16,7,6), which is a 2 error correcting code, or null.</summary>
    public static int? Qr16Decode(int word16, int maxErrors = 2)
        => Nearest(Qr16Words, word16 & 0xFFFF, System.Math.Min(maxErrors, 2), 9);

    /// <summary>
    /// Ties keep the lowest index, because only a strictly smaller distance replaces the best. A
    /// received word with no code word within maxErrors gives null rather than a guess.
    /// </summary>
    static int? Nearest(int[] words, int received, int maxErrors, int parityBits)
    {
        // 256 entries for Golay, 128 for QR: brute force is both simplest and fast enough.
        int best = -1;
        int bestDistance = int.MaxValue;
        for (int i = 0; i < words.Length; i++)
        {
            int d = BitOperations.PopCount((uint)(words[i] ^ received));
            // A distance of 0 cannot be beaten, so the scan stops early.
            if (d < bestDistance) { bestDistance = d; best = i; if (d == 0) break; }
        }
        // The returned index is the info value, because MakeWords fills entry i with code word i.
        return bestDistance <= maxErrors ? best : null;
    }

    // ------------------------------------------------------------ Hamming

    /// <summary>
    /// Encode <paramref name="info11"/> bits under a Hamming parity definition: the data
    /// goes on top, bit j of the parity on the bottom. So Hamming(16,11,4) is 11 data
    /// bits then 5 parity bits; Hamming(13,9,4) is 9 data bits then 4 parity bits.
    /// </summary>
    public static int Hamming1511Encode(int info11) => ((info11 & 0x7FF) << 4) | ParityOf(Hamming1511Parity, 11, info11 & 0x7FF);
    public static int Hamming139Encode(int info9) => ((info9 & 0x1FF) << 4) | ParityOf(Hamming139Parity, 9, info9 & 0x1FF);
    public static int Hamming1611Encode(int info11) => ((info11 & 0x7FF) << 5) | ParityOf(Hamming1611Parity, 11, info11 & 0x7FF);
    public static int Hamming1712Encode(int info12) => ((info12 & 0xFFF) << 5) | ParityOf(Hamming1712Parity, 12, info12 & 0xFFF);
    public static int Hamming74Encode(int info4) => ((info4 & 0xF) << 3) | ParityOf(Hamming74Parity, 4, info4 & 0xF);

    /// <summary>
    /// Syndrome decode: a syndrome equal to a data bit's parity entry flips that bit, a
    /// single bit syndrome is an error in a parity bit and leaves the data alone, and any
    /// other syndrome rejects the word.
    /// </summary>
    static int? HammingDecode(int[] parity, int infoBits, int parityBits, int word)
    {
        // Data sits above the parity bits, as the Encode methods place it; for Hamming(15,11) that
        // is info in bits 14..4 and parity in bits 3..0.
        int dataMask = (1 << infoBits) - 1;
        int info = (word >> parityBits) & dataMask;
        int p = word & ((1 << parityBits) - 1);
        int syndrome = ParityOf(parity, infoBits, info) ^ p;
        // A zero syndrome means the word is accepted unchanged.
        if (syndrome == 0) return info;
        // Data entries are matched before the single bit test, so a syndrome equal to a data bit's
        // parity entry is always taken as that data bit's error.
        for (int j = 0; j < infoBits; j++)
            if (parity[j] == syndrome) return info ^ (1 << (infoBits - 1 - j));
        return BitOperations.PopCount((uint)syndrome) == 1 ? info : null; // error in a parity bit
    }

    public static int? Hamming1511Decode(int word15) => HammingDecode(Hamming1511Parity, 11, 4, word15);
    public static int? Hamming139Decode(int word13) => HammingDecode(Hamming139Parity, 9, 4, word13);
    public static int? Hamming1611Decode(int word16) => HammingDecode(Hamming1611Parity, 11, 5, word16);
    public static int? Hamming1712Decode(int word17) => HammingDecode(Hamming1712Parity, 12, 5, word17);
    public static int? Hamming74Decode(int word7) => HammingDecode(Hamming74Parity, 4, 3, word7);

    // ------------------------------------ Reed-Solomon(12,9,4) over GF(256)

    // GF(2^8) with the polynomial 0x11d and generator element 2.
    static readonly byte[] Exp = new byte[512], Log = new byte[256];
    // g(x) = (x - 2^1)(x - 2^2)(x - 2^3): the Reed-Solomon(12,9,4) generator.
    static readonly byte[] RsGenerator = { 14, 56, 64 };

    static DmrCodes()
    {
        int element = 1;
        // Only 255 powers are generated, so Log[0] is never meaningful; Multiply guards zero
        // before touching Log.
        for (int i = 0; i < 255; i++)
        {
            Exp[i] = (byte)element;
            Log[element] = (byte)i;
            element <<= 1;
            // This reduces by the field polynomial; for example, 2^8 = 256 becomes 256 ^ 0x11d =
            // 0x1d.
            if (element >= 256) element ^= 0x11d;
        }
        // Exp is repeated up to 512 entries so that Log[a] + Log[b], at most 508, indexes Exp
        // directly without a modulo 255.
        for (int i = 255; i < 512; i++) Exp[i] = Exp[i - 255];
    }

    static byte Multiply(byte a, byte b) => (a == 0 || b == 0) ? (byte)0 : Exp[Log[a] + Log[b]];

    /// <summary>The three Reed-Solomon(12,9,4) check bytes that follow 9 message bytes.</summary>
    public static void Rs129Parity(ReadOnlySpan<byte> message, Span<byte> parity)
    {
        ArgumentOutOfRangeException.ThrowIfNotEqual(message.Length, 9);
        ArgumentOutOfRangeException.ThrowIfNotEqual(parity.Length, 3);
        byte r0 = 0, r1 = 0, r2 = 0;
        // This is polynomial division by g(x) in shift register form: each message byte feeds back
        // into all three remainder stages, and parity[0] ends up as the highest order check byte.
        foreach (byte m in message)
        {
            byte d = (byte)(m ^ r0);
            r0 = (byte)(r1 ^ Multiply(d, RsGenerator[0]));
            r1 = (byte)(r2 ^ Multiply(d, RsGenerator[1]));
            r2 = Multiply(d, RsGenerator[2]);
        }
        parity[0] = r0; parity[1] = r1; parity[2] = r2;
    }

    /// <summary>True when the twelve bytes (9 information plus 3 check) are a valid RS(12,9,4) codeword.</summary>
    public static bool Rs129Check(ReadOnlySpan<byte> codeword)
    {
        ArgumentOutOfRangeException.ThrowIfNotEqual(codeword.Length, 12);
        Span<byte> parity = stackalloc byte[3];
        // Validity is checked by re-encoding the first nine bytes and comparing the result;
        // nothing is corrected.
        Rs129Parity(codeword[..9], parity);
        return parity[0] == codeword[9] && parity[1] == codeword[10] && parity[2] == codeword[11];
    }

    // ------------------------------------------------------------- check sums

    /// <summary>The sum of the bytes modulo 31, a five bit check value.</summary>
    public static int Checksum5(ReadOnlySpan<byte> lc)
    {
        int sum = 0;
        // With byte inputs, an int sum cannot overflow for any realistic span. An empty span gives
        // 0.
        foreach (byte b in lc) sum += b;
        return sum % 31;
    }

    /// <summary>CRC CCITT (0x1021, init 0, bit complemented) over whole bytes.</summary>
    public static int CrcCcitt(ReadOnlySpan<byte> data)
    {
        int crc = 0;
        foreach (byte b in data)
        {
            // Each byte enters at the top of the 16 bit register, most significant bit first.
            crc ^= b << 8;
            for (int i = 0; i < 8; i++)
                crc = (crc & 0x8000) != 0 ? ((crc << 1) ^ 0x1021) & 0xFFFF : (crc << 1) & 0xFFFF;
        }
        // The final complement means an empty span returns 0xFFFF, not 0.
        return crc ^ 0xFFFF;
    }

    /// <summary>
    /// The bit count may be any length, read most significant bit first within each byte. data must
    /// hold at least (bits + 7) / 8 bytes, or indexing throws; for example, 72 bits reads 9 bytes.
    /// Generator 0x07, initial value 0.
    /// </summary>
    public static int Crc8(ReadOnlySpan<byte> data, int bits)
    {
        int crc = 0;
        for (int i = 0; i < bits; i++)
        {
            int bit = (data[i / 8] >> (7 - i % 8)) & 1;
            int top = (crc >> 7) & 1;
            crc = ((crc << 1) & 0xFF) | 0;
            if ((top ^ bit) != 0) crc ^= 0x07;
        }
        return crc;
    }
}
