using Selrovel.Engine;

namespace Selrovel.App;

/// <summary>
/// The amateur voice allocations behind the voice scan. Every segment is
/// stepped identically: 2700 Hz wide, advancing 1 kHz.
/// </summary>
internal static class VoiceSegments
{
    /// <summary>
    /// This is the channel bandwidth and also the margin kept clear of a segment's edge in Of.
    /// </summary>
    public const int WidthHz = 2700;
    /// <summary>
    /// This is the spacing between channels and also the unit the computed edges are rounded to.
    /// </summary>
    public const int StepHz = 1000;

    /// <summary>
    /// Segments as stepped channels. A lower-sideband segment starts at the first whole
    /// kilohertz a full channel width above its bottom and runs to its top. An
    /// upper-sideband segment starts at its bottom and runs to the last whole kilohertz a
    /// full channel width below its top. So 1840–2000 runs 1843–2000.
    /// </summary>
    public static IEnumerable<ScanChannel> Of(IReadOnlyList<(string Band, long FromHz, long ToHz, Modulation Mode)> plan)
        => plan.SelectMany(segment => Of(segment.Band, segment.FromHz, segment.ToHz, segment.Mode));

    public static IEnumerable<ScanChannel> Of(string band, long fromHz, long toHz, Modulation mode)
    {
        // A lower-sideband channel needs a full width above the segment's bottom, so the start is
        // rounded up to whole kilohertz. For example, 1 840 000 + 2 700 = 1 842 700 becomes 1 843
        // 000. The top is kept as is.
        long first = mode == Modulation.Lsb ? WholeKilohertzUp(fromHz + WidthHz) : fromHz;
        // An upper-sideband segment keeps its bottom unrounded, so 432 101 000 yields 432 101 000,
        // 432 102 000 and so on. Its end is the top minus a width, rounded down: 5 366 000 − 2 700
        // gives 5 363 000.
        long last = mode == Modulation.Lsb ? toHz : WholeKilohertzDown(toHz - WidthHz);
        // Integer division drops any partial step at the end, and the +1 includes both ends. So 1
        // 843 000–2 000 000 gives 158 channels, and 5 354 000–5 363 000 gives 10.
        return Enumerable.Range(0, (int)((last - first) / StepHz) + 1)
            .Select(i => new ScanChannel(first + i * (long)StepHz, WidthHz, mode, band));
    }

    /// <summary>
    /// The bounds widen from long to double for Segments.Outside.
    /// </summary>
    public static IEnumerable<ScanChannel> Outside(IEnumerable<ScanChannel> channels, long fromHz, long toHz)
        => Segments.Outside(channels, fromHz, toHz);

    // Rounds up to the next whole kilohertz.
    private static long WholeKilohertzUp(long hz) => (hz + StepHz - 1) / StepHz * StepHz;

    /// <summary>
    /// This truncates toward zero, which rounds down for the positive frequencies used here.
    /// </summary>
    private static long WholeKilohertzDown(long hz) => hz / StepHz * StepHz;

    /// <summary>
    /// Region-1 voice allocations: 160 m 1.840–2.000 LSB; 80 m 3.600–3.800 LSB;
    /// 60 m 5.354–5.366 USB; 40 m 7.050–7.200 LSB; 20 m 14.112–14.350 USB; 17 m
    /// 18.120–18.168 USB; 15 m 21.151–21.450 USB; 12 m 24.940–24.990 USB; 10 m
    /// 28.320–29.100 USB; 6 m 50.100–50.300 USB; 4 m 70.100–70.250 USB; 2 m
    /// 144.15–144.40 USB; 70 cm 432.101–432.400 USB.
    /// </summary>
    public static IReadOnlyList<(string Band, long FromHz, long ToHz, Modulation Mode)> Region1 { get; } =
    [
        ("160 m SSB", 1_840_000, 2_000_000, Modulation.Lsb),
        ("80 m SSB", 3_600_000, 3_800_000, Modulation.Lsb),
        ("60 m SSB", 5_354_000, 5_366_000, Modulation.Usb),
        ("40 m SSB", 7_050_000, 7_200_000, Modulation.Lsb),
        ("20 m SSB", 14_112_000, 14_350_000, Modulation.Usb),
        ("17 m SSB", 18_120_000, 18_168_000, Modulation.Usb),
        ("15 m SSB", 21_151_000, 21_450_000, Modulation.Usb),
        ("12 m SSB", 24_940_000, 24_990_000, Modulation.Usb),
        ("10 m SSB", 28_320_000, 29_100_000, Modulation.Usb),
        ("6 m SSB", 50_100_000, 50_300_000, Modulation.Usb),
        ("4 m SSB", 70_100_000, 70_250_000, Modulation.Usb),
        ("2 m SSB", 144_150_000, 144_400_000, Modulation.Usb),
        ("70 cm SSB", 432_101_000, 432_400_000, Modulation.Usb),
    ];

