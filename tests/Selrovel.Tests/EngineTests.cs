/*
 * Tests of the scanning engine against a simulated RTL-SDR receiver fed by an RfScene of emitters
 * over a noise level. Most tests build a scene, a receiver through the Receiver helper, a plan
 * from ScanPlanner, and a Scanner that reports to a Recorder sink. They then run the scanner for a
 * span of signal time and check what the sink collected or what state the receiver is in. The
 * planner tests need no receiver and check only how channels are laid out on screens. The fault
 * tests go through NoiseScan, so they look only at how unplugs, stalls and drops show up in the
 * scan.
 */
using Selrovel.Dsp;
using Selrovel.Engine;
using Selrovel.Simulation;

namespace Selrovel.Tests;

public class EngineTests
{
    /// <summary>
    /// Sample rate of every simulated receiver here, in Hz; the planner calls that take a rate are
    /// given it as well.
    /// </summary>
    private const int Rate = 250_000;

    /// <summary>Keeps what the scanner hands its sink: opened VFOs, their audio, releases, levels and sweeps.</summary>
    private sealed class Recorder : IScannerSink
    {
        /// <summary>
        /// VFOs in the order the scanner opened them.
        /// </summary>
        public readonly List<Vfo> Activated = [];
        /// <summary>
        /// Audio per VFO, appended across every OnAudio call, so one list holds a VFO's whole
        /// output.
        /// </summary>
        public readonly Dictionary<Vfo, List<float>> Audio = [];
        public readonly List<(Vfo Vfo, ReleaseReason Reason)> Released = [];
        /// <summary>
        /// Optional hooks that let a test act on each level measurement and each finished sweep
        /// while the scan runs.
        /// </summary>
        public Action<double>? Level;
        public Action? Sweep;

        public void OnActivated(Vfo vfo) => Activated.Add(vfo);
        public void OnReleased(Vfo vfo, ReleaseReason reason, TimeSpan signalTime) => Released.Add((vfo, reason));
        public void OnAudio(Vfo vfo, ReadOnlySpan<float> audio)
        {
            if (!Audio.TryGetValue(vfo, out var kept)) Audio[vfo] = kept = [];
            // A ReadOnlySpan cannot be stored, so ToArray copies the samples before they are kept.
            kept.AddRange(audio.ToArray());
        }
        public void OnRawAudio(Vfo vfo, ReadOnlySpan<float> audio) => RawAudio += audio.Length;
        public void OnRawIq(Vfo vfo, ReadOnlySpan<ComplexF> samples) => RawIq += samples.Length;
        /// <summary>
        /// Only sample counts are kept for raw audio and IQ; the tests compare these counts with
        /// the length of the normal audio.
        /// </summary>
        public int RawAudio, RawIq;
        public void OnLevelMeasured(int screenIndex, double peakDbfs) => Level?.Invoke(peakDbfs);
        public void OnSweepCompleted(TimeSpan signalTime) => Sweep?.Invoke();
    }

    /// <summary>
    /// The stall test relies on the one-second read timeout. The default Wait does nothing, so
    /// simulated stalls cost no real time; a test's wait callback is handed each wait's length.
    /// </summary>
    private static SimulatedReceiver Receiver(RfScene scene, long centerHz, IReadOnlyList<ReceiverFault>? faults = null,
        Action<TimeSpan>? wait = null) =>
        new(scene, new SimulatedReceiverOptions
        {
            Personality = ReceiverPersonality.RtlSdr,
            InitialCenterFrequencyHz = centerHz,
            InitialSampleRateHz = Rate,
            Faults = faults ?? [],
            ReadTimeout = TimeSpan.FromSeconds(1),
            Wait = wait ?? (_ => { }),
        });

