namespace Selrovel.Simulation;

using Selrovel.Devices;

/// <summary>configures a <see cref="ISimulatedReceiver">simulated receiver</see></summary>
public sealed record SimulatedReceiverOptions
{
	/// <summary>what <see cref="IReceiver.Info" /> reports</summary>
	public ReceiverInfo Info { get; init; } = new("simulated", "Simulated receiver", "");

	/// <summary>what <see cref="IReceiver.Capabilities" /> reports</summary>
	public ReceiverCapabilities Capabilities { get; init; } = new(
		new(0, 6_000_000_000),
		[250_000, 1_024_000, 2_048_000, 2_400_000, 10_000_000, 20_000_000]);

	/// <summary>centre frequency before the first retune</summary>
	public long InitialCenterFrequencyHz { get; init; } = 100_000_000;

	/// <summary>sample rate before the first <see cref="IReceiver.Restart" /></summary>
	public int InitialSampleRateHz { get; init; } = 2_400_000;

	/// <summary>the default used when a read or transmit is given no deadline of its own</summary>
	public static TimeSpan DefaultReadTimeout { get; } = TimeSpan.FromSeconds(5);

	/// <summary>how long after <see cref="IReceiver.Retune" /> returns the samples are still the old frequency</summary>
	public TimeSpan RetuneSettleTime { get; init; } = TimeSpan.Zero;

	/// <summary>the duration <see cref="IReceiver.RetuneSettleTime" /> reports — null for a device that reports nothing</summary>
	/// <remarks>
	/// Separate from <see cref="RetuneSettleTime" /> so that a device can report a settle time other than the one it
	/// actually has.
	/// </remarks>
	public TimeSpan? ReportedRetuneSettleTime { get; init; }

	/// <summary>how the capture differs from an ideal one</summary>
	public ReceiverPersonality Personality { get; init; } = new();

	/// <summary>how far this receiver's clock is from ideal, in parts per million</summary>
	public double CrystalErrorPpm { get; init; }

	/// <summary>whether the simulation paces itself against the wall clock through <see cref="Wait" /></summary>
	public bool RealTime { get; init; }

	/// <summary>what goes wrong, and when</summary>
	public IReadOnlyList<ReceiverFault> Faults { get; init; } = [];

	/// <summary>the deadline given to a read or transmit that names none</summary>
	public TimeSpan ReadTimeout { get; init; } = DefaultReadTimeout;

	/// <summary>how the device paces one send against the next</summary>
	public Action<TimeSpan> Wait { get; init; } = Thread.Sleep;

	/// <summary>the clock reads and transmits are deadlined against</summary>
	public TimeProvider Time { get; init; } = TimeProvider.System;
}
