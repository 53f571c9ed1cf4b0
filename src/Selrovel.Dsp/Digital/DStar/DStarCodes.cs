namespace Selrovel.Dsp.Digital.DStar;

/// <summary>
/// Everything in D-STAR that is not the frame itself: the deinterleaver, the two convolutional codes, the
/// scrambler and the two CRCs. Kept free of the rest so it can be exercised on its own.
/// </summary>
public sealed class DStarCodes
{
    /// <summary>The headers' coded and transmitted lengths.</summary>
    public const int HeaderBits = 660;
    public const int HeaderBytes = 41;
    public const int HeaderInputBits = 330;     // 41 bytes and two tail bits

    private const int Rows = 24, Columns = 28, States = 4;
    private const int MaximumMetric = 1 << 20;

    // Path metrics and survivor decisions for the Viterbi decoder
    private readonly int[] _metric = new int[States];
    private readonly int[] _next = new int[States];
    private readonly byte[] _decisions = new byte[HeaderInputBits * States];

    /// <summary>
    /// Applies the 7-bit scrambler, seeded with all ones, in place.
    /// </summary>
    public static void Scramble(Span<byte> bits)
    {
        // Seeding with all ones keeps the register from staying stuck at zero.
        var scrambler = 0b1111111;
        for (var i = 0; i < bits.Length; i++)
        {
            // The feedback is register bits 6 and 3 XORed. It goes both into the data bit and back
            // into the low end of the register, so the keystream depends only on the seed.
            // Scrambling twice therefore restores the input.
            var feedback = ((scrambler >> 6) ^ (scrambler >> 3)) & 1;
            bits[i] ^= (byte)feedback;
            scrambler = ((scrambler << 1) | feedback) & 0x7F;
        }
    }

    /// <summary>
    /// Cells are numbered column by column, 24 to a column. Rows 0-11 hold 28 bits and rows 12-23 hold 27,
    /// 660 in all.
    /// </summary>
    private static int CellIndex(int row, int column) => Rows * column + row;

    public static void Interleave(ReadOnlySpan<byte> coded, Span<byte> sent)
    {
        ArgumentOutOfRangeException.ThrowIfNotEqual(coded.Length, HeaderBits, "coded.Length");
        ArgumentOutOfRangeException.ThrowIfNotEqual(sent.Length, HeaderBits, "sent.Length");
        var k = 0;
        for (var i = 0; i < Rows; i++)
        {
            // Rows 12-23 lack column 27, so 12 x 28 + 12 x 27 = 660 cells are used.
            var width = i < 12 ? Columns : Columns - 1;
            // Reading runs along rows over column-major cells, so row 0 takes cells 0, 24, 48 and
            // so on.
            for (var j = 0; j < width; j++) sent[k++] = coded[CellIndex(i, j)];
        }
    }

    public static void Deinterleave(ReadOnlySpan<byte> received, Span<byte> coded)
    {
        ArgumentOutOfRangeException.ThrowIfNotEqual(received.Length, HeaderBits, "received.Length");
        ArgumentOutOfRangeException.ThrowIfNotEqual(coded.Length, HeaderBits, "coded.Length");
        var k = 0;
        for (var i = 0; i < Rows; i++)
        {
            var width = i < 12 ? Columns : Columns - 1;
            // This is the exact inverse of Interleave, walking the same row order.
            for (var j = 0; j < width; j++) coded[CellIndex(i, j)] = received[k++];
        }
    }

    /// <summary>The two coded bits for an input bit from a state: bit ^ s0 ^ s1, then bit ^ s1.</summary>
    private static int Outputs(int state, int bit)
    {
        var a = state & 1;
        var b = (state >> 1) & 1;
        var first = bit ^ a ^ b;
        var second = bit ^ b;
        return (first << 1) | second;
    }

    public static void ConvolutionalEncode(ReadOnlySpan<byte> input, Span<byte> output)
    {
        ArgumentOutOfRangeException.ThrowIfNotEqual(output.Length, 2 * input.Length, "output.Length");
        var state = 0;
        for (var i = 0; i < input.Length; i++)
        {
            var bit = input[i] & 1;
            var o = Outputs(state, bit);
            output[2 * i] = (byte)(o >> 1);
            output[2 * i + 1] = (byte)(o & 1);
            // The state holds the last two input bits, newest in bit 0, so it always stays in 0-3.
            state = ((state << 1) | bit) & 0b11;
        }
    }

    /// <summary>
    /// Hard-decision Viterbi decoding over the 4-state trellis, traced back from state zero.
    /// </summary>
    public int ViterbiDecode(ReadOnlySpan<byte> coded, Span<byte> output)
    {
        var steps = output.Length;
        ArgumentOutOfRangeException.ThrowIfNotEqual(coded.Length, 2 * steps, "coded.Length");
        // This check keeps the decisions table, sized for 330 steps times 4 states, from
        // overflowing.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(steps, HeaderInputBits, nameof(steps));

        Array.Fill(_metric, MaximumMetric);
        // The encoder starts in state zero. Every other state starts at the unreachable metric,
        // which keeps them out of the first steps.
        _metric[0] = 0;

        for (var i = 0; i < steps; i++)
        {
            int datum1 = coded[2 * i], datum2 = coded[2 * i + 1];
            Array.Fill(_next, MaximumMetric);

            for (var state = 0; state < States; state++)
            {
                if (_metric[state] >= MaximumMetric) continue;

                for (var bit = 0; bit < 2; bit++)
                {
                    var o = Outputs(state, bit);
                    var metric = _metric[state] + ((datum1 ^ (o >> 1)) & 1) + ((datum2 ^ o) & 1);
                    var next = ((state << 1) | bit) & 0b11;
                    // Strict less-than means that on a tie the lower previous state wins.
                    if (metric < _next[next])
                    {
                        _next[next] = metric;
                        _decisions[i * States + next] = (byte)state;
                    }
                }
            }
            _next.CopyTo(_metric, 0);
        }

        // Forced to end in state zero
        var at = 0;
        // The traceback starts in state zero on the assumption that tail bits flushed the encoder
        // there. The input bit at each step is the low bit of the state it led to.
        for (var i = steps - 1; i >= 0; i--)
        {
            var previous = _decisions[i * States + at];
            output[i] = (byte)(at & 1);
            at = previous;
        }

        // This is the Hamming distance along the surviving path, i.e. the number of coded bits
        // that disagreed.
        return _metric[0];
    }

    /// <summary>
    /// X.25's CRC-CCITT: reflected, 0x1021, initial 0xFFFF, final complement. The variant below uses the same
    /// polynomial and initial value, unreflected and without the final complement.
    /// </summary>
    public static int CrcX25(ReadOnlySpan<byte> bytes)
    {
        var crc = 0xFFFF;
        foreach (var b in bytes)
        {
            crc ^= b;

            for (var i = 0; i < 8; i++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0x8408 : crc >> 1;
        }

        return ~crc & 0xFFFF;
    }

    /// <summary>0xFFFF initial, 0x1021, no reflection, no finalisation.</summary>
    public static int CrcCcittFalse(ReadOnlySpan<byte> bytes)
    {
        var crc = 0xFFFF;

        foreach (var b in bytes)
        {
            crc ^= b << 8;

            for (var i = 0; i < 8; i++)
                crc = (crc & 0x8000) != 0 ? ((crc << 1) ^ 0x1021) & 0xFFFF : (crc << 1) & 0xFFFF;
        }

        return crc;
    }
}
