using System.Numerics;

namespace Selrovel.Dsp.Digital.Tetra;

/// <summary>
/// The TETRA air interface's error coding and bit level plumbing: the rate 1/4 mother code, its 2/3
/// puncturing, the Viterbi decoder that inverts them, the block interleaver, the scrambler, the block
/// check and the (30, 14) Reed Muller code. Every routine works on bits carried as bytes; a punctured
/// position is the delta 255, which the decoder skips.
/// </summary>
public sealed class TetraCodes {
    /// <summary>Decodes a mother block back to bits by Viterbi survivor path tracing, ending in state zero,
    /// and returns that state's metric: the number of received bits that disagree with the chosen path.
    /// Positions holding the delta 255 cost nothing. Scratch buffers are reused between calls; instances
    /// are not shareable.</summary>
    /// <param name="mother">4n bits with the same ordering as MotherEncode's output.</param>
    /// <param name="output">Receives n decoded bits; its length is the block length n, at most 432.</param>
    public int ViterbiDecode(ReadOnlySpan<byte> mother, Span<byte> output) {
        var steps = output.Length;
        ArgumentOutOfRangeException.ThrowIfNotEqual(mother.Length, 4 * steps);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(steps, MaximumSteps);
        // Every state but zero starts unreachable, so every path starts from state zero like the
        // encoder.
        Array.Fill(_metric, Unreachable);
        _metric[0] = 0;
        for (var step = 0; step < steps; step++) {
            Array.Fill(_next, Unreachable);
            for (var state = 0; state < States; state++) {
                // States not yet reached are skipped; the one-shifted-in state means all sixteen
                // are reachable only after four steps.
                if (_metric[state] >= Unreachable) {
                    continue;
                }

                for (var input = 0; input < 2; input++) {
                    var outputPattern = OutputOf[(state * 2) + input]; // The four mother bits this branch sends
                    var metric = _metric[state];
                    for (var bit = 0; bit < 4; bit++) {
                        var received = mother[4 * step + bit];
                        if (received != 255) {
                            // A delta position adds nothing to either branch, so a punctured bit
                            // cannot favour one path over the other.
                            metric += (received ^ (outputPattern >> (3 - bit))) & 1;
                        }
                    }

                    // The new state shifts the input bit in at the bottom, the same update
                    // MotherEncode performs.
                    var next = ((state << 1) | input) & (States - 1); // The state this branch leads to
                    // Strict less-than keeps the first of two equal branches, which comes from the
                    // lower-numbered predecessor state.
                    if (metric < _next[next]) {
                        _next[next] = metric;
                        _decisions[step * States + next] = (byte)state;
                    }
                }
            }

            _next.CopyTo(_metric, 0);
        }

        // Tracing back from state zero is only right if the block ends in zero tail bits, as
        // MotherEncode's caller must ensure.
        var state2 = 0; // Trace back from state zero
        for (var step = steps - 1; step >= 0; step--) {
            var decision = _decisions[step * States + state2];
            // The lowest bit of a state is the input bit that was shifted in to reach it.
            output[step] = (byte)(state2 & 1); // The input bit that led into this state
            state2 = decision;
        }

        // Unreachable is 2^20, well above the greatest metric, 4 * 432 = 1728, so a real path
        // always beats it.
        return _metric[0];
    }

    private readonly int[] _metric = new int[States]; // Path metric for current state
    private readonly int[] _next = new int[States]; // Metric for nextState
    private readonly byte[] _decisions = new byte[MaximumSteps * States]; // Predecessor of each state at each step

    private static byte[] MakeOutputs() {
        var table = new byte[2 * States];
        for (var state = 0; state < States; state++) {
            for (var input = 0; input < 2; input++) {
                var current = input;
                var x1 = (state >> 0) & 1;
                var x2 = (state >> 1) & 1;
                var x3 = (state >> 2) & 1;
                var x4 = (state >> 3) & 1;
                var y1 = current ^ x1 ^ x4;
                var y2 = current ^ x2 ^ x3 ^ x4;
                var y3 = current ^ x1 ^ x2 ^ x4;
                var y4 = current ^ x1 ^ x3 ^ x4;
                table[(state * 2) + input] = (byte)((y1 << 3) | (y2 << 2) | (y3 << 1) | y4);
            }
        }

        return table;
    }

