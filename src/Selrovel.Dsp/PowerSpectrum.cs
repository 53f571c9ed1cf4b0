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

    /// <summary>
    /// The power of each bin of a Hann-windowed block, from the transform of the same block
    /// taken without a window: windowing in time is, in frequency, the circular three-tap
    /// convolution −¼, ½, −¼.
    /// </summary>
    /// <param name="spectrum">The transform of the unwindowed block, bin 0 first.</param>
    /// <param name="power">One power per bin, in the same order.</param>
    public static void FromUnwindowed(ReadOnlySpan<ComplexF> spectrum, Span<float> power)
    {
        if (power.Length != spectrum.Length)
            throw new ArgumentException("The power buffer does not match the spectrum.", nameof(power));

        int last = spectrum.Length - 1;
        for (int bin = 0; bin <= last; bin++)
        {
            ComplexF below = spectrum[bin == 0 ? last : bin - 1];
            ComplexF above = spectrum[bin == last ? 0 : bin + 1];
            ComplexF windowed = spectrum[bin] * 0.5f - (below + above) * 0.25f;
            power[bin] = windowed.MagnitudeSquared;
        }
    }
}
