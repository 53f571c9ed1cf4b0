namespace Selrovel.Recording;

/// <summary>
/// Everything a transmission knows about itself when it stops, kept with its recording.
/// This is enough to find an external decoder with: the countries, modes and networks
/// lists need the frequency, ICS-gateway identification needs the decode, and the name
/// and band make a number in the catalogue mean something.
/// </summary>
public sealed record RecordingInfo(DateTimeOffset StartedAt, long FrequencyHz, string? Name, string? Band)
{
	/// <summary>
	/// Null and empty both mean no modulation; the description skips either.
	/// </summary>
	public string? Modulation { get; init; } = string.Empty;
	/// <summary>
	/// Zero or less means unknown: no bandwidth or band edges are written.
	/// </summary>
	public int BandwidthHz { get; init; }

	/// <summary>A fixed radio only: which receiver, and what it is called.</summary>
	public int Receiver { get; init; }
	public string ReceiverName { get; init; } = string.Empty;

	public double? CtcssHz { get; init; }
	public int? DcsCode { get; init; }
	/// <summary>
	/// Null or empty means no decode: no SigMF annotation and no suffix on a raw file's name.
	/// </summary>
	public string? Protocol { get; init; }
}
