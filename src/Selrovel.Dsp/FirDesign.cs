namespace Selrovel.Dsp;

/// <summary>
/// Kaiser-windowed sinc design for the audio chain's low-pass filters.
/// </summary>
public static class FirDesign
{
    /// <summary>
    /// A Kaiser window of the given length and β, one at its centre.
    /// </summary>
    public static double[] KaiserWindow(int length, double beta)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(length, 1);
        ArgumentOutOfRangeException.ThrowIfNegative(beta);
        var window = new double[length];
        if (length == 1)
        {
            window[0] = 1;
            return window;
        }
        // Dividing by I0(β) makes the centre exactly 1; the ends come out as 1/I0(β).
        double normaliser = BesselI0(beta);
        for (int n = 0; n < length; ++n)
        {
            double position = 2 * n / (double)(length - 1) - 1;
            // Max(0, ...) keeps rounding from sending 1 − p² slightly negative into Sqrt.
            window[n] = BesselI0(beta * Math.Sqrt(Math.Max(0, 1 - position * position))) / normaliser;
        }
        return window;
    }

    public static double[] LowPass(int tapCount, double cutoff, double kaiserBeta)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(tapCount, 1);
        if (cutoff is not (> 0 and < 0.5))
            throw new ArgumentOutOfRangeException(nameof(cutoff), cutoff,
                "Cut-off must be between 0 and 0.5 cycles per sample, exclusive.");

        double[] taps = KaiserWindow(tapCount, kaiserBeta);
        // With an even tap count the centre falls between two taps, for example 1.5 for 4 taps.
        double centre = (tapCount - 1) / 2.0;
        double sum = 0;
        for (int n = 0; n < tapCount; ++n)
        {
            taps[n] *= 2 * cutoff * Sinc(2 * cutoff * (n - centre));
            sum += taps[n];
        }
        // Normalised so the taps sum to one, giving unit gain at DC.
        for (int n = 0; n < tapCount; ++n)
            taps[n] /= sum;
        return taps;
    }

    /// <summary>
    /// The windowed-sinc length and Kaiser β for stopband attenuation
    /// <paramref name="attenuationDb"/> at normalised transition width
    /// <paramref name="transitionWidth"/> (cycles per sample), from Kaiser's formulas. The
    /// length is rounded up to odd, so the design has a centre tap.
    /// </summary>
    public static (int Length, double Beta) KaiserOrder(double attenuationDb, double transitionWidth)
    {
        // Keeps the length formula's numerator positive, so the length is at least 3.
        ArgumentOutOfRangeException.ThrowIfLessThan(attenuationDb, 8);
        if (transitionWidth is not (> 0 and < 0.5))
            throw new ArgumentOutOfRangeException(nameof(transitionWidth), transitionWidth,
                "Transition width must be between 0 and 0.5 cycles per sample, exclusive.");

        // For example, 60 dB gives β = 0.1102 × 51.3 ≈ 5.65. Below 21 dB β is 0, a rectangular
        // window.
        double beta = attenuationDb > 50
            ? 0.1102 * (attenuationDb - 8.7)
            : attenuationDb > 21
                ? 0.5842 * Math.Pow(attenuationDb - 21, 0.4) + 0.07886 * (attenuationDb - 21)
                : 0;
        double normalisedWidth = transitionWidth / 0.5;
        // Worked example for 60 dB at width 0.05: 52.05 / (2.285π·0.1) + 1 ≈ 73.5, which rounds up
        // to 74, then to odd 75.
        int length = (int)Math.Ceiling((attenuationDb - 7.95) / (2.285 * Math.PI * normalisedWidth) + 1);
        return (length % 2 == 1 ? length : length + 1, beta);
    }

    private static double Sinc(double x)
    {
        // The limit at zero, which avoids 0/0.
        if (x == 0)
            return 1;
        double angle = Math.PI * x;
        return Math.Sin(angle) / angle;
    }

    /// <summary>
    /// The zeroth-order modified Bessel function of the first kind, the Kaiser window's
    /// normaliser and weight function.
    /// </summary>
    private static double BesselI0(double x)
    {
        // Power series: each term is the last times (x/2)² / k², summed until it no
        // longer changes the total.
        double x2 = x * x / 4, term = 1, sum = 1;
        for (int k = 1; k < 500; ++k)
        {
            term *= x2 / ((double)k * k);
            sum += term;
            // Stops once a term falls below double precision relative to the sum; the 500 cap
            // bounds the loop.
            if (term < sum * 1e-17)
                break;
        }
        return sum;
    }
}
