namespace Selrovel.App;

using System;
using System.Collections.Generic;
using System.Linq;
using Selrovel.Engine;
using Selrovel.Recording;

/// <summary>
/// The scanner's regions. Each holds the channels scanned there and the band plans and regulations
/// they are drawn from.
/// </summary>
public static class Regions
{
    /// <summary>The airband on its 25 kHz raster, 118.000-136.975 MHz.</summary>
    private static IEnumerable<ScanChannel> Airband25() =>
        Enumerable.Range(0, 760).Select(i =>
            new ScanChannel(118_000_000 + i * 25_000L, 8_330, Modulation.Am, "Airband"));

    /// <summary>The five 60 m channels (47 CFR 97.303), as USB.</summary>
    private static IEnumerable<ScanChannel> SixtyMetreChannels() =>
        new long[] { 5_330_500, 5_346_500, 5_357_000, 5_371_500, 5_403_500 }.Select((hz, i) =>
            new ScanChannel(hz, 2_700, Modulation.Usb, "60 m SSB") { Name = $"60 m channel {i + 1}" });

    /// <summary>
    /// The marine channels come from StarterBands, so any change there also changes every region
    /// that lists them.
    /// </summary>
    private static IEnumerable<ScanChannel> MarineVhf() => StarterBands.MarineVhf();

    /// <summary>FM broadcast: <paramref name="count"/> channels from <paramref name="firstHz"/>, <paramref name="stepHz"/> apart.</summary>
    private static IEnumerable<ScanChannel> BroadcastFm(long firstHz, int count, int stepHz) =>
        Enumerable.Range(0, count).Select(i =>
            new ScanChannel(firstHz + (long)i * stepHz, 180_000, Modulation.Wfm, "FM broadcast"));

    /// <summary>FM channels named by a prefix and their number, counting from 1.</summary>
    private static IEnumerable<ScanChannel> Numbered(string band, string prefix, int widthHz,
        IReadOnlyList<long> frequencies) =>
        frequencies.Select((frequency, i) =>
            new ScanChannel(frequency, widthHz, Modulation.Nfm, band) { Name = $"{prefix} {i + 1}" });

    /// <summary>
    /// A single shared instance that several regions list. Airband25 also yields 121.5 MHz
    /// (118_000_000 + 140 * 25_000), so those regions hold that frequency twice, once with this
    /// name. Static initializers run in textual order, so this must stay above every region that
    /// uses it.
    /// </summary>
    private static ScanChannel Emergency121 { get; } =
        new(121_500_000, 8_330, Modulation.Am, "Airband") { Name = "Emergency 121.5" };

    /// <summary>
    /// Also a single shared instance, declared above the regions for the same initialization-order
    /// reason as Emergency121.
    /// </summary>
    private static ScanChannel MarineCalling { get; } =
        new(156_800_000, 16_000, Modulation.Nfm, "Marine VHF") { Name = "Marine 16 (distress and calling)" };

    /// <summary>
    /// The channel argument counts from 1. Only 5 and 11 get a role in their name.
    /// </summary>
    private static string CbName(int channel) => channel switch
    {
        5 => "UHF CB 5 (emergency)",
        11 => "UHF CB 11 (calling)",
        _ => $"UHF CB {channel}"
    };

