using Selrovel.Engine;

namespace Selrovel.App;

/// <summary>
/// FM channels stepped evenly over one or more segments, each segment's bottom and top
/// included.
/// </summary>
internal static class FmSegments
{
    /// <summary>
    /// Each segment's bottom is always a channel. Its top is one only when the span is a whole
    /// number of steps. For example, 144 000 000–146 000 000 at 12 500 Hz gives 160 + 1 = 161
    /// channels.
    /// </summary>
    public static IEnumerable<ScanChannel> Of(string band, int stepHz, int widthHz, params (long FromHz, long ToHz)[] segments)
        => segments.SelectMany(segment => Enumerable.Range(0, (int)((segment.ToHz - segment.FromHz) / stepHz) + 1)
            .Select(i => new ScanChannel(segment.FromHz + (long)i * stepHz, widthHz, Modulation.Nfm, band)));
}
