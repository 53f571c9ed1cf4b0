namespace Selrovel.Simulation;

using System.Linq;

using Selrovel.Dsp;

/// <summary>a ground emitter that keys the transmitter on and off to send morse code</summary>
public sealed record CwEmitter : Emitter
{
	public CwEmitter(long FrequencyHz, double LevelDbfs, string Text, double WordsPerMinute)
		: base(FrequencyHz, LevelDbfs)
	{
		this.Text = Text;
		this.WordsPerMinute = WordsPerMinute;
	}

	/// <summary>a message, sent again from the start every <see cref="PeriodSeconds"/></summary>
	public string Text { get; init; }

	/// <summary>sending speed — PARIS timing</summary>
	public double WordsPerMinute { get; init; }

	/// <summary>silence between repetitions</summary>
	public double PauseSeconds { get; init; } = 2;

	/// <summary>how far into the period the transmitter's key goes down</summary>
	public double LeadSeconds { get; init; }

	/// <summary>the lead, the message and its pause</summary>
	public double PeriodSeconds =>
		LeadSeconds
		+ MorseCode.Timeline(Text.TrimEnd()).Sum(element => element.Units) * UnitSeconds
		+ PauseSeconds;

	/// <summary>how far the key is down at a time in seconds, from 0 to 1</summary>
	/// <remarks>A 5 ms ramp at each edge of a mark.</remarks>
	public double KeyAt(double seconds)
	{
		var t = seconds % PeriodSeconds;
		var start = LeadSeconds;
		// Trimmed the same way as in PeriodSeconds, so trailing spaces add time to neither.
		foreach (var element in MorseCode.Timeline(Text.TrimEnd()))
		{
			var end = start + element.Units * UnitSeconds;
			if (t < end)
			{
				if (!element.IsOn)
					return 0;
				// The ramps are linear over 5 ms, so a mark shorter than 10 ms never reaches full
				// key; an 8 ms mark peaks at 0.8.
				var rise = (t - start) / 0.005;
				var fall = (end - t) / 0.005;
				return Math.Clamp(Math.Min(rise, fall), 0, 1);
			}

			start = end;
		}

		return 0;
	}

	/// <summary>
	/// PARIS counts 50 units per word, so a unit lasts 60 / (50 × wpm) = 1.2 / wpm seconds, or 60
	/// ms at 20 wpm.
	/// </summary>
	double UnitSeconds => 1.2 / WordsPerMinute;

	public void Deconstruct(out long FrequencyHz, out double LevelDbfs, out string Text, out double WordsPerMinute)
	{
		FrequencyHz = this.FrequencyHz;
		LevelDbfs = this.LevelDbfs;
		Text = this.Text;
		WordsPerMinute = this.WordsPerMinute;
	}
}
