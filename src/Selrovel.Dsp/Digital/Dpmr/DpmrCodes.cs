using System.Numerics;
using System.Runtime.CompilerServices;

namespace Selrovel.Dsp.Digital.Dpmr;

/// <summary>
/// The dPMR channel code: Hamming codewords of eight information and four parity bits, the
/// scrambler, the block interleaver and the CRCs.
/// </summary>
public static class DpmrCodes
{
    /// <summary>
    /// Hamming(8,12)'s parity masks, most significant information bit first.
    /// 12 bits per on-air row, eight data + four parity.
    /// </summary>
    private static readonly int[] Hamming128Parity = [0b1110, 0b0111, 0b1010, 0b0101, 0b1011, 0b1100, 0b0110, 0b0011];

    /// <summary>CRC-7, x^7+x^3+1.</summary>
    public const int Crc7Polynomial = 0x89;

    /// <summary>CRC-8, x^8+x^2+x+1.</summary>
    public const int Crc8Polynomial = 0x107;

    /// <summary>Encodes an eight-bit source word into a 12-bit Hamming codeword.</summary>
    public static int Hamming128Encode(int info8)
    {
        int parity = 0;
        for (int bit = 0; bit < 8; bit++)
        {
            // Each set information bit, most significant first, XORs its mask into the parity; for
            // example info 0b1000_0001 gives 0b1110 ^ 0b0011 = 0b1101.
            if (((info8 >> (7 - bit)) & 1) != 0) parity ^= Hamming128Parity[bit];
        }
        return ((info8 & 0xFF) << 4) | parity;   // eight raw bits, then the four parity bits
    }

    /// <summary>
    /// Recovers the eight information bits from a codeword with at most one error, or null if the
    /// syndrome shows two or more — the code's minimum distance is 3 and it corrects no more.
    /// </summary>
    /// <remarks>
    /// The payload CRC afterwards is the backstop against miscorrection.
    /// </remarks>
    public static int? Hamming128Decode(int word12)
    {
        int info = (word12 >> 4) & 0xFF;
        // Re-encoding the received information bits and XORing with the received codeword leaves
        // only the parity difference, the syndrome.
        int syndrome = (Hamming128Encode(info) ^ word12) & 0xF;
        if (syndrome == 0) return info;

        // A syndrome equal to a data bit's parity mask is that data bit in error.
        for (int bit = 0; bit < 8; bit++)
            if (Hamming128Parity[bit] == syndrome) return info ^ (1 << (7 - bit));

        // A syndrome that is neither a data-bit mask nor a single bit means two or more errors;
        // the information bits are returned unchanged only for a lone parity-bit error.
        return BitOperations.PopCount((uint)syndrome) == 1 ? info : null;    // a single set bit is a parity bit in error
    }

    /// <summary>
    /// Polynomial division over GF(2), most significant coefficient first, the way an LFSR
    /// works: shift each bit in, and where the top bit differed from it, add the polynomial.
    /// </summary>
    public static int Crc(ReadOnlySpan<byte> bits, int polynomial, int degree)
    {
        int remainder = 0;
        // The polynomial constants include their top x^degree term, which the mask drops; for
        // CRC-7, 0x89 & 0x7F = 0x09.
        int top = 1 << (degree - 1);
        int mask = (1 << degree) - 1;
        foreach (byte bit in bits)
        {
            int coefficient = ((remainder & top) != 0 ? 1 : 0) ^ (bit & 1);
            remainder = (remainder << 1) & mask;
            if (coefficient != 0) remainder ^= polynomial & mask;
        }
        return remainder;
    }

    /// <summary>
    /// Nine-stage LFSR seeded with all ones, XORed over the bits; applying it twice restores
    /// the input.
    /// </summary>
    public static void Scramble(Span<byte> bits)
    {
        int register = 0b1_1111_1111;
        for (int i = 0; i < bits.Length; i++)
        {
            // Feedback taps are stages 9 and 4; the seed is fixed, so every block starts from the
            // same sequence.
            int s = ((register >> 8) ^ (register >> 3)) & 1;
            bits[i] ^= (byte)s;
            register = ((register << 1) | s) & 0x1FF;
        }
    }

    /// <summary>
    /// Spreads a block of 12-bit codewords across <paramref name="columns"/> columns, so a burst
    /// lands on one bit in each of several codewords rather than wiping out all of one. Inverted
    /// by <see cref="Deinterleave"/>.
    /// </summary>
    public static void Interleave(ReadOnlySpan<byte> input, Span<byte> output, int columns)
    {
        ArgumentOutOfRangeException.ThrowIfNotEqual(input.Length, 12 * columns);
        ArgumentOutOfRangeException.ThrowIfNotEqual(output.Length, 12 * columns);

        for (int i = 0; i < input.Length; i++)
            output[i] = input[(i % columns * 12) + (i / columns)];
    }

