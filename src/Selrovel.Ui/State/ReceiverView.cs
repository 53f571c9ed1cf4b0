/*
 * An immutable snapshot of one receiver that the UI draws from. It replaces the record's built-in
 * equality so that two snapshots built with fresh but identical lists compare equal. That built-in
 * equality would compare the list properties by reference. Its hash covers only a few of the
 * compared fields.
 */
namespace Selrovel.Ui.State;

/// <summary>
/// What the UI needs to draw one receiver: what it is, what it is doing, whether it is overloaded,
/// and what might be wrong with it.
/// </summary>
public sealed record ReceiverView(
	int Index,
	int ScreenCount,
	int ChannelCount,
	bool IsScanning,
	bool HasFailed,
	double SweepsPerSecond)
{
	public int TuningsNow { get; init; }
	/// <summary>
	/// Defaults to an empty list rather than null, because Equals calls SequenceEqual on it; the
	/// same holds for the other list properties.
	/// </summary>
	public IReadOnlyList<int> TuningsSwept { get; init; } = [];

	// What it is, where it is, how to show it.
	public string Kind { get; init; } = string.Empty;
	public bool IsIqRecording { get; init; }

	// The one we can move: its screen and its own radio.
	public bool CanRetune { get; init; } = true;
	public IReadOnlyList<ReceiverTuningView> Tunings { get; init; } = [];
	public int TuningNow { get; init; } = -1;
	public int IqTuning { get; init; } = -1;
	public int? IqSecondsLeft { get; init; }
	public double IqMegabytes { get; init; }

	// What it is, for the buttons that tell one receiver from another.
	public string Label { get; init; } = string.Empty;
	public string Name { get; init; } = string.Empty;
	public string Address { get; init; } = string.Empty;
	public bool IsSimulated { get; init; }
	public bool IsDigitalDemo { get; init; }
	public int LocalPort { get; init; }

	// How it is tuned.
	public int SampleRateHz { get; init; }
	public int UsableHz { get; init; }
	public IReadOnlyList<int> SampleRatesHz { get; init; } = [];
	public IReadOnlyList<ReceiverSettingView> Settings { get; init; } = [];
	public IReadOnlyList<ReceiverBandView> Bands { get; init; } = [];

	// Is it keeping up?
	public double? PeakDbfs { get; init; }
	public double ScanSpeedMhzPerSecond { get; init; }
	public int? DataRatePercent { get; init; }
	/// <summary>
	/// The lifted comparison is false when DataRatePercent is null, so an unknown rate never
	/// reports loss; 97 gives true and 98 gives false.
	/// </summary>
	public bool IsLosingSamples => DataRatePercent < 98;
	public long SamplesLostByDevice { get; init; }
	public long SamplesLostInBuffer { get; init; }
	public long LastSecondLostByDevice { get; init; }
	public long LastSecondLostInBuffer { get; init; }
	public int? BusyPercent { get; init; }
	public double? GainReducedToDb { get; init; }
	public bool IsOverloaded { get; init; }
	public bool CanFixOverload { get; init; }
	public string Problem { get; init; } = string.Empty;
	public string ProblemSaid { get; init; } = string.Empty;

	public bool IsEnabled { get; init; } = true;

	/// <summary>
	/// Compares every stored property. IsLosingSamples is left out because it follows from
	/// DataRatePercent. The double and nullable double fields use Equals rather than ==, so two NaN
	/// values count as equal. The list properties are compared element by element and in order,
	/// using the elements' own Equals, so the same items in a different order make the snapshots
	/// differ.
	/// </summary>
	public bool Equals(ReceiverView? other) =>
		other is not null &&
		Index == other.Index &&
		ScreenCount == other.ScreenCount &&
		ChannelCount == other.ChannelCount &&
		TuningsNow == other.TuningsNow &&
		IsScanning == other.IsScanning &&
		HasFailed == other.HasFailed &&
		IsEnabled == other.IsEnabled &&
		SweepsPerSecond.Equals(other.SweepsPerSecond) &&
		IsIqRecording == other.IsIqRecording &&
		IqSecondsLeft == other.IqSecondsLeft &&
		IqMegabytes.Equals(other.IqMegabytes) &&
		TuningNow == other.TuningNow &&
		IqTuning == other.IqTuning &&
		Kind == other.Kind &&
		Label == other.Label &&
		Name == other.Name &&
		Address == other.Address &&
		IsSimulated == other.IsSimulated &&
		IsDigitalDemo == other.IsDigitalDemo &&
		LocalPort == other.LocalPort &&
		SampleRateHz == other.SampleRateHz &&
		UsableHz == other.UsableHz &&
		PeakDbfs.Equals(other.PeakDbfs) &&
		ScanSpeedMhzPerSecond.Equals(other.ScanSpeedMhzPerSecond) &&
		DataRatePercent == other.DataRatePercent &&
		BusyPercent == other.BusyPercent &&
		SamplesLostByDevice == other.SamplesLostByDevice &&
		SamplesLostInBuffer == other.SamplesLostInBuffer &&
		LastSecondLostByDevice == other.LastSecondLostByDevice &&
		LastSecondLostInBuffer == other.LastSecondLostInBuffer &&
		GainReducedToDb.Equals(other.GainReducedToDb) &&
		IsOverloaded == other.IsOverloaded &&
		CanFixOverload == other.CanFixOverload &&
		Problem == other.Problem &&
		ProblemSaid == other.ProblemSaid &&
		SampleRatesHz.SequenceEqual(other.SampleRatesHz) &&
		Settings.SequenceEqual(other.Settings) &&
		Bands.SequenceEqual(other.Bands) &&
		Tunings.SequenceEqual(other.Tunings) &&
		CanRetune == other.CanRetune &&
		TuningsSwept.SequenceEqual(other.TuningsSwept);

	/// <summary>
	/// Hashes only a subset of the fields Equals checks. This stays consistent, since equal
	/// snapshots always agree on these fields. Snapshots that differ only in other fields share a
	/// hash but still compare correctly through Equals.
	/// </summary>
	public override int GetHashCode() =>
		HashCode.Combine(Index, ScreenCount, ChannelCount, IsScanning, HasFailed, SweepsPerSecond, SampleRateHz);
}
