namespace Selrovel.Dsp;

/// <summary>
/// The peak of I/Q samples against the converter's full scale of ±1 on each component, which
/// is where a receiver clips.
/// </summary>
public static class PeakLevel
{
    /// <summary>The largest |I| or |Q| among the samples; 0 for none.</summary>
    public static float Of(ReadOnlySpan<ComplexF> samples)
    {
        float peak = 0;
        foreach (ComplexF sample in samples)
            peak = Math.Max(peak, Math.Max(Math.Abs(sample.Re), Math.Abs(sample.Im)));
        return peak;
    }

    /// <summary>A peak in dB relative to full scale; a peak of 0 is −∞.</summary>
    public static double ToDbfs(float peak) => 20 * Math.Log10(peak);
}