    [Fact]
    public void ScanFindsEachSignalAndItsVfoHearsIt()
    {
        // Three emitters of different modes, each 15 dB over the scene's noise level; the fixed
        // Seed makes the noise repeat from run to run.
        var scene = new RfScene(
        [
            new NfmEmitter(145_500_000, -30, 2500, 1000) { CtcssHz = 88.5 },
            new AmEmitter(145_550_000, -30, 0.8, 1000),
            new CwEmitter(145_450_000, -30, "CQ TEST", 25) { PauseSeconds = 0.5 },
        ], -45) { Seed = 7 };
        ScanChannel[] channels =
        [
            new(145_450_000, 500, Modulation.Cw, "cw"),
            new(145_500_000, 12_500, Modulation.Nfm, "nfm"),
            new(145_550_000, 10_000, Modulation.Am, "am"),
        ];
        using var receiver = Receiver(scene, 145_500_000);
        var plan = ScanPlanner.PlanChannels(channels, [], Rate, receiver.Capabilities.UsableFraction);
        var sink = new Recorder();
        using var scanner = new Scanner(receiver, plan, new ScannerSettings(), sink);

        scanner.RunFor(TimeSpan.FromSeconds(5));

        // Comparing the sorted lists shows that each channel opened exactly one VFO and no VFO
        // opened anywhere else.
        Assert.Equal(channels.Select(channel => channel.FrequencyHz).Order(),
            sink.Activated.Select(vfo => vfo.FrequencyHz).Order());
        Assert.Empty(sink.Released);
        var nfm = sink.Activated.Single(vfo => vfo.Modulation == Modulation.Nfm);
        var am = sink.Activated.Single(vfo => vfo.Modulation == Modulation.Am);
        var cw = sink.Activated.Single(vfo => vfo.Modulation == Modulation.Cw);
        // The bars are lower than the 0.9 the DSP tests ask of a pure tone, because these tones
        // come through the whole engine rather than straight from one demodulator.
        Assert.True(DspTests.ToneShare(sink.Audio[nfm].ToArray(), Vfo.RawSampleRate, 1000) > 0.5);
        Assert.True(DspTests.ToneShare(sink.Audio[am].ToArray(), Vfo.RawSampleRate, 1000) > 0.5);
        Assert.True(DspTests.ToneShare(sink.Audio[cw].ToArray(), Vfo.RawSampleRate, CwDemodulator.BeatHz) > 0.3);
        Assert.Equal(88.5, nfm.CtcssHz);
        Assert.Null(am.CtcssHz);
        Assert.Contains("TEST", cw.MorseText);
    }

    [Fact]
    public void MorseTurnedOffWhileScanningLeavesACwChannelOpen()
    {
        var scene = new RfScene([new CarrierEmitter(145_450_000, -30)], -45) { Seed = 7 };
        ScanChannel[] channels = [new(145_450_000, 500, Modulation.Cw, "cw")];
        using var receiver = Receiver(scene, 145_450_000);
        var plan = ScanPlanner.PlanChannels(channels, [], Rate, receiver.Capabilities.UsableFraction);
        var sink = new Recorder();
        // With no speech for one second the scan would skip on; the three-second run is long
        // enough for that to happen if it were going to.
        using var scanner = new Scanner(receiver, plan, new ScannerSettings { NoSpeechSkipAfter = TimeSpan.FromSeconds(1) }, sink);

        // As a lane does when Morse decoding is switched off: nothing can then tell that the CW sent nothing.
        scanner.DecodeMorse = false;
        scanner.RunFor(TimeSpan.FromSeconds(3));

        Assert.Single(sink.Activated);
        Assert.Empty(sink.Released);
    }

    [Fact]
    public void WideDigitalChannelHandsOnItsRawAudioAndIq()
    {
        // A 25 kHz channel runs above the 48 kHz the raw audio and IQ are resampled to.
        var scene = new RfScene([new NfmEmitter(145_500_000, -30, 5000, 1000)], -45) { Seed = 7 };
        ScanChannel[] channels = [new(145_500_000, 25_000, Modulation.Nfm, "nfm")];
        using var receiver = Receiver(scene, 145_500_000);
        var plan = ScanPlanner.PlanChannels(channels, [], Rate, receiver.Capabilities.UsableFraction);
        var sink = new Recorder();
        // Raw audio and IQ are turned on here next to normal audio, so all three streams can be
        // compared on one VFO.
        using var scanner = new Scanner(receiver, plan, new ScannerSettings { Digital = true, RawAudio = true, RawIq = true }, sink);

        scanner.RunFor(TimeSpan.FromSeconds(2));

        var heard = sink.Audio[Assert.Single(sink.Activated)].Count;
        // Both raw streams should hold about as many samples as the normal audio, within 10
        // percent.
        Assert.InRange(sink.RawAudio, heard * 0.9, heard * 1.1);
        Assert.InRange(sink.RawIq, heard * 0.9, heard * 1.1);
    }

