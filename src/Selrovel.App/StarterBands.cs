namespace Selrovel.App;

using System;
using System.Collections.Generic;
using System.Linq;
using Selrovel.Engine;

/// <summary>
/// The bands a first start scans, before any band plan of a region is added: the airband on its
/// 8.33 kHz raster, 2 m and its CW segment, 70 cm CW, marine VHF, PMR446 and LPD 433.
/// </summary>
public static class StarterBands
{
    /// <summary>
    /// The starter channels. The SSB segment of 2 m is not taken out here: the regions take out
    /// what their own plans give to SSB.
    /// </summary>
    public static IReadOnlyList<ScanChannel> Channels { get; } =
    [
        // Airband, 118.000-136.992 MHz: three 8.33 kHz channels in every 25 kHz (ICAO Annex 10).
        .. Enumerable.Range(0, 2280).Select(i =>
            new ScanChannel(118_000_000 + (long)Math.Round(i * 25_000 / 3.0), 8_330, Modulation.Am, "Airband"))
            .Select(c => c.FrequencyHz == 121_500_000 ? c with { Name = "Emergency 121.5" } : c),
        // 2 m FM on a 12.5 kHz raster, outside the telegraphy segment (IARU Region 1).
        .. CwSegments.Outside(FmSegments.Of("2 m", 12_500, 12_500, (144_000_000, 145_987_500))
            .Select(c => c.FrequencyHz == 145_500_000 ? c with { Name = "2 m calling" } : c), 144_025_000, 144_100_000),
        .. CwSegments.Of("2 m CW", 144_025_000, 144_100_000),
        .. CwSegments.Of("70 cm CW", 432_000_000, 432_100_000),
        .. MarineVhf(),
        // PMR446: 16 channels 12.5 kHz apart from 446.00625 MHz (ECC Decision (15)05).
        .. Enumerable.Range(0, 16).Select(i =>
            new ScanChannel(446_006_250 + i * 12_500L, 12_500, Modulation.Nfm, "PMR446") { Name = $"PMR446 {i + 1}" }),
        // LPD 433: 69 channels 25 kHz apart from 433.075 MHz (ERC Recommendation 70-03).
        .. Enumerable.Range(0, 69).Select(i =>
            new ScanChannel(433_075_000 + i * 25_000L, 12_500, Modulation.Nfm, "LPD 433") { Name = $"LPD {i + 1}" }),
    ];

    /// <summary>
    /// The international marine VHF channels (ITU Radio Regulations, Appendix 18): each
    /// single-frequency channel on its one frequency, each duplex channel on the coast station's,
    /// which is the side heard ashore.
    /// </summary>
    public static IEnumerable<ScanChannel> MarineVhf()
    {
        int[] singleFrequency = [6, 8, 9, 10, 11, 12, 13, 14, 15, 16, 17, 67, 68, 69, 70, 71, 72, 73, 74, 75, 76, 77, 87, 88];
        foreach (var channel in Enumerable.Range(1, 28).Concat(Enumerable.Range(60, 29)))
        {
            // Channels 1-28 start at 156.050 MHz and 60-88 at 156.025 MHz, 50 kHz apart; a coast
            // station sends 4.6 MHz above the ship.
            long ship = channel < 60 ? 156_050_000 + (channel - 1) * 50_000L : 156_025_000 + (channel - 60) * 50_000L;
            yield return new ScanChannel(singleFrequency.Contains(channel) ? ship : ship + 4_600_000, 16_000, Modulation.Nfm, "Marine VHF")
            {
                Name = channel == 16 ? "Marine 16 (distress and calling)" : $"Marine {channel:00}"
            };
        }
    }
}
