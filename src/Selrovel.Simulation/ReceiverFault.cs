namespace Selrovel.Simulation;

/// <summary>what goes wrong with a simulated receiver, and when</summary>
public abstract record ReceiverFault
{
	/// <param name="AtSeconds">how far into the stream the fault takes effect</param>
	protected ReceiverFault(double AtSeconds)
	{
		// The time is kept as given; nothing here rejects a negative or non-finite value.
		this.AtSeconds = AtSeconds;
	}

	/// <summary>how far into the stream the fault takes effect</summary>
	public double AtSeconds { get; init; }

	public void Deconstruct(out double AtSeconds)
	{
		AtSeconds = this.AtSeconds;
	}
}
