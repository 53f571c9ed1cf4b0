/*
 * Records audio and IQ into a fresh temporary folder and reads each file back through the
 * project's readers to check sample counts, levels and tag data. The recorders are built with
 * runThread: false, so each test drives them by hand in the order Start, Write, Stop and then
 * Flush, after which the file is found under the handle's RelativePath. The tests also cover the
 * folder size limit, discriminator and channel-IQ recordings that are filed only after Confirm, IQ
 * written as WAV and as SigMF, and distinct names for IQ recordings started in the same second.
 */
using Selrovel.Devices;
using Selrovel.Dsp;
using Selrovel.Recording;

namespace Selrovel.Tests;

/// <summary>
/// xUnit creates a new instance for each test, so every test gets a folder of its own, which
/// Dispose deletes with its contents.
/// </summary>
public sealed class RecordingTests : IDisposable
{
    /// <summary>
    /// The random suffix from CreateTempSubdirectory keeps tests that run in parallel out of each
    /// other's folders.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("selrovel-recording-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>
    /// Every recording is dated 1 May 2026 at 14:mm in UTC+2, so ListDay finds it under
    /// "2026-05-01"; the minute argument keeps the starts of the recordings apart.
    /// </summary>
    private static RecordingInfo Info(int minute) =>
        new(new DateTimeOffset(2026, 5, 1, 14, minute, 0, TimeSpan.FromHours(2)), 145_500_000, "Rpt", "2m")
        {
            Modulation = "NFM",
            BandwidthHz = 12_500,
        };

    /// <summary>A 1 kHz tone at half scale.</summary>
    private static float[] Tone(int samples) =>
        [.. Enumerable.Range(0, samples).Select(i => 0.5f * MathF.Sin(2 * MathF.PI * 1000 * i / 48_000f))];

    /// <summary>
    /// Root mean square of the samples; for the half-scale tone this is about 0.354, that is 0.5
    /// divided by the square root of 2.
    /// </summary>
    private static double Rms(ReadOnlySpan<float> samples)
    {
        double sum = 0;
        foreach (var s in samples) sum += s * s;
        return Math.Sqrt(sum / samples.Length);
    }

    private string Record(TransmissionRecorder recorder, int minute, float[] audio)
    {
        var handle = recorder.Start(Info(minute));
        // Writes in blocks of 960 samples, which is 20 ms at 48 kHz, with a shorter last block
        // when the length is not a multiple of 960; 72,000 samples make 75 full blocks.
        for (var i = 0; i < audio.Length; i += 960)
            recorder.Write(handle, audio.AsSpan(i, Math.Min(960, audio.Length - i)));
        recorder.Stop(handle);
        // Flush follows Stop so the file is complete before its path is returned and read.
        recorder.Flush();
        return Path.Combine(_folder, handle.RelativePath);
    }

    [Fact]
    public void TransmissionIsRecordedToOpusAndReadBack()
    {
        using var recorder = new TransmissionRecorder(_folder, runThread: false);
        // 72,000 samples at 48 kHz is 1.5 s, the duration later read back from the tags.
        var tone = Tone(72_000);

        var path = Record(recorder, 5, tone);

        var back = OpusFileReader.ReadAll(path);
        // Pre-skip and end trimming give back exactly the samples written.
        Assert.Equal(tone.Length, back.Length);
        // The first 4,800 samples (100 ms) are left out of the level check so the start of the
        // decoded stream does not count; the rest must be within 10% of the tone's RMS.
        Assert.InRange(Rms(back.AsSpan(4800)), Rms(tone) * 0.9, Rms(tone) * 1.1);
        // ListDay must find exactly this one file, and its facts must come from the file's own
        // tags.
        var facts = Assert.Single(RecordingLibrary.ListDay(_folder, "2026-05-01")).Facts;
        Assert.True(facts.FromTags);
        Assert.Equal(145_500_000, facts.Info.FrequencyHz);
        Assert.Equal("Rpt", facts.Info.Name);
        Assert.Equal(1.5, facts.Duration.TotalSeconds, 3);
    }

    [Fact]
    public void FolderLimitDeletesTheOldestRecording()
    {
        using var recorder = new TransmissionRecorder(_folder, runThread: false);
        var checks = new List<FolderCheck>();
        recorder.Checked += checks.Add;
        var paths = new List<string>();
        for (var minute = 0; minute < 3; minute++)
        {
            paths.Add(Record(recorder, minute, Tone(48_000)));
            // Backdates the three files by 3, 2 and 1 hours, so the first is the oldest by
            // modification time.
            File.SetLastWriteTimeUtc(paths[^1], DateTime.UtcNow.AddHours(minute - 3));
            // Room for two and a half recordings, checked when the third closes.
            if (minute == 1) recorder.Limit = new FolderLimit(new FileInfo(paths[0]).Length * 5 / 2, WhenFull.DeleteOldest);
        }

        // The limit is 2.5 times the size of the first file and is set after the second file is
        // made, so the only check is the one when the third file closes. That check deletes
        // exactly the first file and keeps the other two.
        Assert.Equal([paths[0]], Assert.Single(checks).Deleted);
        Assert.False(File.Exists(paths[0]));
        Assert.True(File.Exists(paths[1]) && File.Exists(paths[2]));
    }

