using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace Selrovel.Dsp.Digital.M17;

/// <summary>
/// The little codes M17 is made of, each used by a frame whose decoder is its
/// own, grouped here in one place.
/// </summary>
/// <remarks>
/// <para>
/// M17's payload is <see cref="PayloadBits"/> bits. <b>Interleaving</b> is a
/// fixed permutation over those 368: <c>Psi(x) = 45x + 92x² mod 368</c>, and
/// <see cref="Deinterleave"/> undoes it.
/// </para>
/// <para>
/// Callsigns are base 40 numbers, the first character the least significant
/// digit.
/// </para>
/// </remarks>
public static class M17Codes
{
    /// <summary>Bits in a transmission's payload, whatever its bandwidth.</summary>
    public const int PayloadBits = 368;

    /// <summary>
    /// Bits in the Link Setup Frame, in a LICH and in a LICH once coded.
    /// </summary>
    public const int LsfBits = 240, LichBits = 48, LichCodedBits = 2 * LichBits;
    /// <summary>
    /// A stream frame's 144 bits are 128 of payload and a 16 bit CRC, 272 once coded and punctured.
    /// </summary>
    public const int StreamBits = 128 + 16, StreamCodedBits = 272, StreamPayloadBits = 128;
    public const int CrcPolynomial = 0x5935;

    /// <summary>The destination that is every call's number, six bytes of <c>0xFF</c>.</summary>
    public const long Broadcast = 0xFFFF_FFFF_FFFF;

    /// <summary>
    /// The highest number a callsign can be, nine base 40 characters, 40⁹ − 1.
    /// </summary>
    public const long LargestCallsign = 262_143_999_999_999;

    /// <summary>
    /// Index is the digit value, space being 0, so trailing zero digits print as spaces and are
    /// trimmed.
    /// </summary>
    private const string Alphabet = " ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789-/.";

    /// <summary>
    /// The first puncturing pattern, 61 long: one kept, then fifteen times
    /// kept, left out, kept, kept.
    /// </summary>
    private static byte[] MakeP1()
    {
        // 61 entries: one kept, then fifteen groups of four.
        byte[] output = new byte[6 * 10 + 1];

        output[0] = 1;
        for (int i = 0; i < 15; i++)
        {
            output[1 + (4 * i)] = 1;
            output[2 + (4 * i)] = 0;
            output[3 + (4 * i)] = 1;
            output[4 + (4 * i)] = 1;
        }
        return output;
    }

    public static readonly byte[] P1 = MakeP1();

    /// <summary>The second puncturing pattern, eleven kept of every twelve.</summary>
    public static readonly byte[] P2 = [1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 1, 0];

    /// <summary>
    /// Computes the CRC spanning <paramref name="bits"/>, not reflecting the
    /// message but starting from a register of all ones, a bit at a time on
    /// the bit stream the way the message arrived in, XORed with the
    /// polynomial when the bit leaving the top of the register differs from
    /// the message bit.
    /// </summary>
    public static int Crc16(ReadOnlySpan<byte> bits)
    {
        int register = 0xFFFF;

        foreach (byte bit in bits)
        {
            // The top bit, bit 15, XOR the incoming bit decides whether the polynomial goes in.
            int overflow = (((register >> 15) ^ bit) & 1);

            register = ((register << 1) & 0xFFFF) ^ (overflow != 0 ? CrcPolynomial : 0);
        }

        return register;
    }

    /// <summary>
    /// The randomising sequence, one bit for each of <see cref="PayloadBits"/>,
    /// most significant bit of each byte first.
    /// </summary>
    private static readonly byte[] Randomizer = [0xD6, 0xB5, 0xE2, 0x30, 0x82, 0xFF, 0x84, 0x62, 0xBA, 0x4E, 0x96, 0x90, 0xD8, 0x98, 0xDD, 0x5D, 0x0C, 0xC8, 0x52, 0x43, 0x91, 0x1D, 0xF8, 0x6E, 0x68, 0x2F, 0x35, 0xDA, 0x14, 0xEA, 0xCD, 0x76, 0x19, 0x8D, 0xD5, 0x80, 0xD1, 0x33, 0x87, 0x13, 0x57, 0x18, 0x2D, 0x29, 0x78, 0xC3];

