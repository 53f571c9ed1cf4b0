/*
 * Checks the Silero voice detector on speech synthesized by espeak-ng, and on silence, seeded
 * noise and a 1 kHz tone, each fed in 20 ms pieces. Spoken turns espeak-ng's WAV file into floats
 * resampled to 16 kHz, and Heard reports whether the detector flagged voice on any piece.
 */
using System.Diagnostics;
using System.Text;
using Selrovel.Dsp;
using Selrovel.Voice;

namespace Selrovel.Tests;

public sealed class VoiceTests
{
    private const int Rate = 16000;

    [Fact]
    public void SpeechIsFoundInSpeechAndNotInNoiseOrATone()
    {
        float[] speech = Spoken("Control tower, this is flight two seven, requesting permission to land.");
        float[] silence = new float[Rate];
        var random = new Random(7);
        // Seed 7 makes the three seconds of uniform noise, within ±0.3, the same on every run.
        float[] noise = [.. Enumerable.Range(0, 3 * Rate).Select(_ => (float)(random.NextDouble() - 0.5) * 0.6f)];
        float[] tone = [.. Enumerable.Range(0, 3 * Rate).Select(i => 0.5f * MathF.Sin(2 * MathF.PI * 1000 * i / Rate))];

        // Each signal gets a fresh detector, so no state from one signal carries into the next.
        using (var detector = new SileroVoiceDetector(inline: true))
        {
            Assert.True(Heard(detector, speech));
            // A second of quiet after the words ends the decision.
            Heard(detector, silence);
            Assert.False(detector.IsVoice);
        }
        using (var detector = new SileroVoiceDetector(inline: true)) Assert.False(Heard(detector, noise));
        using (var detector = new SileroVoiceDetector(inline: true)) Assert.False(Heard(detector, tone));
    }

    /// <summary>Whether the detector said voice at any point, fed 20 ms at a time.</summary>
    private static bool Heard(SileroVoiceDetector detector, float[] audio)
    {
        var heard = false;
        // 320 samples at 16 kHz is 20 ms; the last piece is shortened to whatever remains.
        for (var at = 0; at < audio.Length; at += 320)
        {
            detector.Add(audio.AsSpan(at, Math.Min(320, audio.Length - at)));
            heard |= detector.IsVoice;
        }
        return heard;
    }

    /// <summary>The text spoken by espeak-ng, at the detector's rate.</summary>
    private static float[] Spoken(string text)
    {
        var path = Path.GetTempFileName();
        try
        {
            using (var espeak = Process.Start(new ProcessStartInfo("espeak-ng", ["-w", path, text]))!)
                espeak.WaitForExit();
            var wav = File.ReadAllBytes(path);
            // Byte 24 of a WAV header holds the sample rate in the fmt chunk.
            var rate = BitConverter.ToInt32(wav, 24);
            var chunk = 12;
            while (Encoding.ASCII.GetString(wav, chunk, 4) != "data") chunk += 8 + BitConverter.ToInt32(wav, chunk + 4);
            var samples = new float[BitConverter.ToInt32(wav, chunk + 4) / 2];
            // Each sample is read as 16-bit little-endian and divided by 32768, giving values in
            // [-1, 1).
            for (var i = 0; i < samples.Length; i++) samples[i] = BitConverter.ToInt16(wav, chunk + 8 + 2 * i) / 32768f;

            var resampler = new Resampler(rate, Rate);
            var output = new float[resampler.MaxOutputLength(samples.Length)];
            // The buffer is sized for the most output the resampler can give, then cut to the
            // count Process actually wrote.
            return output[..resampler.Process(samples, output)];
        }
        finally
        {
            File.Delete(path);
        }
    }
}
