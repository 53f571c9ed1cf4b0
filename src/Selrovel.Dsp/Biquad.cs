/*
 * Filters a signal with a second-order section, either one double sample at a time or a float
 * buffer in place. LowPass and HighPass check the corner through Prototype and build coefficients
 * that are normalised by a0. Next and Process share the two delay values, so successive calls on
 * one instance continue the same signal.
 */
namespace Selrovel.Dsp;

/// <summary>
/// A second-order section, direct form II transposed, with coefficients from the Audio EQ
/// Cookbook (Butterworth, Q = 1/sqrt(2)).
/// </summary>
public sealed class Biquad
{
    private readonly double _b0, _b1, _b2, _a1, _a2;
    private double _z1, _z2;

    private Biquad(double b0, double b1, double b2, double a0, double a1, double a2)
    {
        // Dividing by a0 makes the leading feedback coefficient one, so it drops out of the
        // update. For example, a 12 kHz low-pass at 48 kHz gives b = (0.5, 1, 0.5) and a0 ≈
        // 1.7071, so b0 ≈ 0.2929.
        _b0 = b0 / a0; _b1 = b1 / a0; _b2 = b2 / a0;
        _a1 = a1 / a0; _a2 = a2 / a0;
    }

    public static Biquad LowPass(double sampleRate, double cornerHz)
    {
        var (cos, q) = Prototype(sampleRate, cornerHz);
        double b1 = 1 - cos;
        return new((1 - cos) / 2, b1, (1 - cos) / 2, 1 + q, -2 * cos, 1 - q);
    }

    public static Biquad HighPass(double sampleRate, double cornerHz)
    {
        var (cos, q) = Prototype(sampleRate, cornerHz);
        double b1 = -(1 + cos);
        return new((1 + cos) / 2, b1, (1 + cos) / 2, 1 + q, -2 * cos, 1 - q);
    }

    public double Next(double input)
    {
        double output = _b0 * input + _z1;
        _z1 = _b1 * input - _a1 * output + _z2;
        _z2 = _b2 * input - _a2 * output;
        return output;
    }

    public void Process(Span<float> buffer)
    {
        // The state is read once and stored back after the loop, so the next call continues from
        // this buffer's last sample; each output is rounded to float only when written.
        double z1 = _z1, z2 = _z2;
        for (int i = 0; i < buffer.Length; ++i)
        {
            double input = buffer[i];
            double output = _b0 * input + z1;
            z1 = _b1 * input - _a1 * output + z2;
            z2 = _b2 * input - _a2 * output;
            buffer[i] = (float)output;
        }
        _z1 = z1;
        _z2 = z2;
    }

    private static (double Cos, double Q) Prototype(double sampleRate, double cornerHz)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        if (cornerHz <= 0 || cornerHz >= sampleRate / 2)
            throw new ArgumentOutOfRangeException(nameof(cornerHz), cornerHz,
                "The corner must be between 0 and half the sample rate.");
        var (sin, cos) = Math.SinCos(2 * Math.PI * cornerHz / sampleRate);
        // sin/√2 equals sin(ω)/(2Q) for Q = 1/√2.
        return (cos, sin / Math.Sqrt(2));
    }
}