    public static void Deinterleave(ReadOnlySpan<byte> input, Span<byte> output, int columns)
    {
        ArgumentOutOfRangeException.ThrowIfNotEqual(input.Length, 12 * columns);
        ArgumentOutOfRangeException.ThrowIfNotEqual(output.Length, 12 * columns);

        for (int i = 0; i < input.Length; i++)
            output[(i % columns * 12) + (i / columns)] = input[i];
    }

    /// <summary>
    /// The inverse of <see cref="DecodeBlock"/>: appends the CRC (CRC-7 with six columns, CRC-8
    /// with ten) to the payload, codes each eight bits as a Hamming(8,12) codeword, interleaves
    /// the codewords and scrambles the block.
    /// </summary>
    public static void EncodeBlock(ReadOnlySpan<byte> data, Span<byte> coded, int columns)
    {
        int crcDegree = columns == 6 ? 7 : 8;
        int payloadBits = (columns * 8) - crcDegree;
        ArgumentOutOfRangeException.ThrowIfNotEqual(data.Length, payloadBits);
        ArgumentOutOfRangeException.ThrowIfNotEqual(coded.Length, 12 * columns);

        var infoBits = new byte[columns * 8];
        for (int bit = 0; bit < payloadBits; bit++) infoBits[bit] = (byte)(data[bit] & 1);
        int crc = Crc(data, columns == 6 ? Crc7Polynomial : Crc8Polynomial, crcDegree);
        for (int bit = 0; bit < crcDegree; bit++) infoBits[payloadBits + bit] = (byte)((crc >> (crcDegree - 1 - bit)) & 1);

        var words = new byte[coded.Length];
        for (int i = 0; i < columns; i++)
        {
            int info = 0;
            for (int bit = 0; bit < 8; bit++) info = (info << 1) | infoBits[(i * 8) + bit];
            int word = Hamming128Encode(info);
            for (int bit = 0; bit < 12; bit++) words[(i * 12) + bit] = (byte)((word >> (11 - bit)) & 1);
        }

        Interleave(words, coded, columns);
        Scramble(coded);
    }

    /// <summary>
    /// Undoes the scrambler, reverses the interleaver, corrects up to one error in each of the
    /// 12-bit codewords with Hamming(8,12), and checks the CRC. Returns false if a codeword cannot
    /// be corrected or the CRC does not match.
    /// </summary>
    /// <remarks>
    /// The codeword is transmitted most significant bit first: the eight information bits, then the
    /// four parity bits at the end.
    /// </remarks>
    public static bool DecodeBlock(ReadOnlySpan<byte> coded, Span<byte> data, int columns)
    {
        // CRC-7 with six columns leaves 48 - 7 = 41 payload bits; ten columns with CRC-8 leave 80
        // - 8 = 72.
        int payloadBits = (columns * 8) - (columns == 6 ? 7 : 8);
        ArgumentOutOfRangeException.ThrowIfNotEqual(data.Length, payloadBits);
        ArgumentOutOfRangeException.ThrowIfNotEqual(coded.Length, 12 * columns);

        var scrambled = new byte[coded.Length];
        coded.CopyTo(scrambled);
        // The scrambler is its own inverse, so scrambling a copy descrambles it; the caller's span
        // is left untouched.
        Scramble(scrambled);

        var interleaved = new byte[coded.Length];
        Deinterleave(scrambled, interleaved, columns);

        var infoBits = new byte[columns * 8];
        for (int i = 0; i < columns; i++)
        {
            int word = 0;
            for (int bit = 0; bit < 12; bit++) word = (word << 1) | interleaved[(i * 12) + bit];
            if (Hamming128Decode(word) is not { } info) return false;
            // A single uncorrectable codeword fails the whole block; no partial data is written.
            for (int bit = 0; bit < 8; bit++) infoBits[(i * 8) + bit] = (byte)((info >> (7 - bit)) & 1);
        }

        int crcDegree = columns == 6 ? 7 : 8;
        int received = 0;
        for (int bit = payloadBits; bit < payloadBits + crcDegree; bit++)
            received = (received << 1) | infoBits[bit];

        // The data span receives the payload even when the CRC then fails, so callers must check
        // the result before using it.
        infoBits.AsSpan(0, payloadBits).CopyTo(data);
        return received == Crc(data, columns == 6 ? Crc7Polynomial : Crc8Polynomial, crcDegree);
    }
}
