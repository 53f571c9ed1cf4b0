namespace Selrovel.Dsp.Digital.P25;

/// <summary>The alias-resolvable facts of a P25 call (P25 header and link control).</summary>
public readonly record struct P25Call(int Nac, bool Group, int Destination, int Source, int Algorithm,
    int KeyId, bool Emergency, bool Ended)
{
    /// <summary>True/false once an encryption fact has been decoded; null while still unknown.</summary>
    public bool? Encrypted { get; init; }
}
