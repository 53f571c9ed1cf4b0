using Selrovel.Engine;

namespace Selrovel.App;

/// <summary>The channels of a scan that fall wholly outside a band's declared bounds.</summary>
internal static class Segments
{
    /// <summary>
    /// The comparisons are inclusive, so a channel whose edge just touches a bound still counts as
    /// outside. Any overlap at all keeps it out.
    /// </summary>
    public static IEnumerable<ScanChannel> Outside(IEnumerable<ScanChannel> channels, double fromHz, double toHz)
        => channels.Where(channel => channel.HighEdgeHz <= fromHz || channel.LowEdgeHz >= toHz);
}