    /// <summary>
    /// Region-2 voice allocations: 160 m from 1.843; 80 m to 4.000; 40 m 7.125–7.300;
    /// 20 m from 14.150; 10 m to 29.300; 2 m 144.101–144.275; 70 cm 432.101–432.300.
    /// There is no 60 m or 4 m segment.
    /// </summary>
    public static IReadOnlyList<(string Band, long FromHz, long ToHz, Modulation Mode)> Region2 { get; } =
    [
        ("160 m SSB", 1_843_000, 2_000_000, Modulation.Lsb),
        ("80 m SSB", 3_600_000, 4_000_000, Modulation.Lsb),
        ("40 m SSB", 7_125_000, 7_300_000, Modulation.Lsb),
        ("20 m SSB", 14_150_000, 14_350_000, Modulation.Usb),
        ("17 m SSB", 18_110_000, 18_168_000, Modulation.Usb),
        ("15 m SSB", 21_200_000, 21_450_000, Modulation.Usb),
        ("12 m SSB", 24_930_000, 24_990_000, Modulation.Usb),
        ("10 m SSB", 28_300_000, 29_300_000, Modulation.Usb),
        ("6 m SSB", 50_100_000, 50_300_000, Modulation.Usb),
        ("2 m SSB", 144_101_000, 144_275_000, Modulation.Usb),
        ("70 cm SSB", 432_101_000, 432_300_000, Modulation.Usb),
    ];

    /// <summary>
    /// Region-3 voice allocations: 160 m from 1.840; 80 m to 3.900; 40 m 7.040–7.300;
    /// 2 m 144.101–144.400; 70 cm 432.101–432.400. There is no 60 m or 4 m segment.
    /// </summary>
    public static IReadOnlyList<(string Band, long FromHz, long ToHz, Modulation Mode)> Region3 { get; } =
    [
        ("160 m SSB", 1_840_000, 2_000_000, Modulation.Lsb),
        ("80 m SSB", 3_600_000, 3_900_000, Modulation.Lsb),
        ("40 m SSB", 7_040_000, 7_300_000, Modulation.Lsb),
        ("20 m SSB", 14_112_000, 14_350_000, Modulation.Usb),
        ("17 m SSB", 18_111_000, 18_168_000, Modulation.Usb),
        ("15 m SSB", 21_151_000, 21_450_000, Modulation.Usb),
        ("12 m SSB", 24_931_000, 24_990_000, Modulation.Usb),
        ("10 m SSB", 28_300_000, 29_100_000, Modulation.Usb),
        ("6 m SSB", 50_100_000, 50_300_000, Modulation.Usb),
        ("2 m SSB", 144_101_000, 144_400_000, Modulation.Usb),
        ("70 cm SSB", 432_101_000, 432_400_000, Modulation.Usb),
    ];

    /// <summary>
    /// The intersection of the three regional plans: each band's segment runs from the
    /// highest of the regions' lower edges to the lowest of their upper edges, and a
    /// band only one region lists is left out.
    /// </summary>
    public static IReadOnlyList<(string Band, long FromHz, long ToHz, Modulation Mode)> Everywhere { get; } =
    [
        ("160 m SSB", 1_843_000, 2_000_000, Modulation.Lsb),
        ("80 m SSB", 3_600_000, 3_800_000, Modulation.Lsb),
        ("40 m SSB", 7_125_000, 7_200_000, Modulation.Lsb),
        ("20 m SSB", 14_150_000, 14_350_000, Modulation.Usb),
        ("17 m SSB", 18_120_000, 18_168_000, Modulation.Usb),
        ("15 m SSB", 21_200_000, 21_450_000, Modulation.Usb),
        ("12 m SSB", 24_940_000, 24_990_000, Modulation.Usb),
        ("10 m SSB", 28_320_000, 29_100_000, Modulation.Usb),
        ("6 m SSB", 50_100_000, 50_300_000, Modulation.Usb),
        ("2 m SSB", 144_150_000, 144_275_000, Modulation.Usb),
        ("70 cm SSB", 432_101_000, 432_300_000, Modulation.Usb),
    ];
}
