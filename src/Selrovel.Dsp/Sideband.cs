namespace Selrovel.Dsp;

/// <summary>Which sideband a single-sideband signal occupies.</summary>
public enum Sideband
{
    /// <summary>Upper sideband.</summary>
    Upper = 0,

    /// <summary>Lower sideband.</summary>
    Lower = 1,
}
