using System.Globalization;

namespace Selrovel.Ui.Components;

/// <summary>Renders and reads a frequency in Hz as the fields show it.</summary>
/// <remarks>
/// Kept separate from <see cref="FrequencyField"/> so the round trip can be tested
/// without standing up the component.
/// </remarks>
internal static class FrequencyText
{
    public const double Mhz = 1e6;
    public const double Khz = 1e3;

    private const NumberStyles Plain = NumberStyles.AllowDecimalPoint | NumberStyles.AllowLeadingWhite
        | NumberStyles.AllowTrailingWhite;

    /// <summary>
    /// At most six decimals, with trailing zeros dropped: 145500000 Hz in Mhz shows as "145.5".
    /// </summary>
    public static string Show(long hz, double unit) =>
        (hz / unit).ToString("0.######", CultureInfo.CurrentCulture);

    public static bool TryRead(string text, double unit, out long hz)
    {
        // Invariant culture is the fallback, so "145.5" still reads where the decimal mark is a
        // comma.
        bool valid = double.TryParse(text, Plain, CultureInfo.CurrentCulture, out double value)
            || double.TryParse(text, Plain, CultureInfo.InvariantCulture, out value);
        hz = valid && value >= 0 && value * unit < long.MaxValue / 2 ? (long)Math.Round(value * unit) : 0;
        return valid && value >= 0;
    }
}
