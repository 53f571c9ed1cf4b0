/*
 * Checks the simulated receiver against a scene of emitters. Its samples must come out the same
 * however they are read in blocks, and must change with the scene's seed. Under the RtlSdr
 * personality, their power must follow the gain setting and every value must land on an 8-bit
 * code. Read starts a receiver if needed and fills one array block by block, and PowerDbfs turns
 * the mean squared magnitude into decibels.
 */
using Selrovel.Dsp;
using Selrovel.Simulation;

namespace Selrovel.Tests;

public class SimulationTests
{
    private static ComplexF[] Read(SimulatedReceiver receiver, int count, int block)
    {
        var samples = new ComplexF[count];
        if (!receiver.IsStreaming) receiver.Start();
        for (var at = 0; at < count; at += block)
            receiver.Read(samples.AsSpan(at, Math.Min(block, count - at)));
        return samples;
    }

    private static double PowerDbfs(ReadOnlySpan<ComplexF> samples)
    {
        double sum = 0;
        foreach (var sample in samples) sum += sample.MagnitudeSquared;
        // A constant sample of magnitude 0.1 gives 10·log10(0.01) = -20; an empty span gives 0/0,
        // so NaN.
        return 10 * Math.Log10(sum / samples.Length);
    }

    [Fact]
    public void SamplesDependOnSignalTimeNotOnHowTheyAreRead()
    {
        var scene = new RfScene(
        [
            new NfmEmitter(100_010_000, -20, 2500, 1000) { CtcssHz = 100 },
            new CwEmitter(99_990_000, -20, "TEST", 20),
        ], -40) { Seed = 3, Impulses = new ImpulseNoise(50, -10) };
        var options = new SimulatedReceiverOptions { InitialSampleRateHz = 250_000, Personality = ReceiverPersonality.RtlSdr };

        using var whole = new SimulatedReceiver(scene, options);
        using var bitten = new SimulatedReceiver(scene, options);
        using var reseeded = new SimulatedReceiver(scene with { Seed = 4 }, options);

        var samples = Read(whole, 50_000, 50_000);
        Assert.Equal(samples, Read(bitten, 50_000, 333));
        // The seed must change the output, so the equality above cannot come from a silent or
        // constant stream.
        Assert.NotEqual(samples, Read(reseeded, 50_000, 50_000));
    }

    [Fact]
    public void RtlSdrPersonalityHasItsGainStagesAndEightBitSamples()
    {
        var scene = new RfScene([new CarrierEmitter(100_020_000, -20)]);
        var options = new SimulatedReceiverOptions { InitialSampleRateHz = 250_000, Personality = ReceiverPersonality.RtlSdr };
        using var receiver = new SimulatedReceiver(scene, options);

        var atReference = Read(receiver, 25_000, 25_000);
        receiver.SetSetting("gain", 19.7);
        var lowered = Read(receiver, 25_000, 25_000);
        receiver.SetSetting("tunerAgc", 1);
        var agc = Read(receiver, 25_000, 25_000);

        // The carrier is heard at its level at the reference gain, 10 dB lower at 19.7 dB, and at the
        // reference again with the tuner's AGC on.
        Assert.InRange(PowerDbfs(atReference), -20.5, -19.5);
        Assert.InRange(PowerDbfs(lowered), -30.5, -29);
        Assert.InRange(PowerDbfs(agc), -20.5, -19.5);
        // Every sample is one of the 256 codes of an 8-bit ADC.
        Assert.All(atReference, sample =>
        {
            // Scaling each component back by x·127.5 + 127.5 must give a whole number within
            // 0.001, so x is an ADC code scaled to [-1, 1]; code 200, for example, reads as (200 −
            // 127.5) / 127.5 ≈ 0.5686.
            Assert.Equal(Math.Round(sample.Re * 127.5 + 127.5), sample.Re * 127.5 + 127.5, 0.001);
            Assert.Equal(Math.Round(sample.Im * 127.5 + 127.5), sample.Im * 127.5 + 127.5, 0.001);
        });
        Assert.Throws<ArgumentOutOfRangeException>(() => receiver.Tune(10_000_000));
    }
}
