namespace Selrovel.Simulation;

/// <summary>a ground emitter: a tone whose amplitude follows a speech envelope</summary>
public sealed record AmEmitter : Emitter
{
	/// <param name="Depth">0 at pause level, 1 going to silence</param>
	public AmEmitter(long FrequencyHz, double LevelDbfs, double Depth, double ToneHz) : base(FrequencyHz, LevelDbfs)
	{
		// Depth is stored as given; nothing here limits it to 0 through 1.
		this.Depth = Depth;
		this.ToneHz = ToneHz;
	}

	/// <summary>0 at pause level, 1 going to silence</summary>
	public double Depth { get; init; }

	/// <summary>the carrier's offset from the emitter's frequency, in Hz</summary>
	public double ToneHz { get; init; }

	/// <summary>the spoken text as an envelope</summary>
	public AudioClip Audio { get; init; }

	/// <summary>
	/// Audio has no constructor parameter, so it is left out and only the four positional values
	/// come back.
	/// </summary>
	public void Deconstruct(out long FrequencyHz, out double LevelDbfs, out double Depth, out double ToneHz)
	{
		FrequencyHz = this.FrequencyHz;
		LevelDbfs = this.LevelDbfs;
		Depth = this.Depth;
		ToneHz = this.ToneHz;
	}
}
