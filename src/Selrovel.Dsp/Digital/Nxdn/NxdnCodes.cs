using System.Runtime.CompilerServices;

namespace Selrovel.Dsp.Digital.Nxdn;

/// <summary>
/// The little codes an NXDN decoder needs, each just a table and a loop:
/// </summary>
/// <remarks>
/// <para>
/// the rate 1/2, constraint length 5 <b>convolutional code</b>, its
/// <see cref="ConvolutionalEncode"/> and a <see cref="ViterbiDecode"/> over
/// it, with punctured halves read back by <see cref="Depuncture"/>. Codes are
/// kept one bit per byte because the Viterbi decoder wants them that way.
/// </para>
/// <para>
/// The <b>CRCs</b>, degrees 6 and 12 for the SACCH and the FACCH and one of
/// degree 15, each with its polynomial, computed bit by bit from a register of
/// all ones.
/// </para>
/// <para>
/// A <b>block interleaver</b> and its inverse, and a <b>scrambler</b>
/// (<see cref="ScrambleSigns"/>) that flips the signs of symbols, its feedback
/// being by bits.
/// </para>
/// </remarks>
public sealed class NxdnCodes
{
    /// <summary>
    /// Sixteen states, the four previous input bits of a constraint length 5 code; next state is
    /// ((state &lt;&lt; 1) | bit) &amp; 15.
    /// </summary>
    private const int States = 16;

    /// <summary>A path metric no reached state can have.</summary>
    private const int Unreached = 1 << 20;

    /// <summary>The SACCH's 6 bit CRC polynomial, top term included.</summary>
    public const int Crc6Polynomial = 0x67;

    /// <summary>
    /// The FACCH's 12 bit CRC polynomial, top term included; Crc masks it to the low 12 bits.
    /// </summary>
    public const int Crc12Polynomial = 0x180F;
    /// <summary>
    /// The degree 15 CRC polynomial, top term included, masked to 15 bits by Crc.
    /// </summary>
    public const int Crc15Polynomial = 0xCCC5;

    /// <summary>
    /// The output of every state on each of the two possible next bits, as
    /// <c>(g2 &lt;&lt; 1) | g1</c>, so one table serves encoding and decoding
    /// and every branch of the decoder's walk is a lookup. Each output is the
    /// bit going in and some of the state's four bits, all through a mod 2
    /// sum: g2 is 23 and g1 is 35, read from the bit going in.
    /// </summary>
    private static int[] MakeOutputs()
    {
        // Indexed state * 2 + bit, so 32 entries of two bits each.
        int[] outputs = new int[2 * States];
        for (int state = 0; state < States; state++)
        {
            for (int bit = 0; bit < 2; bit++)
            {
                int taps0 = state & 1;
                int taps1 = (state >> 1) & 1;
                int taps2 = (state >> 2) & 1;
                int taps3 = (state >> 3) & 1;

                // Bit 2 and bit 3 of the state are the two most recent inputs before this one,
                // since new bits enter at the bottom.
                int g2 = bit ^ taps2 ^ taps3;
                int g1 = bit ^ taps0 ^ taps1 ^ taps3;

                outputs[state * 2 + bit] = (g2 << 1) | g1;
            }
        }
        return outputs;
    }

    private static readonly int[] OutputOf = MakeOutputs();

    /// <summary>
    /// The SACCH's puncturing of the rate 1/2 code, two of every twelve coded
    /// bits left out, the second of each pair on every third step. The
    /// receiver puts holes back in their place by <see cref="Depuncture"/>.
    /// </summary>
    public static readonly byte[] SacchKeepG1 = [1, 1, 1, 1, 1, 1], SacchKeepG2 = [1, 1, 0, 1, 1, 0];

    /// <summary>
    /// The FACCH's puncturing of the rate 1/2 code, one of every four coded
    /// bits left out, the first of each pair on every other step.
    /// </summary>
    public static readonly byte[] FacchKeepG1 = [1, 1], FacchKeepG2 = [0, 1];