    /// <summary>
    /// BroadcastFm(87_500_000, 206, 100_000) ends at 87.5 + 205 * 0.1 = 108.0 MHz, so both band
    /// edges are channels. The PMR VHF block is filtered twice, first taking out 156.000-157.425
    /// MHz and then 160.600-162.025 MHz, so both marine VHF ranges are left out.
    /// </summary>
    public static Region Europe { get; } = new(
        "europe",
        [
            // The starter bands' channels outside the 2 m SSB segment (144.150-144.400 MHz).
            .. VoiceSegments.Outside(StarterBands.Channels, 144_150_000, 144_400_000),

            // FM broadcast, 87.5-108 MHz on a 100 kHz raster.
            .. BroadcastFm(87_500_000, 206, 100_000),

            .. CwSegments.Hf(CwSegments.Region1Hf),

            .. VoiceSegments.Of(VoiceSegments.Region1),

            // 10 m FM simplex and repeaters (29 MHz, ITU Region 1).
            .. FmSegments.Of("10 m FM", 10_000, 10_000, (29_110_000, 29_190_000), (29_600_000, 29_610_000),
               (29_620_000, 29_690_000)),

            // 6 m FM repeater outputs and simplex (IARU Region 1 VHF band plan).
            .. FmSegments.Of("6 m FM", 20_000, 12_500, (50_710_000, 50_890_000), (51_410_000, 51_590_000),
               (51_810_000, 51_990_000)),

            // 4 m FM calling channel (70.260 MHz) and FM channels.
            new(70_260_000, 12_500, Modulation.Nfm, "4 m FM") { Name = "4 m calling" },
            .. FmSegments.Of("4 m FM", 12_500, 12_500, (70_300_000, 70_487_500)),

            // 70 cm FM repeater outputs (IARU Region 1 UHF band plan).
            .. FmSegments.Of("70 cm FM", 12_500, 12_500, (430_025_000, 430_375_000), (434_800_000, 434_987_500),
               (438_650_000, 439_425_000)),

            // 70 cm digital voice FM repeater subbands (IARU Region 1 band plan).
            .. FmSegments.Of("70 cm DV", 12_500, 12_500, (438_025_000, 438_625_000)),

            // TETRA: ERC/DEC/(96)01, 380-400 MHz.
            .. FmSegments.Of("TETRA", 12_500, 25_000, (380_000_000, 400_000_000)),

            // PMR: ECC/DEC/(19)02, leaving out marine VHF (156.000-157.425 and 160.600-162.025 MHz)
            // and PMR446 (446.0-446.2 MHz).
            .. Segments.Outside(Segments.Outside(FmSegments.Of("PMR VHF", 6_250, 12_500, (146_000_000, 174_000_000)),
                156_000_000, 157_425_000), 160_600_000, 162_025_000),
            .. Segments.Outside(FmSegments.Of("PMR UHF", 6_250, 12_500, (406_100_000, 430_000_000),
                (440_000_000, 470_000_000)), 446_000_000, 446_200_000)
        ],
        [
            "Airband: ICAO Annex 10 and EU Regulation 1079/2012 (8.33 kHz channel spacing)",
            "2 m: IARU Region 1 VHF band plan, December 2020 (telegraphy 144.025-144.100 MHz, 144.050 its centre of activity; SSB 144.150-144.400 MHz)",
            "70 cm: IARU Region 1 UHF band plan, December 2020 (telegraphy 432.000-432.100 MHz; SSB 432.100-432.400 MHz; FM repeater outputs 430.025-430.375, 434.600-434.9875 and 438.650-439.425 MHz, of which those above LPD 433 are listed; the FM simplex channels 433.400-433.575 MHz lie on LPD 433's raster and are scanned there; digital voice channels 438.025-438.175, digital repeaters 438.200-438.525 and multi-mode 438.550-438.625 MHz, 12.5 kHz apart, as \"70 cm DV\")",
            "6 m and 4 m: IARU Region 1 VHF band plan, December 2020 (SSB 50.100-50.300 and 70.100-70.250 MHz; 6 m FM repeater outputs 50.710-50.890 and 51.810-51.990 and simplex 51.410-51.590 MHz, 20 kHz apart; 4 m AM/FM calling 70.260 and FM channels 70.300-70.4875 MHz, 12.5 kHz apart)",
            "HF CW and SSB (with direct sampling): IARU Region 1 HF band plan, effective 16 October 2020 (the all-modes segments as SSB, LSB below 10 MHz and USB above; 10 m FM simplex 29.110-29.190, calling 29.600, simplex 29.610 and repeater outputs 29.620-29.690 MHz)",
            "Marine VHF: ITU Radio Regulations, Appendix 18",
            "PMR446: ECC Decision (15)05",
            "LPD 433: ERC Recommendation 70-03, Annex 1",
            "FM broadcast: 87.5-108 MHz, 100 kHz raster (ITU Radio Regulations, Article 5; GE84 plan)",
            "TETRA: ERC/DEC/(96)01 and CEPT T/R 02-02 (the TETRA band 380-400 MHz: emergency services' mobiles in 380-385 and base stations in 390-395, other networks in 385-390 and 395-400; Finland's Radiotaajuusmääräys 4: VIRVE 380.0125-384.9875 / 390.0125-394.9875, business TETRA 385.0125-389.9875 / 395.0125-399.8875 MHz; 25 kHz carriers on the 25 kHz grid or 12.5 kHz off it, ETSI EN 300 392-2)",
            "PMR: ECC/DEC/(19)02 (land mobile systems, PMR/PAMR, in 146-174, 406.1-430 and 440-470 MHz; channel bandwidths 6.25, 12.5 and 25 kHz, Annex 1) and Finland's Radiotaajuusmääräys 4 AF/2025M (business channels 12.5 kHz wide at x.x0625 and 25 kHz wide at x.x25 MHz: a 12.5 kHz channel every 6.25 kHz is centred on either grid)"
        ]);

