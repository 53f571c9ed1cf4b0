namespace Selrovel.Dsp.Digital.M17;

/// <summary>
/// Who is talking to whom, in what mode, as carried in the link setup frame.
/// </summary>
public readonly record struct M17Call(
    string Destination,
    string Source,
    // Destination 0xFFFFFFFFFFFF
    bool Broadcast,
    // bits 1-2 of TYPE
    int DataType,
    // bits 3-4 of TYPE
    int Encryption,
    // bits 7-10 of TYPE
    int Can,
    // bit0 of TYPE
    bool Stream,
    // True once the stream has ended
    bool Ended);
