namespace Selrovel.Ui.State;

/// <summary>
/// One kind of receiver the connection screen knows about: how many are plugged in, whether its driver is installed,
/// how many were offered and how many are on the list, how many of those had no USB driver, and the library problem
/// met while loading it, if any. Immutable.
/// </summary>
public sealed record ReceiverSurvey(
    string Kind, int? PluggedIn, bool DriverInstalled, int Offered, int OnList, int NoUsbDriver = 0,
    LibraryProblem? Library = null);