    /// <summary>
    /// North America: the FRS/GMRS channels (named FRS 1-22), the five MURS and the seven NOAA
    /// weather channels beside the amateur, airband, marine and broadcast bands.
    /// </summary>
    public static Region NorthAmerica { get; } = new(
        "north-america",
        [
            Emergency121,
            MarineCalling,
            new ScanChannel(146_520_000, 12_500, Modulation.Nfm, "2 m") { Name = "2 m national simplex" },
            .. Numbered("FRS/GMRS", "FRS", 12_500,
            [
                .. Enumerable.Range(0, 7).Select(i => 462_562_500 + i * 25_000L),
                .. Enumerable.Range(0, 7).Select(i => 467_562_500 + i * 25_000L),
                .. Enumerable.Range(0, 8).Select(i => 462_550_000 + i * 25_000L)
            ]),
            .. Numbered("MURS", "MURS", 11_250, [151_820_000, 151_880_000, 151_940_000]),
            new ScanChannel(154_570_000, 20_000, Modulation.Nfm, "MURS") { Name = "MURS 4" },
            new ScanChannel(154_600_000, 20_000, Modulation.Nfm, "MURS") { Name = "MURS 5" },
            .. Numbered("NOAA weather", "WX", 16_000, [.. Enumerable.Range(0, 7).Select(i => 162_400_000 + i * 25_000L)]),
            .. Airband25(),
            // 2 m FM channels 15 kHz apart, outside the CW and SSB segments (ARRL band plan).
            .. VoiceSegments.Outside(CwSegments.Outside(Enumerable.Range(0, 267).Select(i =>
                new ScanChannel(144_000_000 + i * 15_000L, 12_500, Modulation.Nfm, "2 m")), 144_000_000, 144_100_000),
                144_100_000, 144_275_000),
            .. CwSegments.Of("2 m CW", 144_000_000, 144_100_000),
            .. CwSegments.Of("70 cm CW", 432_000_000, 432_100_000),
            .. MarineVhf(),
            // FM broadcast on the odd tenths, 88.1-107.9 MHz (47 CFR 73.201).
            .. BroadcastFm(88_100_000, 100, 200_000),
            .. CwSegments.Hf(CwSegments.Region2Hf),
            .. VoiceSegments.Of(VoiceSegments.Region2),
            .. SixtyMetreChannels(),
            // 10 m FM calling 29.600, simplex 29.610, repeater outputs 29.620-29.700 MHz
            // (ARRL band plan, 10 m & up).
            .. FmSegments.Of("10 m FM", 10_000, 10_000, (29_600_000, 29_700_000)),
            // 6 m and 1.25 m FM simplex and repeater outputs (ARRL band plan).
            .. FmSegments.Of("6 m FM", 20_000, 12_500, (51_500_000, 51_980_000), (52_500_000, 52_980_000),
               (53_500_000, 53_980_000)),
            .. FmSegments.Of("1.25 m FM", 20_000, 12_500, (223_400_000, 224_980_000)),
            // 70 cm repeater outputs and simplex, 442-450 MHz (ARRL band plan).
            .. FmSegments.Of("70 cm FM", 12_500, 12_500, (442_000_000, 449_987_500))
        ],
        [
            "Airband: FAA and NAV CANADA, 25 kHz channel spacing",
            "2 m: ARRL band plan (FM channels 15 kHz apart; 144.000-144.100 MHz EME and weak-signal CW; 144.100-144.275 MHz SSB)",
            "70 cm: ARRL band plan (432.000-432.100 MHz EME and weak-signal CW; 432.100-432.300 MHz SSB; 442-450 MHz repeater outputs and simplex, a 12.5 kHz raster that holds the 25 kHz and the 12.5 kHz regional plans)",
            "6 m and 1.25 m: ARRL band plan (50.100-50.300 MHz SSB; 6 m FM simplex 51.500-51.600 and repeater outputs 51.620-51.980, 52.500-52.980 and 53.500-53.980 MHz, 20 kHz apart; 1.25 m FM simplex and repeater outputs 223.400-224.980 MHz, 20 kHz apart)",
            "HF CW and SSB (with direct sampling): IARU Region 2 band plan, September 2020, and the FCC's phone sub-bands (47 CFR 97.305; the five 60 m channels of 97.303); 10 m FM calling 29.600 and repeater outputs 29.610-29.700 MHz (ARRL)",
            "Marine VHF: ITU Radio Regulations, Appendix 18, and 47 CFR Part 80",
            "FRS/GMRS: 47 CFR 95.763 and 95.1763",
            "MURS: 47 CFR 95.2763",
            "NOAA Weather Radio: NOAA's seven NWR frequencies",
            "FM broadcast: 88.1-107.9 MHz, odd tenths 200 kHz apart (47 CFR 73.201)"
        ]);

