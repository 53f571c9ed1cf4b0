/*
 * Tests for the audio path. AudioMixer sums inputs keyed by frequency into an interleaved stereo
 * block and hands each block to whatever IMixTap is set, optionally filtering hiss. AudioShare and
 * LineShare serve the mix and text lines to TCP clients on loopback. OneAtATime decides which open
 * channel is heard, and RawSoundSource replays a tapped block. One test drives a Scanner over a
 * SimulatedReceiver so MixerSink feeds the mixer while a channel is open. Each test builds its own
 * objects, so nothing is shared between them.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using Selrovel.Audio;
using Selrovel.Engine;
using Selrovel.Simulation;

namespace Selrovel.Tests;

public sealed class AudioTests
{
    [Fact]
    public void MixerSumsItsInputsWithVolumeAndGainAndLeavesTheMutedOneOut()
    {
        // Volume 0.25 and Gain 2 scale the sum by 0.5. While both inputs play, (0.1 + 0.2) × 0.5 =
        // 0.15; once the first input's 100 samples are used up, 0.2 × 0.5 = 0.1.
        var mixer = new AudioMixer(48_000, 1.0) { Volume = 0.25f, Gain = 2 };
        var tap = new Tap();
        mixer.Tap = tap;
        var first = mixer.AddInput(145_000_000);
        var second = mixer.AddInput(446_006_250);
        var muted = mixer.AddInput(162_550_000);
        // The muted input is still drained at the pace of the others, as the 50 left after 150
        // frames show, but it adds nothing to the sum.
        muted.IsMuted = true;
        first.Write(Enumerable.Repeat(0.1f, 100).ToArray());
        second.Write(Enumerable.Repeat(0.2f, 200).ToArray());
        muted.Write(Enumerable.Repeat(0.4f, 200).ToArray());

        // 150 stereo frames, left and right interleaved, so each mono input sample fills two
        // slots.
        var block = new float[2 * 150];
        mixer.Read(block);

        // Both inputs while the first lasts, then the second alone; left and right alike.
        Assert.Equal(0.15f, block[0], 5);
        // Index 2 × 99 + 1 is the right side of frame 99, the last frame both inputs reach.
        Assert.Equal(0.15f, block[2 * 99 + 1], 5);
        Assert.Equal(0.1f, block[2 * 100], 5);
        Assert.Equal(0.1f, block[^1], 5);
        // The tap receives exactly the block Read filled.
        Assert.Equal(block, tap.Mixed);
        Assert.Equal((0, 50, 50), (first.Buffered, second.Buffered, muted.Buffered));

        // A removed input is heard no more.
        mixer.RemoveInput(second);
        // With the second input removed, the first empty and the third muted, nothing is left to
        // hear, so every slot is zero.
        mixer.Read(block);
        Assert.All(block, sample => Assert.Equal(0f, sample));
    }

    [Fact]
    public void MixerSinkFeedsTheMixerWhatTheScannerHearsUntilTheChannelIsReleased()
    {
        var scene = new RfScene([new NfmEmitter(145_500_000, -30, 2500, 1000) { Schedule = [new ActivePeriod(0, 3)] }], -45);
        // The Wait callback does nothing, so RunFor is not held back by it.
        using var receiver = new SimulatedReceiver(scene, new SimulatedReceiverOptions
        {
            InitialCenterFrequencyHz = 145_500_000,
            InitialSampleRateHz = 250_000,
            Wait = _ => { },
        });
        var plan = ScanPlanner.PlanChannels([new ScanChannel(145_500_000, 12_500, Modulation.Nfm, "nfm")], [], 250_000,
            receiver.Capabilities.UsableFraction);
        var mixer = new AudioMixer(48_000, 1.0);
        using var scanner = new Scanner(receiver, plan, new ScannerSettings(), new MixerSink(mixer));
        // 9600 frames are a fifth of a second at 48 kHz.
        var block = new float[2 * 9600];

        scanner.RunFor(TimeSpan.FromSeconds(1.5));
        mixer.Read(block);
        // Even indices are the left side of the interleaved block.
        float[] left = [.. block.Where((_, i) => i % 2 == 0)];
        // More than half of the left side's power must lie at 1000 Hz.
        Assert.True(DspTests.ToneShare(left, mixer.SampleRate, 1000) > 0.5);

        // Once the transmission is over and the channel released, its input is gone from the mix.
        scanner.RunFor(TimeSpan.FromSeconds(3));
        // By this Read the scanner has run 4.5 s in all.
        mixer.Read(block);
        Assert.All(block, sample => Assert.Equal(0f, sample));
    }

    [Fact]
    public void HissFilterCutsWhatIsAboveSpeech()
    {
        var mixer = new AudioMixer(48_000, 1.0) { HissFilter = true };
        var input = mixer.AddInput(145_000_000);
        // 12 kHz at 48 kHz is four samples a cycle; the 4800 samples make a tenth of a second at
        // full scale.
        input.Write(Enumerable.Range(0, 4800).Select(i => MathF.Sin(2 * MathF.PI * 12_000 * i / 48_000)).ToArray());

        // The block holds as many frames as the tone has samples, so index 4800 of the interleaved
        // block is frame 2400, halfway through.
        var block = new float[2 * 4800];
        mixer.Read(block);

        // After the filter has settled, a 12 kHz tone at full scale is down by more than 20 dB.
        Assert.All(block[4800..], sample => Assert.InRange(sample, -0.1f, 0.1f));
    }

    [Fact]
    public void TheMixIsSharedWithAProgramConnectedOnLoopback()
    {
        var mixer = new AudioMixer(48_000, 1.0);
        // The share is given port 0, and the client connects to whatever share.Port reports.
        using var share = new AudioShare(0, mixer.SampleRate, 1.0, 2, 32767f);
        mixer.Tap = share;
        using var program = new TcpClient { ReceiveTimeout = 5000 };
        program.Connect(IPAddress.Loopback, share.Port);
        // Waits until the share has counted the connection, so the block mixed next is sent to it.
        Assert.True(SpinWait.SpinUntil(() => share.Programs == 1, TimeSpan.FromSeconds(5)));

        mixer.AddInput(145_000_000).Write([0.5f, -0.25f]);
        // Reading two frames pushes the input's two mono samples through the tap as four stereo
        // samples.
        mixer.Read(new float[4]);

        var pcm = new byte[8];
        program.GetStream().ReadExactly(pcm);
        // Each sample is scaled by 32767 and rounded: 0.5 gives 16383.5 → 16384, and -0.25 gives
        // -8191.75 → -8192. Each value is sent twice as a little-endian 16-bit sample.
        Assert.Equal([16384, 16384, -8192, -8192],
            Enumerable.Range(0, 4).Select(i => (int)BinaryPrimitives.ReadInt16LittleEndian(pcm.AsSpan(2 * i))));
    }

    [Fact]
    public void SharedLinesAreToldOnConnectingAndAsTheyChange()
    {
        using var share = new LineShare(0);
        share.Set("1", "145.5000 MHz Rpt");
        share.Set("2", "118.1000 MHz Tower");
        // Line "2" is removed before anyone connects, so a new client is told only line "1".
        share.Remove("2");
        using var program = new TcpClient { ReceiveTimeout = 5000 };
        program.Connect(IPAddress.Loopback, share.Port);
        using var lines = new StreamReader(program.GetStream());

        Assert.Equal("145.5000 MHz Rpt", lines.ReadLine());
        // The share must count the client before the next Set, so that the change reaches it.
        Assert.True(SpinWait.SpinUntil(() => share.Programs == 1, TimeSpan.FromSeconds(5)));
        share.Set("1", "156.8000 MHz Ch 16");
        Assert.Equal("156.8000 MHz Ch 16", lines.ReadLine());
    }

    [Fact]
    public void OneAtATimeKeepsTheTurnUntilAnotherIsTakenOrItCloses()
    {
        var heard = new List<long>();
        // Changed is given each frequency that takes the turn, and 0 when the rule is switched
        // off.
        var turns = new OneAtATime { On = true, Changed = heard.Add };

        // The first channel to open takes the turn; the second opening leaves the turn where it
        // is.
        turns.Opened(145_000_000);
        turns.Opened(446_000_000);
        Assert.False(turns.IsHeard(446_000_000));
        turns.Take(446_000_000);
        // Closing the channel that holds the turn hands it back to the one still open, 145 MHz.
        turns.Closed(446_000_000);
        turns.On = false;

        Assert.Equal([145_000_000L, 446_000_000L, 145_000_000L, 0L], heard);
        // With On false, every frequency is heard.
        Assert.True(turns.IsHeard(446_000_000));
    }

    [Fact]
    public void RawSoundIsPlayedOnBothSidesAtAQuarterAndSilenceAfter()
    {
        var source = new RawSoundSource(48_000, 1.0);
        // Each of the two samples is played on both sides at a quarter of its value: 0.4 → 0.1 and
        // -0.8 → -0.2. The rest of the block is silence.
        source.OnMixed([0.4f, -0.8f]);

        var block = new float[6];
        source.Read(block);

        Assert.Equal([0.1f, 0.1f, -0.2f, -0.2f, 0f, 0f], block);
    }

    private sealed class Tap : IMixTap
    {
        public float[] Mixed { get; private set; } = [];
        /// <summary>
        /// The span is copied because a ReadOnlySpan cannot be stored in a property beyond the
        /// call.
        /// </summary>
        public void OnMixed(ReadOnlySpan<float> interleaved) => Mixed = interleaved.ToArray();
    }
}
