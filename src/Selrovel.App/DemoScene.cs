using Selrovel.Engine;
using Selrovel.Simulation;
using Selrovel.Simulation.Digital;

namespace Selrovel.App;

/// <summary>
/// What the simulated receivers hear when nothing is plugged in: a few transmissions that come and
/// go on the channels every region shares (marine VHF, 2 m with its CW, the airband), and on
/// PMR446 and 70 cm where the region lists them.
/// </summary>
public static class DemoScene
{
    /// <summary>The stretches of spectrum the scene's transmissions lie in, lowest first.</summary>
    internal static IReadOnlyList<(long FromHz, long ToHz)> Windows { get; } =
    [
        (121_000_000, 122_900_000),
        (144_000_000, 145_900_000),
        (156_000_000, 157_450_000),
        (438_000_000, 439_500_000),
        (445_950_000, 446_250_000),
    ];

    /// <summary>The scene: each transmission keyed for a few seconds in a cycle of its own.</summary>
    public static RfScene Scene { get; } = new(
    [
        new NfmEmitter(156_800_000, -48, 2_500, 1_000) { Schedule = [new(1, 8)], RepeatSeconds = 24 },
        new NfmEmitter(145_500_000, -52, 2_500, 1_200) { CtcssHz = 88.5, Schedule = [new(6, 12)], RepeatSeconds = 30 },
        new AmEmitter(122_000_000, -50, 0.8, 900) { Schedule = [new(3, 7)], RepeatSeconds = 25 },
        new CwEmitter(144_050_000, -55, "CQ CQ DE N0CALL K", 18) { PauseSeconds = 6 },
        new NfmEmitter(446_006_250, -54, 2_000, 800) { DcsCode = 23, Schedule = [new(10, 14)], RepeatSeconds = 35 },
        new NfmEmitter(438_950_000, -50, 2_500, 1_100) { CtcssHz = 123.0, Schedule = [new(15, 21)], RepeatSeconds = 40 },
    ], NoisePowerDbfs: -70);

    /// <summary>
    /// The channels a simulated receiver scans: the region's channels in the scene's windows, and
    /// with <paramref name="digital"/> also those in the digital scene's, with a channel of its own
    /// for each digital transmission the region has none for.
    /// </summary>
    public static IReadOnlyList<ScanChannel> ChannelsFor(Region region, bool digital)
    {
        ArgumentNullException.ThrowIfNull(region);
        IReadOnlyList<(long FromHz, long ToHz)> windows = digital ? [.. Windows, .. DigitalDemo.Windows] : Windows;
        List<ScanChannel> channels = [.. region.Channels.Where(c => windows.Any(w => c.FrequencyHz >= w.FromHz && c.FrequencyHz <= w.ToHz))];
        if (digital)
            channels.AddRange(DigitalDemo.Channels.Where(d => channels.All(c => c.FrequencyHz != d.FrequencyHz)).ToList());
        return channels;
    }
}

/// <summary>
/// The digital transmissions a simulated receiver can show: one call in each mode the scanner
/// recognises, on 70 cm, and a TETRA base station.
/// </summary>
public static class DigitalDemo
{
    /// <summary>Where the digital transmissions lie: the 70 cm digital voice channels and one TETRA carrier.</summary>
    internal static IReadOnlyList<(long FromHz, long ToHz)> Windows { get; } =
    [
        (389_950_000, 390_050_000),
        (438_000_000, 438_650_000),
    ];

    /// <summary>The digital transmissions, each keyed for 4 s of every 30, one after another; TETRA never stops.</summary>
    private static IReadOnlyList<Emitter> Emitters { get; } =
    [
        new FourLevelFskEmitter(438_050_000, -50, 4_800, 1_944, DmrFrames.Transmission(DmrFrames.VoiceLc(true, 9, 2_620_001), 6))
            { Schedule = [new(0, 4)], RepeatSeconds = 30 },
        new FourLevelFskEmitter(438_150_000, -50, 4_800, 1_800, P25Frames.Message(0x293, P25Frames.LinkControl(true, 1, 1_234_567), 2, 1))
            { Schedule = [new(5, 9)], RepeatSeconds = 30 },
        new FourLevelFskEmitter(438_250_000, -50, 2_400, 1_050, NxdnFrames.Transmission("NXDN 4800 FSW", 1, true, 100, 2001, 4))
            { Schedule = [new(10, 14)], RepeatSeconds = 30 },
        new FourLevelFskEmitter(438_350_000, -50, 2_400, 1_050, DpmrFrames.Transmission(100, 2001, 4))
            { Schedule = [new(15, 19)], RepeatSeconds = 30 },
        new FourLevelFskEmitter(438_450_000, -50, 4_800, 2_400, M17Frames.Transmission("ALL", "N0CALL", 40))
            { Schedule = [new(20, 24)], RepeatSeconds = 30 },
        new FourLevelFskEmitter(438_550_000, -50, 4_800, 1_200, DStarFrames.Transmission("N0CALL"))
            { Schedule = [new(25, 29)], RepeatSeconds = 30 },
        new TetraEmitter(390_012_500, -52, TetraFrames.Transmission(244, 1, 1, 40)),
    ];

    /// <summary>A channel for each digital transmission, for a region that lists none there.</summary>
    internal static IReadOnlyList<ScanChannel> Channels { get; } =
        [.. Emitters.Select(e => new ScanChannel(e.FrequencyHz, e is TetraEmitter ? 25_000 : 12_500, Modulation.Nfm,
            e is TetraEmitter ? "TETRA" : "70 cm DV"))];

    /// <summary>The demonstration scene with the digital transmissions in it.</summary>
    public static RfScene Scene { get; } = SceneOf(DemoScene.Scene);

    /// <summary><paramref name="scene"/> with the digital transmissions added; only them when there is none.</summary>
    public static RfScene SceneOf(RfScene? scene) =>
        scene is null ? new RfScene(Emitters, -70) : scene with { Emitters = [.. scene.Emitters, .. Emitters] };
}