    /// <summary>
    /// The 80 UHF CB channels run from 476.425 MHz to 476.425 + 79 * 0.0125 = 477.4125 MHz, named 1
    /// to 80 through CbName. The 2 m raster has 321 channels, from 144.000 to 144 + 320 * 0.0125 =
    /// 148.000 MHz. CwSegments.Outside removes the CW segment from this raster, widened by one CW
    /// step. VoiceSegments.Outside removes 144.100-144.400 MHz.
    /// </summary>
    public static Region AustraliaNewZealand { get; } = new(
        "australia-nz",
        [
            Emergency121,
            MarineCalling,
            .. Enumerable.Range(0, 80).Select(i => new ScanChannel(476_425_000 + i * 12_500L, 12_500, Modulation.Nfm, "UHF CB")
            {
                Name = CbName(i + 1)
            }),
            .. Airband25(),
            // 2 m FM channels 12.5 kHz apart, outside the CW and SSB segments (WIA and NZART band plans).
            .. VoiceSegments.Outside(CwSegments.Outside(Enumerable.Range(0, 321).Select(i =>
                new ScanChannel(144_000_000 + i * 12_500L, 12_500, Modulation.Nfm, "2 m")), 144_000_000, 144_100_000),
                144_100_000, 144_400_000),
            .. CwSegments.Of("2 m CW", 144_000_000, 144_100_000),
            .. CwSegments.Of("70 cm CW", 432_000_000, 432_100_000),
            .. MarineVhf(),
            .. BroadcastFm(87_500_000, 206, 100_000),
            .. CwSegments.Hf(CwSegments.Region3Hf),
            .. VoiceSegments.Of(VoiceSegments.Region3),
            .. FmSegments.Of("10 m FM", 10_000, 10_000, (29_600_000, 29_700_000)),
            .. FmSegments.Of("70 cm FM", 12_500, 12_500, (438_025_000, 439_987_500))
        ],
        [
            "Airband: Airservices Australia and CAA New Zealand, 25 kHz channel spacing",
            "2 m: WIA and NZART band plans (144.000-144.100 MHz CW and weak signals; 144.100-144.400 MHz CW and SSB)",
            "70 cm: WIA band plan, 2015 revision (432.000-432.100 MHz EME and CW; 432.100-432.400 MHz CW and SSB; FM repeater outputs 438.025-438.9375 and 439.800-439.9875 MHz with the simplex channels between, 12.5 kHz apart)",
            "6 m: WIA band plan (50.100-50.300 MHz SSB)",
            "HF CW and SSB (with direct sampling): IARU Region 3 interim band plan R3-004, revised 3 September 2019 (30 m from 10.100 MHz, as the WIA and NZART plans; the all-modes segments as SSB, 80 m to 3.900 and 40 m to 7.300 MHz as licensed in Australia and New Zealand); 10 m FM calling 29.600 and repeater channels 29.610-29.700 MHz",
            "Marine VHF: ITU Radio Regulations, Appendix 18",
            "UHF CB: ACMA Radiocommunications (Citizen Band Radio Stations) Class Licence 2015; New Zealand's PRS 476-477 MHz",
            "FM broadcast: 87.5-108 MHz, 100 kHz raster"
        ]);