    /// <summary>
    /// Encodes <paramref name="input"/>, pairing the generator 23 bit (
    /// <c>out[2i]</c>) with the 35 one (<c>out[2i + 1]</c>), which puts the
    /// encoder's state at zero when the message is done only if it was
    /// flushed out first, four zero bits does it.
    /// </summary>
    public static void ConvolutionalEncode(ReadOnlySpan<byte> input, Span<byte> output)
    {
        // Rate 1/2, so exactly two coded bits per input bit; any other length throws rather than
        // writing part of the output.
        ArgumentOutOfRangeException.ThrowIfNotEqual(output.Length, 2 * input.Length);

        int state = 0;
        for (int i = 0; i < input.Length; i++)
        {
            int bit = input[i] & 1;
            int code = OutputOf[state * 2 + bit];

            output[2 * i] = (byte)(code >> 1);
            output[(2 * i) + 1] = (byte)(code & 1);

            // Only the low four bits survive, the oldest input falling off the top.
            state = ((state << 1) | bit) & (States - 1);
        }
    }

    private readonly int[] _metric = new int[States], _next = new int[States];

    /// <summary>
    /// The branch continued from, stored a byte per step per state, 4 KB for
    /// the longest message, clear of the stack at that size.
    /// </summary>
    private readonly byte[] _decisions = new byte[4096];

    /// <summary>
    /// Decodes <paramref name="coded"/>, which is <c>2 * output.Length</c> bits
    /// with <c>0xFF</c> marking the punctured ones, the encoder's state assumed
    /// to start at zero and assumed to have been put back there at the end too,
    /// which it is when the message was flushed out first. Returns the path
    /// metric, the number of known coded bits that disagree with the decoded
    /// message.
    /// </summary>
    public int ViterbiDecode(ReadOnlySpan<byte> coded, Span<byte> output)
    {
        int steps = output.Length;
        ArgumentOutOfRangeException.ThrowIfNotEqual(coded.Length, 2 * steps);
        // Each step stores sixteen decisions, so at most 4096 / 16 = 256 steps fit.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(steps, _decisions.Length / States);

        // Only state zero is reachable at the start; every other state is held at a metric no real
        // path reaches, and is skipped until a branch reaches it.
        Array.Fill(_metric, Unreached);
        _metric[0] = 0;

        for (int i = 0; i < steps; i++)
        {
            int c1 = coded[2 * i], c2 = coded[(2 * i) + 1];

            Array.Fill(_next, Unreached);

            for (int state = 0; state < States; state++)
            {
                // Skipping unreached states keeps their sentinel metric from being extended into a
                // real one.
                if (_metric[state] >= Unreached)
                {
                    continue;
                }

                for (int bit = 0; bit < 2; bit++)
                {
                    int code = OutputOf[state * 2 + bit];

                    // A hole (0xFF) adds nothing for either branch, so a punctured bit never
                    // favours one path over another.
                    int metric = _metric[state] + (c1 == 0xFF ? 0 : ((c1 ^ (code >> 1)) & 1)) + (c2 == 0xFF ? 0 : ((c2 ^ code) & 1));

                    int next = ((state << 1) | bit) & (States - 1);
                    // Strictly less, so on a tie the first state tried, the lower numbered one, is
                    // kept as the predecessor.
                    if (metric < _next[next])
                    {
                        _next[next] = metric;
                        _decisions[i * States + next] = (byte)state;
                    }
                }
            }

            // Copied back rather than swapped, so _metric always holds the newest step's metrics.
            _next.CopyTo(_metric, 0);
        }

        // The encoder is assumed to have ended in state zero, so the trace
        // back starts there.
        int bestState = 0;
        for (int s = steps - 1; s >= 0; s--)
        {
            // The state reached at step s was entered with its low bit equal to the input bit of
            // that step, which is why bestState & 1 is the decoded bit.
            int previous = _decisions[s * States + bestState];
            output[s] = (byte)(bestState & 1);
            bestState = previous;
        }

        // Only state zero's metric is returned, matching the trace back's assumption; unflushed
        // input makes this larger than the best path's.
        return _metric[0];
    }

    /// <summary>
    /// Deletes from <paramref name="coded"/> the bits their patterns mark 0,
    /// cycling through both patterns until every coded bit is considered.
    /// Returns the number kept.
    /// </summary>
    public static int Puncture(ReadOnlySpan<byte> coded, Span<byte> punctured, ReadOnlySpan<byte> keepG1, ReadOnlySpan<byte> keepG2)
    {
        int kept = 0;
        // Both patterns share keepG1's length as the period, so keepG2 must be at least as long.
        int period = keepG1.Length;

        // An odd trailing coded bit is never read.
        for (int step = 0; step < coded.Length / 2; step++)
        {
            if (keepG1[step % period] != 0)
            {
                punctured[kept++] = coded[2 * step];
            }
            if (keepG2[step % period] != 0)
            {
                punctured[kept++] = coded[(2 * step) + 1];
            }
        }

        return kept;
    }

