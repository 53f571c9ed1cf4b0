namespace Selrovel.Dsp.Digital.Tetra;

/// <summary>
/// The cell identity a TETRA decoder has learned from the system information it receives, with the timing of
/// the last broadcast block and the main carrier frequency, once one has been decoded.
/// </summary>
public readonly record struct TetraCell(
	int Mcc, int Mnc, int ColourCode, int SystemCode, int Sharing, int Timeslot, int Frame, int Multiframe,
	double MainCarrierMhz);