    [Fact]
    public void PlannerSplitsRangesIntoScreensClearOfTheCentre()
    {
        var ranges = new[]
        {
            new ScanRange("2m", 144_000_000, 146_000_000, 25_000, 12_500, Modulation.Nfm),
            new ScanRange("air", 118_000_000, 118_500_000, 25_000, 8_330, Modulation.Am),
        };
        // The span from 145.0 to 145.1 MHz is kept out, and each screen may cover 2.4 MHz.
        var screens = ScanPlanner.Plan(ranges, [new FrequencySpan(145_000_000, 145_100_000)], 2_400_000);

        var channels = screens.SelectMany(screen => screen.Channels).ToList();
        // 144 to 146 MHz in 25 kHz steps gives 81 channels and 118 to 118.5 MHz gives 21. The
        // excluded span drops 145.000 through 145.100 MHz: five channels whose 12.5 kHz width
        // overlaps it, for example 145.100 MHz with its low edge at 145.09375 MHz.
        Assert.Equal(81 + 21 - 5, channels.Count);
        // No frequency may appear in two screens.
        Assert.Equal(channels.Count, channels.Select(channel => channel.FrequencyHz).Distinct().Count());
        Assert.DoesNotContain(channels, channel => channel.HighEdgeHz > 145_000_000 && channel.LowEdgeHz < 145_100_000);
        Assert.Equal(screens.OrderBy(screen => screen.CenterHz), screens);
        Assert.Equal(3, screens.Count);
        foreach (var screen in screens)
            Assert.All(screen.Channels, channel =>
            {
                // 960 kHz is 0.4 of 2.4 MHz, so every channel edge lies within the middle 80
                // percent of its screen.
                Assert.InRange(Math.Abs(channel.OccupiedCenterHz - screen.CenterHz) + channel.BandwidthHz / 2.0, 0, 960_000);
                // No channel straddles the screen centre.
                Assert.False(channel.LowEdgeHz < screen.CenterHz && screen.CenterHz < channel.HighEdgeHz);
            });

        // A wide channel reaching past a narrower one above it stays within reach as well.
        var mixed = ScanPlanner.PlanChannels(
            [new ScanChannel(100_000_000, 100_000, Modulation.Wfm, "wide"), new ScanChannel(100_010_000, 12_500, Modulation.Nfm, "narrow")], [], Rate);
        // Rate times 0.8 over 2 is 100 kHz. The 100 kHz wide channel reaches 50 kHz from its
        // centre, so its screen must be placed near it and not at the narrow channel.
        Assert.All(mixed, screen => Assert.All(screen.Channels, channel =>
            Assert.InRange(Math.Abs(channel.OccupiedCenterHz - screen.CenterHz) + channel.BandwidthHz / 2.0, 0, Rate * 0.8 / 2)));
    }

    [Fact]
    public void LanePlannerSharesScreensAmongReceiversAtRangeBoundaries()
    {
        // Range "a" takes three screens at 2.4 MHz and "b" one.
        var channels = Enumerable.Range(0, 80)
            .Select(i => new ScanChannel(144_000_000 + i * 100_000L, 12_500, Modulation.Nfm, i < 60 ? "a" : "b"))
            .ToList();

        // Two receivers, both at 2.4 MHz. Range "a" covers 144.0 to 149.9 MHz and "b" covers 150.0
        // to 151.9 MHz.
        var lanes = LanePlanner.Plan(channels, [], [2_400_000, 2_400_000]);

        // The even cut, two screens each, would split "a"; it moves to where "a" meets "b".
        Assert.Equal([3, 1], lanes.Select(lane => lane.Count));
        Assert.All(lanes[0].SelectMany(screen => screen.Channels), channel => Assert.Equal("a", channel.RangeName));
        Assert.All(lanes[1].SelectMany(screen => screen.Channels), channel => Assert.Equal("b", channel.RangeName));

        // A lane held at a fixed tuning takes one screen there; the other lane takes the rest.
        var pinned = LanePlanner.Plan(channels, [], [2_400_000, 2_400_000], fixedTunings: [145_050_000, null]);
        var screen = Assert.Single(pinned[0]);
        Assert.Equal(145_050_000, screen.CenterHz);
        // 145.05 MHz plus or minus 0.96 MHz gives 144.09 to 146.01 MHz, the reach of a screen at
        // that tuning.
        Assert.All(screen.Channels, channel => Assert.InRange(channel.FrequencyHz, 144_090_000, 146_010_000));
        // Together the lanes hold every channel exactly once.
        Assert.Equal(channels.Select(channel => channel.FrequencyHz),
            pinned.SelectMany(lane => lane).SelectMany(s => s.Channels).Select(channel => channel.FrequencyHz).Order());
    }