    /// <summary>
    /// The inverse, holes for deleted bits, which <see cref="ViterbiDecode"/>
    /// reads as knowing nothing at all about them.
    /// </summary>
    public static void Depuncture(ReadOnlySpan<byte> punctured, Span<byte> coded, ReadOnlySpan<byte> keepG1, ReadOnlySpan<byte> keepG2)
    {
        int taken = 0;
        int period = keepG1.Length;

        for (int step = 0; step < coded.Length / 2; step++)
        {
            // punctured must hold at least as many bits as the patterns keep over coded.Length / 2
            // steps, else taken runs past its end.
            coded[2 * step] = keepG1[step % period] != 0 ? punctured[taken++] : (byte)0xFF;
            coded[(2 * step) + 1] = keepG2[step % period] != 0 ? punctured[taken++] : (byte)0xFF;
        }
    }

    /// <summary>
    /// Computes the CRC a message is validated against, not reflecting the
    /// message but starting from a register of all ones, then one message bit
    /// shifted in a time, the polynomial XORed in when the bit leaving the top
    /// differs from the message bit, bit by bit on the stream as it arrives,
    /// which needs no table.
    /// </summary>
    public static int Crc(ReadOnlySpan<byte> bits, int polynomial, int degree)
    {
        // Example: degree 6 gives mask 0x3F and top 0x20, so Crc6Polynomial 0x67 XORs in as 0x27.
        int mask = (1 << degree) - 1;
        int top = 1 << (degree - 1);

        int register = mask;

        foreach (byte bit in bits)
        {
            // The feedback is the outgoing top bit XOR the incoming bit, so the message bit never
            // enters the register directly.
            int overflow = ((register & top) != 0 ? 1 : 0) ^ (bit & 1);

            register = (register << 1) & mask;
            if (overflow != 0)
            {
                register ^= polynomial & mask;
            }
        }

        return register;
    }

    /// <summary>
    /// Interleaves <paramref name="input"/> into <paramref name="output"/>,
    /// output bit <c>i</c> being input bit <c>(i % rows) * rowLength + i /
    /// rows</c> where <c>rows = length / rowLength</c>, the whole job is to
    /// spread a fade's error run out.
    /// </summary>
    public static void Interleave(ReadOnlySpan<byte> input, Span<byte> output, int rowLength)
    {
        // Length is taken as rows * rowLength; bits beyond that are neither read nor written, and
        // rowLength of zero divides by zero.
        int rows = input.Length / rowLength;

        for (int i = 0; i < input.Length; i++)
        {
            // Example: 60 bits with rowLength 12 give 5 rows, so output bit 7 is input bit 2 * 12
            // + 1 = 25.
            int column = i / rows, row = i % rows;
            output[i] = input[row * rowLength + column];
        }
    }

    /// <summary>The inverse of <see cref="Interleave"/>.</summary>
    public static void Deinterleave(ReadOnlySpan<byte> input, Span<byte> output, int rowLength)
    {
        int rows = input.Length / rowLength;

        for (int i = 0; i < input.Length; i++)
        {
            int column = i / rows, row = i % rows;
            output[row * rowLength + column] = input[i];
        }
    }

    /// <summary>
    /// NXDN's scrambler, a 9 bit shift register starting at <c>0xE4</c> on
    /// every call, with its first and fifth stages fed back into the ninth,
    /// the sign of each symbol flipped where the register's low bit is set.
    /// </summary>
    public static void ScrambleSigns(Span<sbyte> symbols)
    {
        // Starting over on every call means each call must be handed a whole frame from its start,
        // never a piece.
        int register = 0xE4;

        for (int i = 0; i < symbols.Length; i++)
        {
            if ((register & 1) != 0)
            {
                symbols[i] = (sbyte)-symbols[i];
            }

            // Stages one and five are bits 0 and 4; their XOR becomes the new bit 8.
            int feedback = (register ^ (register >> 4)) & 1;
            register = (register >> 1) | (feedback << 8);
        }
    }
}