    /// <summary>
    /// Encodes a block of information bits with the rate one quarter mother code, four output bits per
    /// input bit. The encoder starts in state zero and is unterminated; pass a block that the layers
    /// above terminate with four zero tail bits.
    /// </summary>
    /// <param name="input">One entry per information bit (only the lowest bit of each byte counts).</param>
    /// <param name="output">Receives 4 * input.Length bits, four per input bit in order.</param>
    public static void MotherEncode(ReadOnlySpan<byte> input, Span<byte> output) {
        ArgumentOutOfRangeException.ThrowIfNotEqual(output.Length, 4 * input.Length);
        var state = 0;
        for (var i = 0; i < input.Length; i++) {
            var bit = input[i] & 1;
            var pattern = OutputOf[(state * 2) + bit];
            output[4 * i + 0] = (byte)((pattern >> 3) & 1);
            output[4 * i + 1] = (byte)((pattern >> 2) & 1);
            output[4 * i + 2] = (byte)((pattern >> 1) & 1);
            output[4 * i + 3] = (byte)(pattern & 1);
            // Masking to four bits keeps the last four inputs, the register that OutputOf is
            // indexed by.
            state = ((state << 1) | bit) & 15;
        }
    }

    /// <summary>
    /// Every (30, 14) Reed Muller codeword, indexed by its fourteen information bits, which it carries
    /// above its sixteen parity bits.
    /// </summary>
    private static int[] MakeReedMuller() {
        var table = new int[1 << 14];
        for (var info = 0; info < table.Length; info++) {
            var parity = 0;
            for (var bit = 0; bit < 14; bit++) {
                if (((info >> (13 - bit)) & 1) != 0) {
                    parity ^= ReedMullerParity[bit];
                }
            }

            // A codeword is the fourteen information bits followed by the XOR of the parity rows
            // of each set bit.
            table[info] = (info << 16) | parity;
        }

        return table;
    }

    /// <summary>Punctures a mother block to rate 2/3, keeping bits 0, 1 and 4 of every eight.</summary>
    /// <returns>The number of coded bits written.</returns>
    public static int PunctureTwoThirds(ReadOnlySpan<byte> mother, Span<byte> coded) {
        var at = 0;
        // Assumes the mother length is a multiple of eight and coded holds three eighths of it,
        // for example 432 bits to 162.
        for (var i = 0; i < mother.Length; i += 8) {
            coded[at++] = mother[i + 0];
            coded[at++] = mother[i + 1];
            coded[at++] = mother[i + 4];
        }

        return at;
    }

    /// <summary>Reinserts deltas at the punctured positions of a 2/3 block.</summary>
    public static void DepunctureTwoThirds(ReadOnlySpan<byte> coded, Span<byte> mother) {
        // Filling with deltas first leaves every position not written below marked as punctured.
        mother.Fill(Delta);
        var at = 0;
        for (var i = 0; i < mother.Length; i += 8) {
            mother[i + 0] = coded[at++];
            mother[i + 1] = coded[at++];
            mother[i + 4] = coded[at++];
        }
    }

    private const int States = 16;

    private const int MaximumSteps = 432;

    private const int Unreachable = 1 << 20;

    private const int Delta = 255;

    private const int CrcPolynomial = 0x1021;

    /// <summary>The (30, 14) Reed Muller codeword of fourteen information bits.</summary>
    public static int ReedMullerEncode(int info14) => ReedMullerWords[info14 & 0x3FFF];

    /// <summary>
    /// Decodes a 30 bit Reed Muller word to the information bits of the nearest codeword, or
    /// <see langword="null"/> when that codeword is more than <paramref name="maxErrors"/> bits away.
    /// </summary>
    public static int? ReedMullerDecode(int word30, int maxErrors = 3) {
        var best = -1;
        var bestDistance = int.MaxValue;
        // A brute-force search of all 16384 codewords, stopping early only on an exact match.
        for (var i = 0; i < ReedMullerWords.Length; i++) {
            var distance = BitOperations.PopCount((uint)(ReedMullerWords[i] ^ word30));
            // On a tie in distance, the lower information value is kept.
            if (distance < bestDistance) {
                bestDistance = distance;
                best = i;
                if (distance == 0) {
                    break;
                }
            }
        }

        return bestDistance <= maxErrors ? best : null;
    }

