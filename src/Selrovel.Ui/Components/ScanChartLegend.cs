using System.Globalization;

namespace Selrovel.Ui.Components;

/// <summary>
/// What the screen paints a state's swatch with, kept in one place so every chart
/// shows its states the same way.
/// </summary>
public static class ScanChartLegend
{
    /// <summary>
    /// Dash over the swatch field, then an optional cap above it, over the chart's
    /// surface (<paramref name="background"/>): the swatch is a miniature of the thing.
    /// </summary>
    public static string SwatchStyle(string color, ScanChartCue cue, string background)
    {
        ArgumentNullException.ThrowIfNull(cue);

        // Only a two-entry dash is drawn. For example, Dash [3,2] paints colour from 0 to 3px and
        // transparent from 3 to 5px, repeating every 5px. Solid's empty list gets the plain
        // colour.
        var field = cue.Dash.Count == 2
            // CSS takes one constant repeat distance, so the dash is drawn span by span.
            ? string.Create(CultureInfo.InvariantCulture,
              $"repeating-linear-gradient(to top,{color} 0 {cue.Dash[0]}px," +
              $"transparent {cue.Dash[0]}px {cue.Dash[0] + cue.Dash[1]}px)")
            // Solid, or any dash the swatch cannot carry.
            : color;

        // With no cap, CapGap and CapColor are ignored.
        if (cue.Cap == 0)
        {
            return "background:" + field;
        }

        // A gap between the cap and the field, painted in the chart's surface colour.
        var gap = cue.CapGap == 0
            ? string.Empty
            : FormattableString.Invariant($"{background} {cue.Cap}px {cue.Cap + cue.CapGap}px,");
        var cap = cue.CapColor ?? color;

        // The cap gradient comes first, so it is painted over the field. Below Cap+CapGap it is
        // transparent and the field shows through. For example, Cap 2 and CapGap 1 give cap 0–2px,
        // surface 2–3px, and field from 3px.
        return string.Create(CultureInfo.InvariantCulture,
            $"background:linear-gradient(to bottom,{cap} 0 {cue.Cap}px,{gap}" +
            $"transparent {cue.Cap + cue.CapGap}px),{field}");
    }

    /// <summary>
    /// The chart's level line as a swatch: a thin band of the colour across the
    /// middle of the field.
    /// </summary>
    public static string LineStyle(string color, string background) =>
        $"background:linear-gradient(to bottom,{background} 0 45%," +
        $"{color} 45% 55%,{background} 55%)";

    /// <summary>
    /// A gap's hatching: the hatch colour and spacing over the gap's colour.
    /// </summary>
    public static string HatchStyle(ScanChartGap gap)
    {
        ArgumentNullException.ThrowIfNull(gap);

        // A 1px hatch line repeats every HatchSpacing px.
        return string.Create(CultureInfo.InvariantCulture,
            $"background:repeating-linear-gradient(135deg,{gap.HatchColor} 0 1px,{gap.Color} 1px {gap.HatchSpacing}px)");
    }
}
