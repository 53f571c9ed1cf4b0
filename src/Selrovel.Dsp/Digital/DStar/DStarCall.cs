namespace Selrovel.Dsp.Digital.DStar;

/// <summary>
/// The station callsigns carried in a header, with the header's flags.
/// </summary>
public readonly record struct DStarCall(
    string Own,
    string Suffix,
    string Companion,
    string Departure,
    string Destination,
    // A data stream, not voice
    bool Data,
    // Relayed via a repeater
    bool ViaRepeater,
    bool Urgent,
    int CrcKind,
    // True once the stream has ended
    bool Ended);