    /// <summary>
    /// Everywhere else: what the band plans of the three IARU regions share, beside the airband,
    /// marine and broadcast bands.
    /// </summary>
    public static Region Elsewhere { get; } = new(
        "elsewhere",
        [
            Emergency121,
            MarineCalling,
            .. Airband25(),
            // 2 m is amateur radio in all three ITU regions (ITU Radio Regulations, Article 5): FM
            // channels 12.5 kHz apart up to 145.9875 MHz, outside the CW and SSB segments.
            .. VoiceSegments.Outside(CwSegments.Outside(Enumerable.Range(0, 160).Select(i =>
                new ScanChannel(144_000_000 + i * 12_500L, 12_500, Modulation.Nfm, "2 m")), 144_000_000, 144_100_000),
                144_150_000, 144_275_000),
            .. CwSegments.Of("2 m CW", 144_000_000, 144_100_000),
            // 70 cm has CW from 432.000-432.100 MHz and SSB from 432.100-432.400 MHz on all three plans.
            .. CwSegments.Of("70 cm CW", 432_000_000, 432_100_000),
            .. MarineVhf(),
            .. BroadcastFm(87_500_000, 206, 100_000),
            .. CwSegments.Hf(CwSegments.EverywhereHf),
            .. VoiceSegments.Of(VoiceSegments.Everywhere),
            // 10 m FM calling, simplex and repeater channels on all three plans.
            .. FmSegments.Of("10 m FM", 10_000, 10_000, (29_600_000, 29_690_000))
        ],
        [
            "Airband: ICAO Annex 10, 25 kHz channel spacing",
            "2 m: 144-146 MHz is amateur radio in all three ITU regions (ITU Radio Regulations, Article 5); its lowest 100 kHz is CW and weak signals, and 144.150-144.275 MHz is SSB, in the band plans of all three IARU regions",
            "70 cm: 432.000-432.100 MHz CW and weak signals, 432.100-432.300 MHz SSB, in the band plans of all three IARU regions",
            "6 m: 50.100-50.300 MHz SSB in the band plans of all three IARU regions",
            "HF CW and SSB (with direct sampling): the CW and all-modes segments the three IARU regions' HF band plans share (Region 1 2020, Region 2 2020, Region 3 R3-004 2019); 10 m FM calling 29.600 and the channels 29.610-29.690 MHz the three plans share",
            "Marine VHF: ITU Radio Regulations, Appendix 18",
            "FM broadcast: 87.5-108 MHz, 100 kHz raster (ITU Radio Regulations, Article 5)"
        ]);

    /// <summary>
    /// Must stay below the four region properties. Static initializers run in textual order, so
    /// moving it up would fill the array with nulls.
    /// </summary>
    public static IReadOnlyList<Region> All { get; } = new[]
    {
        Europe,
        NorthAmerica,
        AustraliaNewZealand,
        Elsewhere
    };

    /// <summary>
    /// Returns the same Europe instance on every read. It does not depend on All, so Default stays
    /// Europe even if Europe is taken out of All.
    /// </summary>
    public static Region Default => Europe;

    /// <summary>
    /// Returns null when no region has the id. The comparison is ordinal and case-sensitive, and
    /// the first match in All wins.
    /// </summary>
    public static Region Find(string id) => All.FirstOrDefault(region => region.Id == id);
}

