/*
 * Filters and decimates one channel out of a block spectrum that the channelizer has already
 * computed. It takes a power-of-two span of bins around the channel centre, multiplies them by the
 * frequency response of a Kaiser low-pass filter, and transforms only that short span back to
 * time. The first samples, which overlap-save leaves corrupted, are dropped. A per-block rotation
 * and a running phasor together remove the whole-bin and fractional-bin centre offsets, so the
 * phase stays continuous from one hop to the next.
 */
using System.Numerics;

namespace Selrovel.Dsp;

/// <summary>
/// One overlap-save channel extractor. The emitted block is decimated but still
/// centred at zero frequency, suitable for immediate FM demodulation.
/// </summary>
public sealed class Channel
{
    private readonly int _blockSize;
    private readonly int _firstBin;
    private readonly int _centerBin;
    private readonly int _skip;
    private readonly ComplexF[] _mask;
    private readonly ComplexF[] _work;
    private readonly ComplexF[] _output;
    private readonly Fft _inverse;
    private readonly double _stepRe;
    private readonly double _stepIm;
    private double _rotatorRe = 1.0;
    private double _rotatorIm;

    internal Channel(ChannelSpec spec, int blockSize, int overlap)
    {
        Validate(spec);
        Spec = spec;
        _blockSize = blockSize;

        // The span is the bandwidth plus both transition bands, or the requested minimum output
        // rate if that is larger, all as fractions of the input rate.
        var requestedSpan = Math.Max(
            spec.Bandwidth + 2.0 * spec.Transition,
            spec.MinimumOutputRate);
        // Keeping the span at least blockSize / overlap keeps the decimation no larger than the
        // overlap, so the decimation divides both the overlap and the hop evenly.
        var minSpan = blockSize / overlap;

        // Round the requested span up to a power of two, no smaller than the
        // channelizer overlap allows and no larger than the block.
        var spanBins = (int)BitOperations.RoundUpToPowerOf2(
            (uint)Math.Ceiling(requestedSpan * blockSize));
        // Example with block 1024, overlap 256, bandwidth 0.1 and transition 0.02: 0.14 * 1024
        // rounds up to 256 bins, giving decimation 4, 192 output samples and 64 skipped.
        spanBins = Math.Clamp(spanBins, minSpan, blockSize);
        Decimation = blockSize / spanBins;
        OutputLength = (blockSize - overlap) / Decimation;
        _skip = overlap / Decimation;

        var (length, beta) = FirDesign.KaiserOrder(spec.AttenuationDb, spec.Transition);
        // Overlap-save with a filter of this length corrupts length - 1 samples at the start of
        // each block, so they must fall inside the overlap.
        if (length - 1 > overlap)
            throw new ArgumentException(
                $"This channel needs a {length}-tap filter, but the channelizer's " +
                $"overlap of {overlap} samples allows at most {overlap + 1}. " +
                "Widen the transition, lower the attenuation, or use a channelizer " +
                "with more overlap.", nameof(spec));

        // Places the cutoff halfway through the transition band.
        var cutoff = spec.Bandwidth / 2.0 + spec.Transition / 2.0;
        var taps = FirDesign.LowPass(length, cutoff, beta);

        var offsetBins = spec.Center * blockSize;
        // For centre -0.1 with 1024 bins, the nominal bin is -102 and the residual is about
        // -0.00039 cycles per sample, and the centre bin wraps to 922.
        var nominalBin = (int)Math.Round(offsetBins);
        var residual = spec.Center - nominalBin / (double)blockSize;
        _centerBin = ((nominalBin % blockSize) + blockSize) % blockSize;
        _firstBin = (((nominalBin - spanBins / 2) % blockSize) + blockSize) % blockSize;

        // Per-output-sample rotation, at the decimated rate, that removes the residual offset the
        // nominal bin leaves behind.
        var (steppedSin, steppedCos) = Math.SinCos(
            -2.0 * Math.PI * residual * Decimation);
        _stepIm = steppedSin;
        _stepRe = steppedCos;

        _mask = new ComplexF[spanBins];
        var halfSpan = spanBins / 2;

        // Each mask entry is the filter's frequency response evaluated at that bin's offset from
        // the exact centre rather than from the nominal bin. Negative offsets are wrapped to the
        // top of the array, in transform order.
        for (var shifted = -halfSpan; shifted < halfSpan; shifted++)
        {
            var relative = shifted / (double)blockSize - residual;
            double real = 0.0, imaginary = 0.0;

            for (var tap = 0; tap < taps.Length; tap++)
            {
                var (sin, cos) = Math.SinCos(-2.0 * Math.PI * relative * tap);
                real += taps[tap] * cos;
                imaginary += taps[tap] * sin;
            }

            // Normalise the inverse transform for the decimated block size.
            _mask[((shifted % spanBins) + spanBins) % spanBins] = new ComplexF(
                (float)(real / Decimation),
                (float)(imaginary / Decimation));
        }

        _work = new ComplexF[spanBins];
        _output = new ComplexF[OutputLength];
        _inverse = new Fft(spanBins);
    }

