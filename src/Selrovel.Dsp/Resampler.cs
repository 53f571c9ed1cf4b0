/*
 * Converts a float stream from one sample rate to another using a 128-phase polyphase FIR,
 * blending the coefficients of the two nearest phases at each fractional position. Input is
 * appended to a growing work buffer. Output is produced while the filter window fits inside the
 * buffered data. Consumed samples are then shifted out, so only the history the next window needs
 * remains. The integer position and the fraction carry across calls.
 */
namespace Selrovel.Dsp;

/// <summary>
/// Continuous polyphase resampler with bounded-memory streaming. Coefficients
/// are interpolated linearly between adjacent phases at the fractional position.
/// </summary>
public sealed class Resampler
{
    private const int Phases = 128;
    private const int BaseTaps = 24;
    private const double KaiserBeta = 8.0;

    private readonly int _taps;
    private readonly int _half;
    private readonly float[][] _rows;
    private readonly int _wholeStep;
    private readonly double _fractionStep;
    private readonly double _ratio;
    private float[] _work;
    private int _count;
    private int _index;
    private double _mu;

    public Resampler(double inputRate, double outputRate)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(inputRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(outputRate);

        _ratio = outputRate / inputRate;
        // When downsampling, the cutoff shrinks by the rate ratio and the tap count grows to
        // match; for example, 48000 to 8000 Hz gives 144 taps.
        var anti = Math.Min(1.0, _ratio);
        _taps = (int)Math.Ceiling(BaseTaps / anti);
        _taps += _taps & 1;
        _half = _taps / 2;

        // The prototype has taps * Phases + 1 points so that the extra row at phase Phases exists.
        // Scaling by Phases restores unity gain within each phase.
        var prototype = FirDesign.LowPass(
            _taps * Phases + 1, 0.45 * anti / Phases, KaiserBeta);
        _rows = new float[Phases + 1][];
        for (var phase = 0; phase <= Phases; phase++)
        {
            _rows[phase] = new float[_taps];
            for (var tap = 0; tap < _taps; tap++)
                _rows[phase][tap] = (float)(prototype[tap * Phases + phase] * Phases);
        }

        // For example, 44100 to 48000 Hz gives a whole step of 0 and a fractional step of 0.91875.
        var step = inputRate / outputRate;
        _wholeStep = (int)Math.Floor(step);
        _fractionStep = step - _wholeStep;
        // Starts with half - 1 zero samples of history, so the first window begins at buffer index
        // 0.
        _count = _index = _half - 1;
        _work = new float[_count + 4096];
    }

    /// <summary>
    /// Process writes to the output without checking its length, so callers must size the output
    /// span using this value.
    /// </summary>
    public int MaxOutputLength(int inputLength) =>
        (int)Math.Ceiling(inputLength * _ratio) + 2;

    public int Process(ReadOnlySpan<float> input, Span<float> output)
    {
        if (_count + input.Length > _work.Length)
            Array.Resize(ref _work, Math.Max(_work.Length * 2, _count + input.Length));

        input.CopyTo(_work.AsSpan(_count));
        _count += input.Length;

        var produced = 0;
        // The window runs from index - half + 1 through index + half, so that last sample must
        // already be buffered.
        while (_index + _half < _count)
        {
            var phase = _mu * Phases;
            var row = (int)phase;
            var interpolation = (float)(phase - row);
            var low = _rows[row];
            var high = _rows[row + 1];
            var window = _work.AsSpan(_index - _half + 1, _taps);

            var sample = 0.0f;
            for (var tap = 0; tap < _taps; tap++)
                sample += (low[tap] + interpolation * (high[tap] - low[tap])) *
                    window[_taps - 1 - tap];
            output[produced++] = sample;

            _index += _wholeStep;
            _mu += _fractionStep;
            if (_mu >= 1.0)
            {
                _mu -= 1.0;
                _index++;
            }
        }

        // Samples before the next window's start are no longer needed, so they are shifted out and
        // the position is rebased to match.
        var discard = Math.Max(0, _index - _half + 1);
        if (discard > 0)
        {
            var remaining = Math.Max(0, _count - discard);
            _work.AsSpan(discard, remaining).CopyTo(_work);
            _count = remaining;
            _index -= discard;
        }

        return produced;
    }
}
