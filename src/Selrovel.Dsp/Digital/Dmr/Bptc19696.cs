using System;

namespace Selrovel.Dsp.Digital.Dmr;

/// <summary>
/// BPTC(196,96): the block product turbo code DMR payload bursts use.
///
/// <para>The 196 bits are one leading bit followed by 13 rows of 15 columns. Each of the
/// first nine rows is a Hamming(15,11) row code, and each column is a Hamming(13,9) code
/// whose last 4 rows are parity. The 96 information bits are the first 11 columns of the
/// nine data rows, less the first three of row 0, which are sent as 0.</para>
///
/// <para>Decoding iterates, up to twice: row codes first, then column codes, each
/// correcting one error per code; a code that can not be corrected makes the decode report
/// failure. 181 is the interleave step: transmitted bit <c>k * 181 mod 196</c> carries
/// matrix slot <c>k</c>.</para>
/// </summary>
public sealed class Bptc19696
{
    /// <summary>
    /// Every matrix slot is 1 + row * 15 + column; slot 0 is the leading bit outside the rows.
    /// </summary>
    const int Rows = 9, Columns = 15, ParityRows = 4;

    /// <summary>
    /// Since 181 and 196 share no factor, k * 181 mod 196 visits every slot exactly once, so the
    /// table is a permutation. For example, k = 1 gives position 181, so MatrixOf[181] = 1.
    /// </summary>
    static readonly int[] MatrixOf = MakeMatrixOf();
    /// <summary>
    /// This is scratch space reused by every Decode call, so one instance must not decode on two
    /// threads at once.
    /// </summary>
    readonly byte[] _matrix = new byte[196];

    static int[] MakeMatrixOf()
    {
        var table = new int[196];
        for (int k = 0; k < 196; k++)
        {
            int position = k * 181 % 196;
            table[position] = k;
        }
        return table;
    }

    /// <summary>
    /// De-interleave 196 hard bits into 96 information bits (the first 11 columns of the
    /// nine data rows, less row 0's first three). Returns whether every row and column
    /// decoded; the overload with <c>corrected</c> also counts the single bit fixes.
    /// </summary>
    public bool Decode(ReadOnlySpan<byte> transmitted, Span<byte> info)
        => Decode(transmitted, info, out _);

    public bool Decode(ReadOnlySpan<byte> transmitted, Span<byte> info, out int corrected)
    {
        corrected = 0;
        ArgumentOutOfRangeException.ThrowIfNotEqual(transmitted.Length, 196);
        ArgumentOutOfRangeException.ThrowIfNotEqual(info.Length, 96);

        // Only the low bit of each input byte is used, so soft or flagged values are reduced to
        // hard bits. For example, transmitted[181] lands in slot 1.
        for (int k = 0; k < 196; k++) _matrix[MatrixOf[k]] = (byte)(transmitted[k] & 1);

        bool ok = false;
        // A second pass runs only when the first left some row or column undecodable, letting
        // fixes from one direction unlock the other.
        for (int pass = 0; pass < 2 && !ok; pass++)
        {
            ok = true;
            for (int r = 0; r < Rows; r++)
            {
                int word = 0;
                for (int c = 0; c < Columns; c++) word = (word << 1) | _matrix[1 + r * Columns + c];
                if (DmrCodes.Hamming1511Decode(word) is int fixedWord)
                {
                    // Only the 11 data columns are written back; the row parity columns keep their
                    // received bits, and the column codes still read them later.
                    for (int c = 0; c < 11; c++)
                    {
                        byte b = (byte)((fixedWord >> (10 - c)) & 1);
                        // corrected counts only changed data bits, so a fix that falls in a parity
                        // bit adds nothing.
                        corrected += (b ^ _matrix[1 + r * Columns + c]);
                        _matrix[1 + r * Columns + c] = b;
                    }
                }
                else ok = false;
            }
            for (int c = 0; c < Columns; c++)
            {
                int word = 0;
                for (int r = 0; r < Rows; r++) word = (word << 1) | _matrix[1 + r * Columns + c];
                // The column word is nine data rows then four parity rows, matching
                // Hamming139Encode's layout of 9 data bits above 4 parity bits.
                for (int r = 0; r < ParityRows; r++) word = (word << 1) | _matrix[1 + (Rows + r) * Columns + c];
                if (DmrCodes.Hamming139Decode(word) is int fixedWord)
                {
                    for (int r = 0; r < Rows; r++)
                    {
                        byte b = (byte)((fixedWord >> (8 - r)) & 1);
                        corrected += (b ^ _matrix[1 + r * Columns + c]);
                        _matrix[1 + r * Columns + c] = b;
                    }
                }
                else ok = false;
            }
        }

        // The information bits are written out even when ok is false, so callers must check the
        // result before trusting them.
        int i = 0;
        for (int r = 0; r < Rows; r++)
            for (int c = r == 0 ? 3 : 0; c < 11; c++)
                info[i++] = _matrix[1 + r * Columns + c];
        return ok;
    }

    /// <summary>
    /// The encoder: 96 information bits into the 196 bit matrix, row Hamming(15,11)
    /// then column Hamming(13,9), then the interleave that makes up the payload burst.
    /// </summary>
    public static void Encode(ReadOnlySpan<byte> info, Span<byte> transmitted)
    {
        ArgumentOutOfRangeException.ThrowIfNotEqual(info.Length, 96);
        ArgumentOutOfRangeException.ThrowIfNotEqual(transmitted.Length, 196);
        Span<byte> matrix = stackalloc byte[196];

        int i = 0;
        for (int r = 0; r < Rows; r++)
        {
            int word = 0;
            for (int c = 0; c < 11; c++)
            {
                // The three reserved bits of row 0 are forced to 0 and consume no input, which
                // keeps exactly 96 bits used.
                int bit = (r == 0 && c < 3) ? 0 : info[i++];
                word = (word << 1) | bit;
            }
            int code = DmrCodes.Hamming1511Encode(word);
            for (int c = 0; c < Columns; c++) matrix[1 + r * Columns + c] = (byte)((code >> (14 - c)) & 1);
        }
        // The column codes run after all rows, so the parity rows also cover the row parity
        // columns 11 to 14.
        for (int c = 0; c < Columns; c++)
        {
            int word = 0;
            for (int r = 0; r < Rows; r++) word = (word << 1) | matrix[1 + r * Columns + c];
            int code = DmrCodes.Hamming139Encode(word);
            for (int r = 0; r < ParityRows; r++) matrix[1 + (Rows + r) * Columns + c] = (byte)((code >> (3 - r)) & 1);
        }
        matrix[0] = 0;
        for (int k = 0; k < 196; k++) transmitted[k] = matrix[MatrixOf[k]];
    }
}
