namespace Selrovel.Ui.Components;

/// <summary>How the waterfall under the chart is drawn and sized.</summary>
/// <param name="RowPixels">Pixels per row.</param>
/// <param name="RowSeconds">Seconds a row covers.</param>
/// <param name="Palette">Colours from low to hot for the amplitudes the rows are drawn from.</param>
public sealed record ScanChartWaterfall(
    int RowPixels,
    double RowSeconds,
    IReadOnlyList<string> Palette)
{
    public const int DefaultHeight = 160;
    /// <summary>
    /// ClampHeight uses the literal values 60 and 800, so changing these init values does not
    /// change what it allows.
    /// </summary>
    public int MinHeight { get; init; } = 60;
    /// <summary>
    /// This also sets MaxRows. For example, 800 with RowPixels 4 gives 200 rows; a RowPixels of
    /// zero makes MaxRows throw.
    /// </summary>
    public int MaxHeight { get; init; } = 800;
    public int UsualHeight { get; init; } = DefaultHeight;

    /// <summary>The most rows the waterfall keeps.</summary>
    public int MaxRows => MaxHeight / RowPixels;

    /// <summary>
    /// A stored height can be out of range, so anything holding one uses this rather than
    /// trusting what is stored.
    /// </summary>
    public static int ClampHeight(int height) => Math.Clamp(height, 60, 800);
}
