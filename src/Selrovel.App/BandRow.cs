using System.Globalization;

namespace Selrovel.App;

/// One row of the Band dropdown — a canonical band from the catalog, completed with its
/// mode/group metadata so a band pick alone is enough to enter that band.
public sealed record BandRow(
    string Name, double FromMhz, double ToMhz, double StepKhz,
    double WidthKhz, string Mode, int Channels, string Group,
    string GroupName, bool Shortwave)
{
    /// <summary>
    /// Invariant culture keeps the decimal point a dot, so 87.5–108 reads the same under any
    /// locale.
    /// </summary>
    public override string ToString() =>
        string.Create(CultureInfo.InvariantCulture, $"{Name} {FromMhz}–{ToMhz} MHz {Mode} ×{Channels}");
}
