namespace Selrovel.Dsp.Digital.Dmr;

/// <summary>Embedded-signalling extraction.</summary>
/// <remarks>ETSI TS 102 361-1.</remarks>
public static class EmbeddedSignalling
{
    /// <summary>Bits a burst's embedded-signalling field carries.</summary>
    public const int FragmentBits = 32;

    /// <summary>Link Control bits a row carries: 11 in rows 0 and 1, 10 from row 2 on.</summary>
    static int LcBitsInRow(int row) => row >= 2 ? 10 : 11;
}