    public static void Randomize(Span<byte> bits)
    {
        for (int i = 0; i < bits.Length; i++)
        {
            // Example: bit 9 is bit 6 of byte 1, so (0xB5 >> 6) & 1 = 0; bits past 368 wrap back
            // to the first byte.
            bits[i] ^= (byte)((byte)(Randomizer[(i >> 3) % Randomizer.Length] >> (7 - (i & 7))) & 1);
        }
    }

    /// <summary>Where bit <paramref name="x"/> ends up, Ψ(x) = 45x + 92x² mod 368.</summary>
    public static int Permute(int x) => (45 * x + 92 * x * x) % PayloadBits;

    public static void Interleave(ReadOnlySpan<byte> input, Span<byte> output)
    {
        ArgumentOutOfRangeException.ThrowIfNotEqual(input.Length, PayloadBits);
        ArgumentOutOfRangeException.ThrowIfNotEqual(output.Length, PayloadBits);

        for (int i = 0; i < PayloadBits; i++)
        {
            // Interleave writes to Psi(i) and Deinterleave reads from it, so each undoes the
            // other.
            output[Permute(i)] = input[i];
        }
    }

    /// <summary>
    /// The inverse of <see cref="Interleave"/>, each bit read back from where
    /// the permutation put it.
    /// </summary>
    public static void Deinterleave(ReadOnlySpan<byte> input, Span<byte> output)
    {
        ArgumentOutOfRangeException.ThrowIfNotEqual(input.Length, PayloadBits);
        ArgumentOutOfRangeException.ThrowIfNotEqual(output.Length, PayloadBits);

        for (int i = 0; i < PayloadBits; i++)
        {
            output[i] = input[Permute(i)];
        }
    }

    /// <summary>
    /// Removes the coded bits a pattern leaves out, the holes
    /// <see cref="Depuncture"/> puts back: index <c>i</c> kept when
    /// <c>pattern[i mod len] != 0</c>, and the number kept comes back.
    /// </summary>
    public static int Puncture(ReadOnlySpan<byte> coded, Span<byte> punctured, ReadOnlySpan<byte> pattern)
    {
        int kept = 0;

        for (int i = 0; i < coded.Length; i++)
        {
            if (pattern[i % pattern.Length] != 0)
            {
                punctured[kept++] = coded[i];
            }
        }
        return kept;
    }

    /// <summary>
    /// Turns the <c>punctured</c> bits back into the <c>coded.Length</c>
    /// coded ones, <c>0xFF</c> marking a hole for each index left out.
    /// </summary>
    public static void Depuncture(ReadOnlySpan<byte> punctured, Span<byte> coded, ReadOnlySpan<byte> pattern)
    {
        int taken = 0;

        for (int i = 0; i < coded.Length; i++)
        {
            coded[i] = pattern[i % pattern.Length] != 0 ? punctured[taken++] : (byte)0xFF;
        }
    }

    /// <summary>
    /// The text a callsign number spells, the digits base 40 with the first
    /// character the least significant, trailing spaces trimmed; <c>ALL</c>
    /// for <see cref="Broadcast"/> and <c>#</c> and the number in hex above
    /// <see cref="LargestCallsign"/>.
    /// </summary>
    public static string Callsign(long address)
    {
        if (address == Broadcast)
        {
            return "ALL";
        }
        if (address > LargestCallsign)
        {
            // Example: Broadcast is checked first because 0xFFFFFFFFFFFF is above LargestCallsign.
            return '#' + address.ToString("X12", CultureInfo.InvariantCulture);
        }

        StringBuilder text = new(9);

        // Zero gives the empty string; a negative address also gives the empty string since the
        // loop never runs.
        for (long rest = address; rest > 0; rest /= 40)
        {
            text.Append(Alphabet[(int)(rest % 40)]);
        }
        return text.ToString().TrimEnd();
    }

    /// <summary>
    /// <see cref="Callsign"/>'s inverse; a character outside the character set
    /// counts as a space.
    /// </summary>
    public static long Address(string callsign)
    {
        ArgumentNullException.ThrowIfNull(callsign);

        long value = 0;

        // Walked from the last character so the first ends up least significant; nine characters
        // reach at most 40⁹ − 1 and longer strings overflow long.
        for (int i = callsign.Length - 1; i >= 0; i--)
        {
            int symbol = Alphabet.IndexOf(char.ToUpperInvariant(callsign[i]), StringComparison.Ordinal);
            // IndexOf returns -1 for an unknown character, which Math.Max turns into digit 0, a
            // space.
            value = (value * 40) + Math.Max(0, symbol);
        }
        return value;
    }
}
