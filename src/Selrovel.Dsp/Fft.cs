/*
 * Computes an in-place forward DFT, or a scaled inverse, of a power-of-two block of ComplexF
 * values. The constructor precomputes the bit-reversal swaps and every stage's twiddles, so one
 * instance serves any number of blocks of its Size. Forward permutes the input, does the size-2
 * butterflies in scalar code, then runs each larger stage with 128-bit vectors over the data
 * viewed as interleaved floats.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;

namespace Selrovel.Dsp;

/// <summary>
/// Iterative radix-2 decimation-in-time transform; sizes are powers of two. Twiddles and
/// the bit-reversal permutation are computed once per size.
/// </summary>
public sealed class Fft
{
    private readonly int[] _swapPairs;
    private readonly float[] _twiddleRe, _twiddleImSigned;

    public Fft(int size)
    {
        if (size < 2 || !BitOperations.IsPow2(size))
            throw new ArgumentOutOfRangeException(nameof(size), size,
                "FFT size must be a power of two and at least 2.");

        Size = size;
        _swapPairs = BuildSwapPairs(size);
        // Stage half has half twiddles, so all stages from 1 to size/2 need size − 1 of them. Each
        // twiddle is stored twice, once per float lane, and stage half starts at complex index
        // half − 1.
        _twiddleRe = new float[2 * (size - 1)];
        _twiddleImSigned = new float[2 * (size - 1)];
        for (int half = 1; half < size; half <<= 1)
            for (int k = 0; k < half; ++k)
            {
                // SinCos returns the sine first, so w = re + i·im = e^(−iπk/half). For half = 2
                // and k = 1 this gives re = 0 and im = −1, stored as the pairs (0, 0) and (1, −1).
                var (im, re) = Math.SinCos(-Math.PI * k / half);
                int i = 2 * (half - 1 + k);
                _twiddleRe[i] = _twiddleRe[i + 1] = (float)re;
                _twiddleImSigned[i] = (float)-im;
                _twiddleImSigned[i + 1] = (float)im;
            }
    }

    public int Size { get; }

    public void Forward(Span<ComplexF> data)
    {
        if (data.Length != Size)
            throw new ArgumentException($"Expected {Size} samples but got {data.Length}.", nameof(data));

        for (int i = 0; i < _swapPairs.Length; i += 2)
            (data[_swapPairs[i]], data[_swapPairs[i + 1]]) = (data[_swapPairs[i + 1]], data[_swapPairs[i]]);

        // The size-2 stage's twiddles are all one.
        for (int i = 0; i < data.Length; i += 2)
        {
            var a = data[i];
            var b = data[i + 1];
            data[i] = a + b;
            data[i + 1] = a - b;
        }

        var floats = MemoryMarshal.Cast<ComplexF, float>(data);
        ref float reference = ref MemoryMarshal.GetReference(floats);
        // Each vector step covers four floats, which is two butterflies, so this loop starts at
        // half = 2. The length check above is what keeps the unchecked loads inside data.
        for (int half = 2; half < Size; half <<= 1)
        {
            ref float twRe = ref _twiddleRe[2 * (half - 1)];
            ref float twIm = ref _twiddleImSigned[2 * (half - 1)];
            nuint width = (nuint)(2 * half);
            for (nuint block = 0; block < (nuint)floats.Length; block += 2 * width)
            {
                for (nuint k = 0; k < width; k += 4)
                {
                    // Two butterflies at once: w·b is b times the real twiddles plus
                    // swap(b) times the signed imaginary ones.
                    var a = Vector128.LoadUnsafe(ref reference, block + k);
                    var b = Vector128.LoadUnsafe(ref reference, block + width + k);
                    var bSwap = Vector128.Shuffle(b, Vector128.Create(1, 0, 3, 2));
                    var product = b * Vector128.LoadUnsafe(ref twRe, k)
                        + bSwap * Vector128.LoadUnsafe(ref twIm, k);
                    (a + product).StoreUnsafe(ref reference, block + k);
                    (a - product).StoreUnsafe(ref reference, block + width + k);
                }
            }
        }
    }

    /// <summary>
    /// Inverse transform via the conjugation identity, scaled by one over the size.
    /// </summary>
    public void Inverse(Span<ComplexF> data)
    {
        if (data.Length != Size)
            throw new ArgumentException($"Expected {Size} samples but got {data.Length}.", nameof(data));

        for (int i = 0; i < data.Length; ++i)
            data[i] = data[i].Conjugate();
        Forward(data);
        // The 1/Size scale makes Inverse undo Forward, up to float rounding.
        float scale = 1 / (float)Size;
        for (int i = 0; i < data.Length; ++i)
            data[i] = data[i].Conjugate() * scale;
    }

    private static int[] BuildSwapPairs(int size)
    {
        int logSize = BitOperations.Log2((uint)size);
        var pairs = new List<int>();
        for (int i = 0; i < size; ++i)
        {
            int reversed = 0;
            for (int b = 0; b < logSize; ++b)
                reversed |= ((i >> b) & 1) << (logSize - 1 - b);
            // Keeping only reversed > i lists each swap once and skips fixed points; for size 8
            // the pairs are 1↔4 and 3↔6.
            if (reversed > i)
            {
                pairs.Add(i);
                pairs.Add(reversed);
            }
        }
        return pairs.ToArray();
    }
}