    [Fact]
    public void OverloadProtectionStepsTheGainDownAndBack()
    {
        // A strong carrier for the first second, then quiet.
        var scene = new RfScene([new CarrierEmitter(145_520_000, -1) { Schedule = [new ActivePeriod(0, 1)] }], -45);
        using var receiver = Receiver(scene, 145_500_000);
        var gain = receiver.Capabilities.Settings.Single(setting => setting.Id == "gain");
        // The protection starts from the receiver's current gain and may move only through the
        // gain steps the receiver declares.
        var protection = new OverloadProtection(gain.StepsDb!, receiver.GetSetting("gain"),
            new OverloadProtectionSettings { Recovery = TimeSpan.FromSeconds(0.5) });
        var sink = new Recorder();
        var plan = ScanPlanner.PlanChannels([new ScanChannel(145_450_000, 12_500, Modulation.Nfm, "x")], [], Rate, 0.8);
        using var scanner = new Scanner(receiver, plan, new ScannerSettings(), sink);
        var lowest = double.PositiveInfinity;
        double lastPeak = 0;
        // Each level measurement goes to Measure. When it asks for a change, the new gain is set
        // on the receiver; lowest keeps the deepest cut seen.
        sink.Level = peak =>
        {
            lastPeak = peak;
            if (protection.Measure(peak, scanner.SignalTime)) receiver.SetSetting("gain", protection.AppliedDb);
            lowest = Math.Min(lowest, protection.AppliedDb);
        };
        sink.Sweep = protection.SweepCompleted;

        // At 0.9 s the carrier is still on. The gain has been cut and applied, and the last peak
        // sits below the ceiling.
        scanner.RunFor(TimeSpan.FromSeconds(0.9));
        Assert.True(protection.IsReducing);
        Assert.Equal(protection.AppliedDb, receiver.GetSetting("gain"));
        Assert.True(lastPeak < protection.CeilingDbfs);

        // By 2.4 s the carrier has been off for 1.4 s, well past the 0.5 s recovery, so the gain
        // is back where it was wanted.
        scanner.RunFor(TimeSpan.FromSeconds(1.5));
        Assert.True(lowest < protection.WantedDb);
        Assert.False(protection.IsReducing);
        Assert.Equal(protection.WantedDb, receiver.GetSetting("gain"));
    }

    private static (SimulatedReceiver Receiver, Scanner Scanner) NoiseScan(IReadOnlyList<ReceiverFault> faults, Action<TimeSpan>? wait = null)
    {
        var receiver = Receiver(new RfScene([], -45), 145_500_000, faults, wait);
        var plan = ScanPlanner.PlanChannels([new ScanChannel(145_450_000, 12_500, Modulation.Nfm, "x")], [], Rate, 0.8);
        return (receiver, new Scanner(receiver, plan, new ScannerSettings(), new Recorder(), ownsReceiver: true));
    }

    [Fact]
    public void UnpluggedReceiverStopsTheScanUntilItCanRestart()
    {
        // The receiver unplugs at 0.2 s of signal, and its first attempt to restart fails.
        var (receiver, scanner) = NoiseScan([new UnplugFault(0.2, FailedRestarts: 1)]);
        using var _ = scanner;

        Assert.Throws<IOException>(() => scanner.RunFor(TimeSpan.FromSeconds(1)));
        Assert.False(receiver.IsStreaming);
        // The scan stops at the unplug point or shortly before it.
        Assert.InRange(scanner.SignalTime.TotalSeconds, 0.15, 0.2);
        // The next step restarts the receiver, which is still gone once; then the scan carries on.
        Assert.Throws<IOException>(scanner.Step);
        var before = scanner.SignalTime;
        scanner.RunFor(TimeSpan.FromSeconds(0.1));
        Assert.True(receiver.IsStreaming);
        Assert.True(scanner.SignalTime > before);
    }

    [Fact]
    public void StalledReceiverWaitsOrTimesOut()
    {
        var waits = new List<TimeSpan>();
        // A 0.5 s stall at 0.1 s, then a 10 s stall at 0.2 s, against the one-second read timeout.
        var (receiver, scanner) = NoiseScan([new StallFault(0.1, 0.5), new StallFault(0.2, 10)], waits.Add);
        using var _ = scanner;

        // A stall shorter than the read timeout only delays the read; a longer one ends the stream.
        var error = Assert.Throws<IOException>(() => scanner.RunFor(TimeSpan.FromSeconds(1)));
        Assert.Contains("no samples", error.Message);
        // The second wait is cut to the one-second timeout rather than running the full 10 s
        // stall.
        Assert.Equal([TimeSpan.FromSeconds(0.5), TimeSpan.FromSeconds(1)], waits);
        Assert.False(receiver.IsStreaming);
    }

    [Fact]
    public void DroppedSamplesAreCountedWhileTheScanGoesOn()
    {
        // Samples are dropped for 0.2 s starting at 0.1 s.
        var (receiver, scanner) = NoiseScan([new DropFault(0.1, 0.2, 0.1)]);
        using var _ = scanner;

        scanner.RunFor(TimeSpan.FromSeconds(0.5));

        // A tenth of 0.2 s at 250 kHz is lost, and the receiver's clock ran on past it.
        Assert.InRange(receiver.SamplesLostByDevice, 4_900, 5_100);
        // The scanner's signal time counts only the samples it was given. The gap to the
        // receiver's clock, times the rate, is therefore exactly the number of samples lost.
        Assert.Equal(receiver.SamplesLostByDevice, (long)Math.Round((receiver.SignalSeconds - scanner.SignalTime.TotalSeconds) * Rate));
    }
}
