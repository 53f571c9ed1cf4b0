namespace Selrovel.Dsp.Digital.Tetra;

/// <summary>
/// The 18 kHz pi/4-DQPSK waveform a TETRA base station transmits — the inverse of
/// <see cref="TetraSymbols"/>, used to synthesise a test signal. Each symbol's phase step is one of pi/4,
/// 3pi/4, -pi/4 and -3pi/4, shaped with a square-root raised cosine rolled off 35%, eight symbols either side.
/// </summary>
public static class TetraWaveform
{
	public const double RollOff = 0.35;
	public const int SpanSymbols = 8;

	/// <summary>The root raised cosine at offset <paramref name="t"/> in symbol periods.</summary>
	public static double Pulse(double t, double alpha = RollOff)
	{
		const double pi = Math.PI;
		// The general formula is 0/0 at t = 0; this is its limit.
		if (Math.Abs(t) < 1e-9) return 1 - alpha + 4 * alpha / pi;
		var limit = 1 / (4 * alpha);
		// The denominator vanishes at |t| = 1/(4 alpha), about 0.714 symbols for alpha 0.35; this
		// is the limit there.
		if (Math.Abs(Math.Abs(t) - limit) < 1e-9)
		{
			return alpha / Math.Sqrt(2) *
				((1 + 2 / pi) * Math.Sin(pi / (4 * alpha)) + (1 - 2 / pi) * Math.Cos(pi / (4 * alpha)));
		}

		var x = pi * t;
		return (Math.Sin(x * (1 - alpha)) + 4 * alpha * t * Math.Cos(x * (1 + alpha))) /
			(x * (1 - 16 * alpha * alpha * t * t));
	}

	/// <summary>The phase step a symbol level maps to, radians: <c>3</c> 3pi/4, <c>1</c> pi/4, <c>-1</c> -pi/4, anything else -3pi/4.</summary>
	public static double Transition(sbyte symbol) => symbol switch
	{
		3 => 3 * Math.PI / 4,
		1 => Math.PI / 4,
		-1 => -Math.PI / 4,
		_ => -3 * Math.PI / 4,
	};

	/// <summary>
	/// Modulate <paramref name="symbols"/> at 18 ksym/s, returning the instantaneous frequency in Hz of the
	/// shaped baseband, the first symbol centred <see cref="SpanSymbols"/> symbols in.
	/// </summary>
	public static float[] Frequency(ReadOnlySpan<sbyte> symbols, double sampleRate, double alpha = RollOff)
	{
		var samplesPerSymbol = sampleRate / TetraDecoder.SymbolRate;
		// Eight symbols of pulse tail are left on each side so every pulse fits.
		var length = (int)Math.Ceiling((symbols.Length + 2 * SpanSymbols) * samplesPerSymbol);
		var real = new double[length];
		var imaginary = new double[length];
		double phase = 0;
		for (var i = 0; i < symbols.Length; i++)
		{
			phase += Transition(symbols[i]);
			var (cos, sin) = (Math.Cos(phase), Math.Sin(phase));
			var centre = (i + SpanSymbols) * samplesPerSymbol;
			var first = (int)Math.Ceiling(centre - SpanSymbols * samplesPerSymbol);
			var last = (int)Math.Floor(centre + SpanSymbols * samplesPerSymbol);
			for (var s = Math.Max(0, first); s <= Math.Min(length - 1, last); s++)
			{
				var weight = Pulse((s - centre) / samplesPerSymbol, alpha);
				real[s] += cos * weight;
				imaginary[s] += sin * weight;
			}
		}

		var frequency = new float[length];
		// Sample 0 has no predecessor and stays at zero frequency.
		for (var s = 1; s < length; s++)
		{
			var cross = real[s] * real[s - 1] + imaginary[s] * imaginary[s - 1];
			var dot = imaginary[s] * real[s - 1] - real[s] * imaginary[s - 1];
			// The angle between successive baseband samples, turned from radians per sample into
			// Hz.
			frequency[s] = (float)(Math.Atan2(dot, cross) * sampleRate / (2 * Math.PI));
		}

		return frequency;
	}
}
