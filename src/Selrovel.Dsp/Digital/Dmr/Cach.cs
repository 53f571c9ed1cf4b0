using System;

namespace Selrovel.Dsp.Digital.Dmr;

/// <summary>The 24-bit Common Announcement Channel: a 7-bit Hamming word interleaved with
/// 17 payload bits.</summary>
/// <remarks>ETSI TS 102 361-1.</remarks>
public static class Cach
{
    /// <summary>Bits a CACH field carries, 7 for the Hamming word and 17 of payload.</summary>
    public const int Bits = 24;

    /// <summary>Which bit each transmitted position carries: 0 to 6 are the Hamming word,
    /// most significant bit first, 7 to 23 the payload.</summary>
    static readonly int[] Source =
    [
        0, 7, 8, 9, 1, 10, 11, 12, 2, 13, 14, 15, 3, 16, 4,
        17, 18, 19, 5, 20, 21, 22, 6, 23
    ];

    /// <summary>Decodes the Hamming word of a received CACH field into its busy flag, slot and
    /// LCSS, or null when the word cannot be corrected.</summary>
    /// <remarks><paramref name="transmitted"/>'s payload bits are left exactly as received.</remarks>
    public static (bool Busy, int Channel, int Lcss)? Decode(ReadOnlySpan<byte> transmitted)
    {
        // The Source table maps all 24 positions, so any other length throws.
        ArgumentOutOfRangeException.ThrowIfNotEqual(transmitted.Length, Bits);

        // Gathers the seven Hamming bits in word order: Array.IndexOf finds where bit i was sent,
        // for example bit 1 at position 4 and bit 6 at position 22.
        var received = 0;
        for (var i = 0; i < 7; i++)
            received = received << 1 | transmitted[Array.IndexOf(Source, i)];

        // An uncorrectable word yields null so the caller can drop the burst rather than act on a
        // wrong slot or LCSS.
        if (DmrCodes.Hamming74Decode(received) is not { } word) return null;

        // Bit 3 busy, bit 2 slot, bits 1 and 0 which of a superframe's four rows this burst is.
        return ((word & 0b1000) is not 0, (word & 0b0100) is not 0 ? 2 : 1, word & 0b11);
    }

    /// <summary>Encodes the busy flag, slot and LCSS into the Hamming word and interleaves it
    /// with the seventeen payload bits in their transmit order.</summary>
    /// <remarks><paramref name="transmitted"/> receives the whole CACH field, payload bits as
    /// well as Hamming bits.</remarks>
    public static void Encode(
        bool busy, int channel, int lcss, ReadOnlySpan<byte> payload, Span<byte> transmitted)
    {
        // Seventeen payload bits plus seven Hamming bits make up the 24 positions the table
        // covers.
        ArgumentOutOfRangeException.ThrowIfNotEqual(payload.Length, 17);
        ArgumentOutOfRangeException.ThrowIfNotEqual(transmitted.Length, Bits);

        // Any channel other than 2 is sent as slot 1, and LCSS is masked to two bits, so
        // out-of-range values never reach the busy or slot bits.
        var word = DmrCodes.Hamming74Encode((busy ? 8 : 0) | (channel is 2 ? 4 : 0) | lcss & 0b11);
        for (var i = 0; i < Bits; i++)
        {
            var source = Source[i];
            // Hamming bits go out most significant first, so table value 0 takes word bit 6;
            // values 7 to 23 index the payload from 0.
            transmitted[i] = (byte)(source < 7 ? word >> (6 - source) & 1 : payload[source - 7]);
        }
    }
}
