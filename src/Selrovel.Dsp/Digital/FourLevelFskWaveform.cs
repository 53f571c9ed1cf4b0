namespace Selrovel.Dsp.Digital;

/// <summary>
/// The instantaneous frequency of a four-level FSK transmitter (DMR, P25, NXDN, dPMR, M17, and D-STAR sent as
/// its two outer levels) — the inverse of <see cref="FourLevelFskSymbols"/>, used to synthesise a test signal.
/// Each symbol moves the frequency to a third of the outer deviation per level (+3 the outer deviation, +1 a
/// third of it, and so on), shaped with a raised cosine so the frequency passes each level at its symbol's
/// centre, <see cref="SpanSymbols"/> symbols either side.
/// </summary>
public static class FourLevelFskWaveform
{
    public const int SpanSymbols = 8;

    /// <summary>The raised cosine at offset <paramref name="t"/> in symbol periods: 1 at 0, 0 at every other
    /// whole symbol.</summary>
    public static double Pulse(double t, double alpha)
    {
        // Both factors are 0/0 somewhere; these are their limits.
        var sinc = Math.Abs(t) < 1e-9 ? 1 : Math.Sin(Math.PI * t) / (Math.PI * t);
        var denominator = 1 - 4 * alpha * alpha * t * t;
        var taper = Math.Abs(denominator) < 1e-9 ? Math.PI / 4 : Math.Cos(Math.PI * alpha * t) / denominator;
        return sinc * taper;
    }

    /// <summary>
    /// Modulate <paramref name="symbols"/> (+3, +1, -1, -3), returning the instantaneous frequency in Hz at
    /// <paramref name="sampleRate"/>, symbol <c>i</c> centred on sample <c>(i + 1/2)</c> symbol periods in,
    /// so the output is exactly as long as the symbols last.
    /// </summary>
    /// <param name="outerDeviationHz">The frequency of a +3 symbol.</param>
    /// <param name="offsetHz">A carrier offset added to the whole waveform.</param>
    /// <param name="rollOff">The raised cosine's roll-off, 0.2 for the ETSI and TIA four-level modes.</param>
    public static float[] Frequency(ReadOnlySpan<sbyte> symbols, int symbolRate, int sampleRate,
        double outerDeviationHz, double offsetHz, double rollOff)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(symbolRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        var samplesPerSymbol = (double)sampleRate / symbolRate;
        var length = (int)Math.Ceiling(symbols.Length * samplesPerSymbol);
        var frequency = new double[length];
        var reach = (int)Math.Ceiling(SpanSymbols * samplesPerSymbol);
        // With a whole number of samples per symbol every symbol sits the same way on the sample grid, so
        // the pulse is worked out once.
        var whole = sampleRate % symbolRate == 0;
        var shared = whole ? PulseTable(0.5 * samplesPerSymbol % 1, samplesPerSymbol, reach, rollOff) : null;
        for (var i = 0; i < symbols.Length; i++)
        {
            if (symbols[i] == 0) continue;
            var centre = (i + 0.5) * samplesPerSymbol;
            var first = (int)Math.Floor(centre) - reach;
            var pulse = shared ?? PulseTable(centre % 1, samplesPerSymbol, reach, rollOff);
            var level = symbols[i] * outerDeviationHz / 3;
            for (var k = 0; k < pulse.Length; k++)
            {
                var s = first + k;
                if (s >= 0 && s < length) frequency[s] += level * pulse[k];
            }
        }

        var output = new float[length];
        for (var s = 0; s < length; s++) output[s] = (float)(frequency[s] + offsetHz);
        return output;
    }

    /// <summary>The pulse at the samples <paramref name="reach"/> either side of a centre that sits
    /// <paramref name="fraction"/> of a sample past a whole one.</summary>
    private static double[] PulseTable(double fraction, double samplesPerSymbol, int reach, double rollOff)
    {
        var table = new double[2 * reach + 1];
        for (var k = 0; k < table.Length; k++)
        {
            table[k] = Pulse((k - reach - fraction) / samplesPerSymbol, rollOff);
        }

        return table;
    }
}