    [Fact]
    public void DiscriminatorAudioIsFiledOnlyOnceConfirmedAndReadsBackAtFullScale()
    {
        using var recorder = new TransmissionRecorder(_folder, runThread: false);
        var tone = Tone(4800);
        // The first raw discriminator recording is stopped without Confirm and leaves no file.
        // Only the confirmed one is filed, under a name ending in the protocol given to Confirm
        // and ".disc.wav".
        var never = recorder.StartRaw(Info(9), RecordingKind.Discriminator);
        recorder.Write(never, tone);
        recorder.Stop(never);
        var handle = recorder.StartRaw(Info(9), RecordingKind.Discriminator);
        recorder.Write(handle, tone);
        recorder.Confirm(handle, Info(9) with { Protocol = "DMR" });
        recorder.Stop(handle);
        recorder.Flush();

        var path = Assert.Single(Directory.GetFiles(_folder, "*.wav", SearchOption.AllDirectories));
        Assert.EndsWith(" DMR.disc.wav", path);
        // ReadRaw gives the sample rate and the samples; each must equal the written one within
        // 0.001, so the tone comes back unscaled.
        var (rate, back) = WavFileReader.ReadRaw(path);
        Assert.Equal(48_000, rate);
        Assert.Equal(tone.Length, back.Length);
        for (var i = 0; i < tone.Length; i++) Assert.Equal(tone[i], back[i], 0.001f);
    }

    [Fact]
    public void IqRecordingIsWrittenAsWavAndAsSigMfAndPlayedBack()
    {
        // A complex tone of magnitude 0.5 turning 0.1 rad per sample. It is written once by
        // IqRecorder into an "IQ" subfolder as WAV, and once by TransmissionRecorder as confirmed
        // channel IQ, whose metadata file is opened below.
        ComplexF[] samples = [.. Enumerable.Range(0, 4800).Select(i => new ComplexF(0.5f * MathF.Cos(0.1f * i), 0.5f * MathF.Sin(0.1f * i)))];
        string wav, sigMf;
        using (var iq = new IqRecorder(Path.Combine(_folder, "IQ"), runThread: false))
        {
            var handle = iq.Start(new IqRecordingInfo(Info(7).StartedAt, 145_500_000, 48_000));
            iq.Write(handle, samples);
            iq.Stop(handle);
            iq.Flush();
            wav = Path.Combine(iq.Folder, handle.RelativePath);
        }
        using (var recorder = new TransmissionRecorder(_folder, runThread: false))
        {
            var handle = recorder.StartRaw(Info(7), RecordingKind.ChannelIq);
            recorder.Write(handle, samples);
            recorder.Confirm(handle, Info(7) with { Protocol = "DMR" });
            recorder.Stop(handle);
            recorder.Flush();
            sigMf = Path.Combine(_folder, handle.RelativePath);
        }

        // IqFileReceiver opens the WAV file and the .sigmf-meta file alike. Each must report the
        // centre frequency and sample rate, and Read must return exactly the written count even
        // though the buffer has 100 spare places.
        foreach (var path in new[] { wav, Path.ChangeExtension(sigMf, ".sigmf-meta") })
        {
            using var receiver = new IqFileReceiver(path);
            Assert.Equal(145_500_000, receiver.CenterFrequencyHz);
            Assert.Equal(48_000, receiver.SampleRateHz);
            receiver.Start();
            var back = new ComplexF[samples.Length + 100];
            Assert.Equal(samples.Length, receiver.Read(back));
            for (var i = 0; i < samples.Length; i++)
            {
                Assert.Equal(samples[i].Re, back[i].Re, 0.001f);
                Assert.Equal(samples[i].Im, back[i].Im, 0.001f);
            }
        }
    }

    [Fact]
    public void IqRecordingsStartedInOneSecondGetFilesOfTheirOwn()
    {
        using var iq = new IqRecorder(_folder, runThread: false);
        var info = new IqRecordingInfo(Info(7).StartedAt, 145_500_000, 48_000);
        // Two Start calls with the same StartedAt must still give different relative paths.
        Assert.NotEqual(iq.Start(info).RelativePath, iq.Start(info).RelativePath);
    }
}
