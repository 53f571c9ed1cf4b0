namespace Selrovel.Dsp;

/// <summary>
/// Power spectrum, the constants meters and scanners are calibrated by.
/// </summary>
public static class PowerSpectrum
{
    /// <summary>
    /// The Hann window's equivalent noise bandwidth, 1.5 bins.
    /// </summary>
    public const float HannNoiseBandwidth = 1.5f;
}
