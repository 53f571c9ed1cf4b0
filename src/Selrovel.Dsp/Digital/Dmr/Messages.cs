namespace Selrovel.Dsp.Digital.Dmr;

/// <summary>One voice call: when, where, and between whom.</summary>
public readonly record struct DmrCall(int Channel, int ColourCode, bool Group, int Destination, int Source, bool Encrypted, bool Emergency, bool Ended);

/// <summary>One control channel message, reduced to what a monitor shows.</summary>
public readonly record struct DmrCsbk(int Opcode, int FeatureSet, int Target, int Source, bool Group);

/// <summary>A trunked system's identity, as broadcast.</summary>
public readonly record struct DmrSystem(int Model, int Net, int Site, int Par, int Version, bool Registration);