    /// <summary>
    /// The sixteen bit block check: a CRC over one bit per byte with the polynomial 0x1021 and a register
    /// starting at all ones, transmitted complemented.
    /// </summary>
    public static int BlockCheck(ReadOnlySpan<byte> bits) {
        var register = 0xFFFF; // All ones to start
        foreach (var bit in bits) {
            var feedback = ((register >> 15) ^ bit) & 1;
            // Shifting out the top bit and folding the feedback back in makes this an MSB-first
            // CRC.
            register = ((register << 1) & 0xFFFF) ^ (feedback != 0 ? CrcPolynomial : 0);
        }

        return ~register & 0xFFFF; // Sent complemented
    }

    /// <summary>Whether the last sixteen bits of a block, most significant first, are the block check of
    /// the bits before them.</summary>
    public static bool BlockCheckPasses(ReadOnlySpan<byte> typeTwo) {
        // The block must hold at least sixteen bits; with fewer, the slice throws.
        var length = typeTwo.Length - 16;
        var expected = BlockCheck(typeTwo[..length]);
        var received = 0;
        for (var i = 0; i < 16; i++) {
            received = (received << 1) | typeTwo[length + i];
        }

        return received == expected;
    }

    /// <summary>
    /// Interleaves a block with multiplication factor a, which must be relatively prime to the block's
    /// bit count for the interleaving to be a permutation.
    /// </summary>
    public static void Interleave(ReadOnlySpan<byte> input, Span<byte> output, int a) {
        var total = input.Length;
        ArgumentOutOfRangeException.ThrowIfNotEqual(output.Length, total);
        // k runs from 1 to the length, so the block's last bit goes to position (a * total) %
        // total, which is zero.
        for (var k = 1; k <= total; k++) {
            output[(a * k) % total] = input[k - 1];
        }
    }

    /// <summary>Undoes <see cref="Interleave"/> with the same multiplication factor.</summary>
    public static void Deinterleave(ReadOnlySpan<byte> input, Span<byte> output, int a) {
        var length = input.Length;
        ArgumentOutOfRangeException.ThrowIfNotEqual(output.Length, length);
        for (var k = 1; k <= length; k++) {
            // This reads the positions Interleave wrote, so the same a undoes it for any length it
            // permutes.
            output[k - 1] = input[(a * k) % length];
        }
    }

    /// <summary>The extended colour code: MCC 10 bits, MNC 14, colour code 6, most significant first.</summary>
    public static int ExtendedColourCode(int mcc, int mnc, int colourCode) => ((mcc & 0x3FF) << 20) | ((mnc & 0x3FFF) << 6) | (colourCode & 0x3F);

    /// <summary>
    /// Scrambles or descrambles bits in place with a linear feedback shift register seeded with the
    /// extended colour code in reverse bit order, its two top bits forced to one.
    /// </summary>
    public static void Scramble(Span<byte> bits, int extendedColourCode) {
        uint register = 0;
        for (var i = 1; i <= 30; i++) {
            // Bit one of the thirty, the most significant, lands in bit zero of the register,
            // reversing the order.
            var bit = (extendedColourCode >> (30 - i)) & 1;
            register |= (uint)(bit << (i - 1));
        }

        // The two top bits are forced on, so the register is never all zero and the sequence never
        // stalls at zero.
        register |= 0x40000000;
        register |= 0x80000000;
        for (var i = 0; i < bits.Length; i++) {
            // The output bit is the parity of the tapped bits; it is both XORed into the data and
            // fed back in.
            var scramble = BitOperations.PopCount(register & 0x82608EDB) & 1;
            bits[i] ^= (byte)scramble;
            register = (register << 1) | (uint)scramble;
        }
    }

    // Four mother code output bits per state and input bit, the first output bit highest.
    private static readonly byte[] OutputOf = MakeOutputs();

    // The parity bits each of the fourteen information bits adds to a Reed Muller codeword, the most
    // significant information bit first.
    private static readonly ushort[] ReedMullerParity = [
        0b1001101101100000,
        0b0010110111100000,
        0b1111110000100000,
        0b1110000000111100,
        0b1001100000111010,
        0b0101010000110110,
        0b0010110000101110,
        0b1111111111011111,
        0b1000001100111001,
        0b0100001010110101,
        0b0010000110101101,
        0b0001001001110011,
        0b0000100101101011,
        0b0000010011100111
    ];

    private static readonly int[] ReedMullerWords = MakeReedMuller();
}
