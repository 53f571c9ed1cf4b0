namespace Selrovel.Dsp.Digital.Dmr;

/// <summary>Embedded-signalling extraction.</summary>
/// <remarks>ETSI TS 102 361-1.</remarks>
public static class EmbeddedSignalling
{
    /// <summary>Bits a burst's embedded-signalling field carries.</summary>
    public const int FragmentBits = 32;

    /// <summary>Link Control bits a row carries: 11 in rows 0 and 1, 10 from row 2 on.</summary>
    static int LcBitsInRow(int row) => row >= 2 ? 10 : 11;

    // The BPTC (128,77): eight rows of 16 bits. Rows 0–6 are Hamming (16,11) words whose 11 data
    // bits hold the 72 link control bits and, in the last data column of rows 2–6, the 5-bit
    // checksum; row 7 is the even parity of each column. The block goes on air column by column,
    // so each 32-bit fragment is four columns.
    const int Rows = 8, Columns = 16, DataRows = 7;

    /// <summary>
    /// Codes 72 link control bits (one bit per byte) into the 128 bits of the four embedded
    /// fragments, in the order they go on air.
    /// </summary>
    public static void Encode(ReadOnlySpan<byte> lc72, Span<byte> signalling128)
    {
        ArgumentOutOfRangeException.ThrowIfNotEqual(lc72.Length, 72);
        ArgumentOutOfRangeException.ThrowIfLessThan(signalling128.Length, Rows * Columns);

        int checksum = DmrCodes.Checksum5(Bytes(lc72, stackalloc byte[9]));
        Span<int> rows = stackalloc int[Rows];
        int at = 0;
        for (int row = 0; row < DataRows; row++)
        {
            int data = 0;
            for (int i = 0; i < LcBitsInRow(row); i++) data = data << 1 | lc72[at++] & 1;
            // Rows 2–6 carry one checksum bit each, most significant first, in their 11th data bit.
            if (row >= 2) data = data << 1 | checksum >> 6 - row & 1;
            rows[row] = DmrCodes.Hamming1611Encode(data);
            rows[DataRows] ^= rows[row];
        }

        for (int column = 0; column < Columns; column++)
            for (int row = 0; row < Rows; row++)
                signalling128[column * Rows + row] = (byte)(rows[row] >> Columns - 1 - column & 1);
    }

    /// <summary>
    /// Recovers the 72 link control bits from the four fragments, correcting one error per row.
    /// Returns false when a row cannot be corrected or the checksum fails.
    /// </summary>
    public static bool Decode(ReadOnlySpan<byte> fragments128, Span<byte> lc72)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(fragments128.Length, Rows * Columns);
        ArgumentOutOfRangeException.ThrowIfNotEqual(lc72.Length, 72);

        int at = 0, checksum = 0;
        for (int row = 0; row < DataRows; row++)
        {
            int word = 0;
            for (int column = 0; column < Columns; column++) word = word << 1 | fragments128[column * Rows + row] & 1;
            if (DmrCodes.Hamming1611Decode(word) is not { } data)
                return false;

            if (row >= 2)
            {
                checksum = checksum << 1 | data & 1;
                data >>= 1;
            }
            int width = LcBitsInRow(row);
            for (int i = 0; i < width; i++) lc72[at++] = (byte)(data >> width - 1 - i & 1);
        }

        return DmrCodes.Checksum5(Bytes(lc72, stackalloc byte[9])) == checksum;
    }

    /// <summary>Packs 72 bits, most significant first, into nine octets.</summary>
    static ReadOnlySpan<byte> Bytes(ReadOnlySpan<byte> bits, Span<byte> octets)
    {
        octets.Clear();
        for (int i = 0; i < 72; i++) octets[i / 8] = (byte)(octets[i / 8] << 1 | bits[i] & 1);
        return octets;
    }
}
