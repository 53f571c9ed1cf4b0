/*
 * Immutable single-precision complex value with record-struct value equality, component-wise
 * arithmetic and polar helpers.
 */
namespace Selrovel.Dsp;

/// <summary>A packed single-precision interleaved I/Q sample.</summary>
public readonly record struct ComplexF(float Re, float Im)
{
    public float MagnitudeSquared => Re * Re + Im * Im;

    public float Magnitude => MathF.Sqrt(MagnitudeSquared);

    /// <summary>
    /// Returns the angle in radians, in the range -π to π, as produced by Atan2.
    /// </summary>
    public float Phase => MathF.Atan2(Im, Re);

    public static ComplexF FromPolar(float magnitude, float phase)
    {
        var (sin, cos) = MathF.SinCos(phase);
        return new ComplexF(magnitude * cos, magnitude * sin);
    }

    public ComplexF Conjugate() => new(Re, -Im);

    public static ComplexF operator +(ComplexF left, ComplexF right)
        => new(left.Re + right.Re, left.Im + right.Im);

    public static ComplexF operator -(ComplexF left, ComplexF right)
        => new(left.Re - right.Re, left.Im - right.Im);

    /// <summary>
    /// Standard complex product: (a + bi)(c + di) = (ac - bd) + (ad + bc)i.
    /// </summary>
    public static ComplexF operator *(ComplexF left, ComplexF right)
        => new(
            left.Re * right.Re - left.Im * right.Im,
            left.Re * right.Im + left.Im * right.Re);

    public static ComplexF operator *(ComplexF value, float scale)
        => new(value.Re * scale, value.Im * scale);
}
