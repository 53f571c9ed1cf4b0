namespace Selrovel.Ui.State;

/// <summary>
/// The kind of receiver a new receiver tab opens, with the host and port a network source is reached at.
/// </summary>
public sealed record NewReceiver(string Kind, string Host = "", int Port = 0)
{
	/// <summary>
	/// The values Kind holds; Host and Port default to empty and zero when not given.
	/// </summary>
	public const string RtlTcp = "rtltcp", RtlSdr = "rtlusb", Demo = "demo", DigitalDemo = "digitaldemo", Airspy = "airspy", HackRf = "hackrf", BladeRf = "bladerf", Fobos = "fobos", Sdrplay = "sdrplay", AirspyHf = "airspyhf", HydraSdr = "hydrasdr";
}
