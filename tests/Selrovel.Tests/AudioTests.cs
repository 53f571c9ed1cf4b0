using System.Diagnostics;
using Selrovel.Audio;
using Selrovel.Engine;
using Selrovel.Simulation;

namespace Selrovel.Tests;

public sealed class AudioTests
{
    [Fact]
    public void MixerSumsItsInputsWithVolumeAndGainAndLeavesTheMutedOneOut()
    {
        var mixer = new AudioMixer(48_000, 1.0) { Volume = 0.25f, Gain = 2 };
        var tap = new Tap();
        mixer.Tap = tap;
        var first = mixer.AddInput(145_000_000);
        var second = mixer.AddInput(446_006_250);
        var muted = mixer.AddInput(162_550_000);
        muted.IsMuted = true;
        first.Write(Enumerable.Repeat(0.1f, 100).ToArray());
        second.Write(Enumerable.Repeat(0.2f, 200).ToArray());
        muted.Write(Enumerable.Repeat(0.4f, 200).ToArray());

        var block = new float[2 * 150];
        mixer.Read(block);

        // Both inputs while the first lasts, then the second alone; left and right alike.
        Assert.Equal(0.15f, block[0], 5);
        Assert.Equal(0.15f, block[2 * 99 + 1], 5);
        Assert.Equal(0.1f, block[2 * 100], 5);
        Assert.Equal(0.1f, block[^1], 5);
        Assert.Equal(block, tap.Mixed);
        Assert.Equal((0, 50, 50), (first.Buffered, second.Buffered, muted.Buffered));

        // A removed input is heard no more.
        mixer.RemoveInput(second);
        mixer.Read(block);
        Assert.All(block, sample => Assert.Equal(0f, sample));
    }

    [Fact]
    public void MixerSinkFeedsTheMixerWhatTheScannerHearsUntilTheChannelIsReleased()
    {
        var scene = new RfScene([new NfmEmitter(145_500_000, -30, 2500, 1000) { Schedule = [new ActivePeriod(0, 3)] }], -45);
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
        var block = new float[2 * 9600];

        scanner.RunFor(TimeSpan.FromSeconds(1.5));
        mixer.Read(block);
        float[] left = [.. block.Where((_, i) => i % 2 == 0)];
        Assert.True(ToneShare(left, 1000) > 0.5);

        // Once the transmission is over and the channel released, its input is gone from the mix.
        scanner.RunFor(TimeSpan.FromSeconds(3));
        mixer.Read(block);
        Assert.All(block, sample => Assert.Equal(0f, sample));
    }

    [Fact]
    public void HissFilterCutsWhatIsAboveSpeech()
    {
        var mixer = new AudioMixer(48_000, 1.0) { HissFilter = true };
        var input = mixer.AddInput(145_000_000);
        input.Write(Enumerable.Range(0, 4800).Select(i => MathF.Sin(2 * MathF.PI * 12_000 * i / 48_000)).ToArray());

        var block = new float[2 * 4800];
        mixer.Read(block);

        // After the filter has settled, a 12 kHz tone at full scale is down by more than 20 dB.
        Assert.All(block[4800..], sample => Assert.InRange(sample, -0.1f, 0.1f));
    }

    [Fact]
    public void OutputPullsItsSourceAtTheSourcesRate()
    {
        var source = new CountingSource(8000);
        var clock = Stopwatch.StartNew();
        using (var output = new AudioOutput(source, new AudioOutputOptions { LatencySeconds = 0.02 }))
        {
            output.Start();
            Thread.Sleep(400);
            output.Stop();
            clock.Stop();
            Assert.Equal(source.Frames, output.FramesPlayed);
        }

        // Two blocks of 160 frames are asked for ahead; never faster than real time, and (on a busy machine) not
        // far behind it.
        var seconds = clock.Elapsed.TotalSeconds;
        Assert.InRange(source.Frames, seconds * 8000 / 2, seconds * 8000 + 2 * 160);
    }

    /// <summary>The share of the audio's power that lies in one tone at 48 kHz (1 for a pure tone at that pitch).</summary>
    private static double ToneShare(float[] audio, double toneHz)
    {
        double c = 0, s = 0, power = 0;
        for (var i = 0; i < audio.Length; i++)
        {
            var phase = 2 * Math.PI * toneHz * i / 48_000;
            c += audio[i] * Math.Cos(phase);
            s += audio[i] * Math.Sin(phase);
            power += audio[i] * audio[i];
        }
        return 2 * (c * c + s * s) / audio.Length / power;
    }

    private sealed class Tap : IMixTap
    {
        public float[] Mixed { get; private set; } = [];
        public void OnMixed(ReadOnlySpan<float> interleaved) => Mixed = interleaved.ToArray();
    }

    private sealed class CountingSource(int sampleRate) : IAudioSource
    {
        public int SampleRate => sampleRate;
        public long Frames { get; private set; }
        public void Read(Span<float> stereoInterleaved) => Frames += stereoInterleaved.Length / 2;
    }
}
