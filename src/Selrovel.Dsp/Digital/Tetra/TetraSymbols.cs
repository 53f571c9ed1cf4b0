namespace Selrovel.Dsp.Digital.Tetra;

/// <summary>
/// Turns the TETRA discriminator output into pi/4-DQPSK symbols — phase steps of +pi/4, +3pi/4, -pi/4 and
/// -3pi/4 — read at whichever of eight candidate sampling clocks has the decisions nearest their ideal levels.
/// </summary>
public sealed class TetraSymbols
{
	private const int Clocks = 8;
	private const int LearningSymbols = 48;
	private const int ChoosingSymbols = 64;
	private const double OuterTrackerSymbols = 50;
	private const float ErrorDecay = 0.05f, OffsetGain = 0.01f, EyeDecay = 0.02f;
	private const float SwitchBelow = 0.7f, Confident = 0.5f;
	private readonly double _samplesPerSymbol;
	private readonly float _minimumOuter, _outerDecay;
	private double _phase, _previousPhase;
	private long _sample;
	private int _learnt, _chosen, _believed;
	private float _outer, _offset;
	private readonly double[] _nextInstant = new double[Clocks];
	private readonly double[] _lastPhaseAt = new double[Clocks];
	private readonly bool[] _hasLast = new bool[Clocks];
	private readonly float[] _error = new float[Clocks];
	private readonly float[] _learning = new float[LearningSymbols];

	/// <summary>The running mean distance of the decisions from their ideal levels.</summary>
	public float Eye { get; private set; } = 1;

	public TetraSymbols(double sampleRate)
	{
		// Fewer than two samples per symbol would leave some clocks with no sample between
		// instants.
		ArgumentOutOfRangeException.ThrowIfLessThan(sampleRate, 2.0 * TetraDecoder.SymbolRate);
		_samplesPerSymbol = sampleRate / TetraDecoder.SymbolRate;
		_outerDecay = (float)Math.Exp(-1 / OuterTrackerSymbols);
		_minimumOuter = (float)(0.4 * _samplesPerSymbol);
		// The eight clocks are spread evenly over one symbol period, each 1/8 period later than
		// the one before.
		for (var i = 0; i < Clocks; i++) _nextInstant[i] = (i + 1) * _samplesPerSymbol / Clocks;
		Array.Fill(_error, 1f);
	}

	public float Outer => _outer;
	public float Offset => _offset;
	public int Believed => _believed;
	public bool HasSignal => _outer >= _minimumOuter;

	/// <summary>The most TETRA symbols <paramref name="samples"/> worth of audio can hold, with margin.</summary>
	public static int MaxSymbols(int samples, double sampleRate) =>
		(int)Math.Ceiling(samples * (double)TetraDecoder.SymbolRate / sampleRate) + 2;

	/// <summary>
	/// Turn one block of discriminator output into levels, written into <paramref name="symbols"/> as
	/// <c>-3</c> (<c>-3pi/4</c>), <c>-1</c> (<c>-pi/4</c>), <c>1</c> (<c>+pi/4</c>) and <c>3</c>
	/// (<c>+3pi/4</c>); returns how many were written.
	/// </summary>
	public int Process(ReadOnlySpan<float> discriminator, Span<sbyte> symbols)
	{
		var written = 0;
		foreach (var f in discriminator)
		{
			_previousPhase = _phase;
			_phase += f;
			var from = _sample + 1;
			for (var i = 0; i < Clocks; i++)
			{
				if (from < _nextInstant[i]) continue;
				var instant = _nextInstant[i];
				_nextInstant[i] = instant + _samplesPerSymbol;
				// Interpolates the integrated phase linearly between the previous and current
				// sample.
				var atInstant = _previousPhase + (instant - _sample) * (_phase - _previousPhase);
				var current = (float)(atInstant - _lastPhaseAt[i]);
				_lastPhaseAt[i] = atInstant;
				// The first instant of each clock only records a phase reference; a step needs
				// two.
				if (!_hasLast[i])
				{
					_hasLast[i] = true;
					continue;
				}

				if (_learnt < LearningSymbols)
				{
					if (i == 0)
					{
						_learning[_learnt++] = Math.Abs(current);
						if (_learnt == LearningSymbols)
						{
							Array.Sort(_learning);
							// Taken from clock 0 alone, before any clock is chosen; the 75th
							// percentile of 48 sorted magnitudes approximates the outer level.
							_outer = _learning[/* the 75th percentile */ 36];
							// A silent start gives no level to scale by, so learning begins again.
							if (_outer <= 0) _learnt = 0;
						}
					}

					continue;
				}

				// Steps of +-pi/4 and +-3pi/4 are congruent modulo 2pi, so deviations are wrapped
				// by 8/3 of the outer level; with outer 0.75 that is 2.
				var quantum = _outer * 8 / 3;
				var deviation = current - _offset;
				var residual = deviation - quantum * MathF.Round(deviation / quantum);
				// Scaled so the ideal levels fall at -3, -1, 1 and 3.
				var scaled = residual / _outer * 3;
				var decided = IdealLevel(scaled);
				var distance = Math.Min(1f, Math.Abs(scaled - decided));
				_error[i] += ErrorDecay * (distance - _error[i]);
				if (_chosen < ChoosingSymbols)
				{
					// The clock is picked once, when clock 0 has made 64 decisions after learning.
					if (i == 0 && ++_chosen == ChoosingSymbols) _believed = Array.IndexOf(_error, _error.Min());
					continue;
				}

				if (i != _believed) continue;
				// Only confident decisions adapt the outer level and offset, so noise does not
				// drag them.
				if (distance < Confident)
				{
					var magnitude = Math.Abs(residual);
					// An inner decision sits at a third of the outer level, so it is tripled to
					// estimate the same quantity.
					var extremity = decided is -3 or 3 ? magnitude : magnitude * 3f;
					_outer += (1 - _outerDecay) * (extremity - _outer);
					_offset += OffsetGain * (residual - decided * _outer / 3f);
				}

				Eye += EyeDecay * (distance - Eye);
				// Symbols are dropped silently when the output span is full or the outer level is
				// below 0.4 of a symbol period in samples.
				if (HasSignal && written < symbols.Length) symbols[written++] = decided;
				var kept = _believed;
				for (var j = 0; j < Clocks; j++)
				{
					// Another clock must have under 70% of the believed clock's error to take
					// over, so near ties do not flap.
					if (_error[j] < _error[kept] * SwitchBelow) kept = j;
				}

				_believed = kept;
			}

			_sample++;
		}

		return written;
	}

	/// <summary>The level nearest a scaled deviation: -3, -1, 1 or 3.</summary>
	internal static sbyte IdealLevel(float scaled) => scaled switch
	{
		> 2f => 3,
		> 0f => 1,
		> -2f => -1,
		_ => -3,
	};
}
