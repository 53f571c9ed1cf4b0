using System;
using System.Collections.Generic;
using System.Linq;

namespace Selrovel.Devices.Airspy;

/// <summary>
/// Which radio library an Airspy-family device is driven through, together with the values that
/// differ between the two — the product name, where to get the library, the tuning range and the
/// model name reported by a firmware that doesn't carry one.
/// <para>
/// The two families share everything else: the same sample encoding, the same packing, the same
/// vendor requests, the same loaders, the same constants. <see cref="AirspyDevice"/> does all of
/// that once and defers to the library it was handed for the rest.
/// </para>
/// </summary>
public sealed record AirspyFamily(
    string Kind,
    string ProductName,
    string LibraryHint,
    FrequencyRange TuningRange,
    Func<IReadOnlyList<int>, string> ModelName)
{
    /// <summary>Airspy R2 and Airspy Mini — driven through <c>libairspy</c>.</summary>
    public static AirspyFamily Airspy { get; } = new(
        Kind: "airspy",
        ProductName: "Airspy",
        LibraryHint: "libairspy (on a Mac: brew install airspy)",
        TuningRange: new FrequencyRange(24_000_000, 1_750_000_000),
        // The sample rates tell a Mini from an R2: a device offering 6 MHz or 3 MHz is a Mini.
        ModelName: rates => rates.Contains(6_000_000) || rates.Contains(3_000_000)
            ? "Airspy Mini"
            : "Airspy R2");

    /// <summary>HydraSDR RFOne — driven through <c>libhydrasdr</c>.</summary>
    public static AirspyFamily HydraSdr { get; } = new(
        Kind: "hydrasdr",
        ProductName: "HydraSDR",
        LibraryHint: "libhydrasdr (from hydrasdr.com)",
        // It tunes up to 1.8 GHz, a little above Airspy's own figure.
        TuningRange: new FrequencyRange(24_000_000, 1_800_000_000),
        ModelName: _ => "HydraSDR RFOne");
}
