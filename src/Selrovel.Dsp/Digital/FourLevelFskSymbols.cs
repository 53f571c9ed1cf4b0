using Selrovel.Dsp.Digital.Tetra;

namespace Selrovel.Dsp.Digital;

/// <summary>
/// Turns FM discriminator output into four-level FSK symbols (+3, +1, -1, -3) at one symbol rate: the output
/// is low-passed, read at each symbol's centre with a clock that a Gardner timing detector keeps on the
/// centres, and sliced against levels learnt from the signal. A two-level signal (D-STAR) comes out as
/// symbols whose signs are its bits.
/// </summary>
/// <remarks>
/// The outer level is tracked as the 75th percentile of the symbols' distance from the centre, which is the
/// middle of the outer levels for four-level data and the level itself for two-level data, and which finds
/// the signal again whatever level the noise before it left. The centre follows the decisions slowly, so a
/// carrier off tune by less than half the spacing of two levels still slices right.
/// </remarks>
public sealed class FourLevelFskSymbols
{
    private const float OuterStep = 0.01f, OuterQuantile = 0.75f, OffsetGain = 0.005f, TimingGain = 0.02f;
    private readonly double _samplesPerSymbol;
    private readonly Biquad _lowPass;
    private double _nextMiddle, _nextCentre;
    private long _sample;
    private float _previous, _middle, _lastCentre;
    // The output a +3 symbol is read at, from the centre, and the centre itself: midway between +1 and -1.
    private float _outer, _offset;

    /// <param name="sampleRate">The discriminator's sample rate.</param>
    /// <param name="symbolRate">Symbols per second: 4800 for DMR, P25, NXDN 9600, M17 and D-STAR; 2400 for
    /// NXDN 4800 and dPMR.</param>
    public FourLevelFskSymbols(double sampleRate, int symbolRate)
    {
        // Fewer than two samples per symbol leave no sample between a centre and the next middle.
        ArgumentOutOfRangeException.ThrowIfLessThan(sampleRate, 2.0 * symbolRate);
        SymbolRate = symbolRate;
        _samplesPerSymbol = sampleRate / symbolRate;
        // A low pass at the symbol rate keeps the whole raised-cosine spectrum (0.6 of the symbol rate at
        // roll-off 0.2) and drops the discriminator's wider noise.
        _lowPass = Biquad.LowPass(sampleRate, Math.Min(symbolRate, 0.45 * sampleRate));
        _nextCentre = _samplesPerSymbol;
        _nextMiddle = _nextCentre - _samplesPerSymbol / 2;
    }

    /// <summary>Symbols per second.</summary>
    public int SymbolRate { get; }

    /// <summary>The most symbols <paramref name="samples"/> of discriminator output can hold, with margin.</summary>
    public static int MaxSymbols(int samples, double sampleRate, int symbolRate) =>
        (int)Math.Ceiling(samples * (double)symbolRate / sampleRate) + 2;

    /// <summary>
    /// Turn one block of discriminator output into symbols, written into <paramref name="symbols"/>; returns
    /// how many were written.
    /// </summary>
    public int Process(ReadOnlySpan<float> discriminator, Span<sbyte> symbols)
    {
        var written = 0;
        foreach (var input in discriminator)
        {
            var current = (float)_lowPass.Next(input);
            // Both instants are read off the line between the previous sample and this one.
            if (_sample + 1 >= _nextMiddle && _nextMiddle < _nextCentre)
            {
                _middle = At(_nextMiddle, current) - _offset;
                _nextMiddle += _samplesPerSymbol;
            }

            if (_sample + 1 >= _nextCentre)
            {
                var centre = At(_nextCentre, current) - _offset;
                var decided = Decide(centre);
                // Gardner: on a transition the middle reads the sign of the change when the clock runs late,
                // and the opposite sign when it runs early; it is scaled by the outer level so the loop's
                // speed does not depend on the deviation.
                var error = _outer > 0 ? (centre - _lastCentre) * _middle / (_outer * _outer) : 0;
                _lastCentre = centre;
                _nextCentre += _samplesPerSymbol - TimingGain * _samplesPerSymbol * Math.Clamp(error, -1f, 1f);
                _nextMiddle = _nextCentre - _samplesPerSymbol / 2;
                if (written < symbols.Length) symbols[written++] = decided;
            }

            _previous = current;
            _sample++;
        }

        return written;
    }

    /// <summary>The filtered output at a fractional sample time between the previous sample and the current.</summary>
    private float At(double instant, float current)
    {
        var fraction = (float)Math.Clamp(instant - _sample, 0, 1);
        return _previous + fraction * (current - _previous);
    }

    /// <summary>Slices a centre reading (offset removed) and lets the levels learn from it.</summary>
    private sbyte Decide(float centre)
    {
        var magnitude = Math.Abs(centre);
        // The percentile moves down a step when a reading lies below it and up three steps when one lies
        // above, which balances where one reading in four lies above.
        if (_outer <= 0)
        {
            _outer = magnitude;
        }
        else
        {
            _outer *= MathF.Exp(OuterStep * ((magnitude > _outer ? 1 : 0) - (1 - OuterQuantile)) / (1 - OuterQuantile));
        }

        var scaled = _outer > 0 ? centre / _outer * 3 : 0;
        var decided = TetraSymbols.IdealLevel(scaled);
        // The centre follows what is left once the decided level is taken away, so it is not pulled by data
        // that dwells on one side, such as M17's end-of-transmission marker.
        _offset += OffsetGain * (centre - decided * _outer / 3);
        return decided;
    }
}