/// <summary>
/// The CW segments of the three IARU regions' HF band plans, as channels 500 Hz wide and 250 Hz apart.
/// </summary>
internal static class CwSegments
{
    /// <summary>
    /// Region2Hf, Region3Hf and EverywhereHf are built from Region1Hf, so Region1Hf must stay
    /// declared first. The step is half the width, so neighbouring CW channels overlap by 250 Hz
    /// and a signal between two centres is still inside one channel.
    /// </summary>
    public const int WidthHz = 500;
    /// <summary>
    /// Both edges of a segment are channel centres when its span is a multiple of this step. With
    /// 7_000_000-7_040_000, 40_000 / 250 + 1 = 161 channels, the last one at 7_040_000.
    /// </summary>
    public const int StepHz = 250;

    /// <summary>IARU Region 1 HF band plan, effective 16 October 2020 (160 to 10 MHz).</summary>
    public static IReadOnlyList<(string Band, long FromHz, long ToHz)> Region1Hf { get; } =
    [
        ("160 m CW", 1_810_000, 1_838_000),
        ("80 m CW", 3_500_000, 3_570_000),
        ("40 m CW", 7_000_000, 7_040_000),
        ("30 m CW", 10_100_000, 10_130_000),
        ("20 m CW", 14_000_000, 14_070_000),
        ("17 m CW", 18_068_000, 18_095_000),
        ("15 m CW", 21_000_000, 21_070_000),
        ("12 m CW", 24_890_000, 24_915_000),
        ("10 m CW", 28_000_000, 28_070_000)
    ];

    /// <summary>IARU Region 2 HF band plan, September 2020 (160 to 10 MHz).</summary>
    public static IReadOnlyList<(string Band, long FromHz, long ToHz)> Region2Hf { get; } =
        new List<(string Band, long FromHz, long ToHz)>
        {
            ("160 m CW", 1_810_000, 1_839_000)
        }.Concat(Region1Hf.Skip(1)).ToArray();

    /// <summary>IARU Region 3 interim HF band plan R3-004, 3 September 2019 (160 to 10 MHz).</summary>
    public static IReadOnlyList<(string Band, long FromHz, long ToHz)> Region3Hf { get; } =
        new List<(string Band, long FromHz, long ToHz)>
        {
            ("160 m CW", 1_800_000, 1_830_000),
            ("80 m CW", 3_500_000, 3_535_000),
            ("40 m CW", 7_000_000, 7_030_000)
        }.Concat(Region1Hf.Skip(3)).ToArray();

    /// <summary>
    /// The CW segments all three regions' plans share.
    /// </summary>
    public static IReadOnlyList<(string Band, long FromHz, long ToHz)> EverywhereHf { get; } =
        new List<(string Band, long FromHz, long ToHz)>
        {
            ("160 m CW", 1_810_000, 1_830_000),
            ("80 m CW", 3_500_000, 3_535_000),
            ("40 m CW", 7_000_000, 7_030_000)
        }.Concat(Region1Hf.Skip(3)).ToArray();

    /// <summary>
    /// Emits each segment's channels in the plan's order, one segment after another. An empty plan
    /// gives no channels.
    /// </summary>
    public static IEnumerable<ScanChannel> Hf(IReadOnlyList<(string Band, long FromHz, long ToHz)> plan) =>
        plan.SelectMany(segment => Of(segment.Band, segment.FromHz, segment.ToHz));

    /// <summary>
    /// One segment's CW channels, from its lower to its upper edge.
    /// </summary>
    public static IEnumerable<ScanChannel> Of(string band, long fromHz, long toHz) =>
        Enumerable.Range(0, (int)((toHz - fromHz) / StepHz) + 1)
            .Select(i => new ScanChannel(fromHz + i * StepHz, WidthHz, Modulation.Cw, band));

    /// <summary>
    /// Passes Segments.Outside the range widened by one StepHz on each side, as doubles. For
    /// example, 144_000_000-144_100_000 becomes 143_999_750-144_100_250.
    /// </summary>
    public static IEnumerable<ScanChannel> Outside(IEnumerable<ScanChannel> channels,
        long fromHz, long toHz) => Segments.Outside(channels,
        fromHz - (double)StepHz, toHz + (double)StepHz);
}
