using System.Numerics;
using System.Runtime.InteropServices;

namespace Selrovel.Dsp;

/// <summary>
/// DC offset remover for a complex baseband stream. The estimate follows the block means
/// with a time constant counted in samples, so its behaviour does not depend on the
/// sample rate.
/// </summary>
public sealed class DcBlocker
{
    private readonly double _samplesPerTimeConstant;
    private double _re;
    private double _im;
    private double _seen;

    /// <param name="timeConstantSeconds">The settling time in seconds.</param>
    public DcBlocker(int sampleRateHz, double timeConstantSeconds = 0.05)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRateHz);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(timeConstantSeconds);
        // Samples per time constant, for example 48000 Hz × 0.05 s = 2400 samples.
        _samplesPerTimeConstant = sampleRateHz * timeConstantSeconds;
    }

    /// <summary>The current DC estimate.</summary>
    public ComplexF Offset => new((float)_re, (float)_im);

    /// <summary>
    /// Updates the estimate from the block, then removes it from the same block. Until
    /// enough samples have been seen the estimate is the running mean of all of them.
    /// Sums and the estimate are kept in double.
    /// </summary>
    public void Process(Span<ComplexF> samples)
    {
        if (samples.IsEmpty)
            return;

        var floats = MemoryMarshal.Cast<ComplexF, float>(samples);
        // The vector path needs an even Count so lanes pair up as re, im. It also needs at least
        // one whole vector of floats.
        var wide = Vector.IsHardwareAccelerated && floats.Length >= Vector<float>.Count
            && Vector<float>.Count % 2 == 0;

        double sumRe = 0, sumIm = 0;
        int i = 0;
        if (wide)
        {
            // Lanes alternate re, im; an even Count keeps each lane on one component.
            var sum = Vector<float>.Zero;
            // floats.Length is always even and so is Count, so i stays even and the scalar tail
            // below starts on a re component.
            for (; i <= floats.Length - Vector<float>.Count; i += Vector<float>.Count)
                sum += new Vector<float>(floats.Slice(i));
            for (int l = 0; l < Vector<float>.Count; l += 2)
            {
                sumRe += sum[l];
                sumIm += sum[l + 1];
            }
        }
        for (; i < floats.Length; i += 2)
        {
            sumRe += floats[i];
            sumIm += floats[i + 1];
        }

        // _seen counts every sample since construction, so the running-mean term shrinks as the
        // stream goes on.
        _seen += samples.Length;
        // The faster of the settling constant and the running mean.
        double a = Math.Max(1 - Math.Exp(-samples.Length / _samplesPerTimeConstant),
            Math.Min(1, samples.Length / _seen));
        _re += a * (sumRe / samples.Length - _re);
        _im += a * (sumIm / samples.Length - _im);

        // The estimate is removed at float precision, though it is tracked in double.
        var fre = (float)_re;
        var fim = (float)_im;
        int j = 0;
        if (wide)
        {
            // The estimate repeated as re, im pairs across one vector.
            var negated = new Span<float>(new float[Vector<float>.Count]);
            for (int l = 0; l < negated.Length; l += 2)
            {
                negated[l] = fre;
                negated[l + 1] = fim;
            }
            // Subtracting this vector removes the estimate from two samples at once when Count is
            // 4.
            var negation = new Vector<float>(negated);
            for (; j <= floats.Length - Vector<float>.Count; j += Vector<float>.Count)
                (new Vector<float>(floats.Slice(j)) - negation).CopyTo(floats.Slice(j));
        }
        // Handles the samples left after the last whole vector, and every sample when the vector
        // path is off.
        for (; j < floats.Length; j += 2)
        {
            floats[j] -= fre;
            floats[j + 1] -= fim;
        }
    }
}
