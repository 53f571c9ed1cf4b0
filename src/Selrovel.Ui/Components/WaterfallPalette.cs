namespace Selrovel.Ui.Components;

/// <summary>
/// The colour ramps the display draws with: one step per fixed dB position of
/// the visible range.
/// </summary>
public static class WaterfallPalette
{
    /// <summary>
    /// One colour per 0.25 dB step upward from -5 dB, taken from the ramp at
    /// the position that level has within the visible range; levels outside
    /// the range take the colour of its nearer end.
    /// </summary>
    public static IReadOnlyList<string> Create(float minDb, float maxDb)
    {
        var palette = new string[256];
        for (var step = 0; step < palette.Length; step++)
        {
            // With 256 steps, the levels run from -5 dB to -5 + 255 × 0.25 = 58.75 dB.
            double db = -5f + step * 0.25f;
            // Clamping keeps out-of-range levels on the end stops, so the stop search and
            // interpolation only see positions from 0 to 1.
            var position = Math.Clamp((db - minDb) / (maxDb - minDb), 0, 1);
            palette[step] = ColorAt(position);
        }

        return palette;
    }

    private static readonly (double Position, int R, int G, int B)[] Stops =
    {
        // Low noise recedes; loud isolated channels read at once, without clipping.
        (0, 18, 24, 31),
        (0.25, 29, 63, 143),
        (0.5, 31, 158, 154),
        (0.75, 217, 201, 58),
        (1, 255, 246, 216),
    };

    private static string ColorAt(double position)
    {
        var high = 1;
        // This stops at the first stop at or above the position. For example, 0.6 gives high = 3,
        // which interpolates between 0.5 and 0.75 with share 0.4.
        while (high < Stops.Length - 1 && Stops[high].Position < position)
        {
            high++;
        }

        var (lowPosition, lowR, lowG, lowB) = Stops[high - 1];
        var (highPosition, highR, highG, highB) = Stops[high];
        var share = (position - lowPosition) / (highPosition - lowPosition);

        // For example, red from 31 to 217 at share 0.4 gives 31 + 74.4, which rounds to 105 (hex
        // 69).
        int Mix(int from, int to, double share) => (int)Math.Round(from + ((to - from) * share));

        return FormattableString.Invariant(
            $"#{Mix(lowR, highR, share):x2}{Mix(lowG, highG, share):x2}{Mix(lowB, highB, share):x2}");
    }
}