    public ChannelSpec Spec { get; }

    public int Decimation { get; }

    public int OutputLength { get; }

    public ReadOnlySpan<ComplexF> Output => _output;

    internal void Extract(ReadOnlySpan<ComplexF> spectrum, long blockStart)
    {
        var spanBins = _work.Length;
        var mid = spanBins / 2;
        // Both sizes are powers of two, so a bitwise AND with size - 1 performs the modulo wrap.
        var mask = _blockSize - 1;

        for (var shifted = 0; shifted < spanBins; shifted++)
        {
            // The first span bin lies at offset -mid from the centre, so relative offset k lands
            // at index k mod spanBins, which matches the mask layout.
            var destination = (shifted + mid) & (spanBins - 1);
            _work[destination] = spectrum[(_firstBin + shifted) & mask] * _mask[destination];
        }

        _inverse.Forward(_work);

        var scale = 1f / spanBins;
        // Moving the spectrum down by the whole centre bin leaves a phase of 2π * centreBin *
        // blockStart / blockSize on each block. This removes it, reduced modulo the block size to
        // keep the angle small.
        var phaseSample = ((blockStart % _blockSize) + _blockSize) % _blockSize;
        var centreShift = (_centerBin * phaseSample) % _blockSize;
        var (stepSin, stepCos) = Math.SinCos(
            -2.0 * Math.PI * centreShift / _blockSize);

        for (var index = 0; index < _output.Length; index++)
        {
            var arrayIndex = _skip + index;
            // Reading the forward transform's output at index -n mod spanBins yields the inverse
            // transform at n, scaled by spanBins. Starting at the skip count drops the overlap
            // samples.
            var filtered = _work[arrayIndex == 0 ? 0 : spanBins - arrayIndex];
            var rotateRe = stepCos * _rotatorRe - stepSin * _rotatorIm;
            var rotateIm = stepCos * _rotatorIm + stepSin * _rotatorRe;

            _output[index] = new ComplexF(
                (float)((filtered.Re * rotateRe - filtered.Im * rotateIm) * scale),
                (float)((filtered.Re * rotateIm + filtered.Im * rotateRe) * scale));

            var nextRe = _rotatorRe * _stepRe - _rotatorIm * _stepIm;
            _rotatorIm = _rotatorRe * _stepIm + _rotatorIm * _stepRe;
            _rotatorRe = nextRe;
        }

        // Renormalises once per block so that repeated floating-point multiplication does not let
        // the phasor's magnitude drift away from 1.
        var inverseMagnitude = 1.0 / Math.Sqrt(_rotatorRe * _rotatorRe + _rotatorIm * _rotatorIm);
        _rotatorRe *= inverseMagnitude;
        _rotatorIm *= inverseMagnitude;
    }

    private static void Validate(ChannelSpec spec)
    {
        if (spec.Center is not (>= -0.5 and <= 0.5))
            throw new ArgumentOutOfRangeException(
                nameof(spec), spec.Center,
                "Channel centre must be within ±0.5 cycles per sample.");

        if (spec.Bandwidth <= 0 || spec.Transition <= 0 ||
            spec.Bandwidth + 2.0 * spec.Transition > 1.0)
            throw new ArgumentOutOfRangeException(
                nameof(spec), spec,
                "Bandwidth and transition must be positive and fit within the input bandwidth.");
    }
}
