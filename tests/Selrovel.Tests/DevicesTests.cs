/*
 * Tests for receivers and device discovery. RtlTcpReceiver talks to a program from the stubs
 * folder that serves rtl_tcp on a loopback port. RtlSdrReceiver starts that program itself through
 * RtlTcpProgram and a ProgramRunner. IqFileReceiver plays WAV, SigMF and raw cu8 recordings
 * written by WriteRecording. VendorLibraries, AirspyReceiver and UnavailableReceiver report a
 * library that is absent or will not load, and LinuxUsbDevices lists devices from a folder laid
 * out by WriteUsbDevice. The helpers are internal, so other classes in the test assembly can use
 * them to start the server, find a port, read for a while and measure power at one offset. Each
 * test object gets its own temporary folder, removed in Dispose.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Selrovel.Devices;
using Selrovel.Devices.Airspy;
using Selrovel.Devices.RtlSdr;
using Selrovel.Devices.Usb;
using Selrovel.Dsp;

namespace Selrovel.Tests;

public sealed class DevicesTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("selrovel-devices-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Fact]
    public void RtlTcpReceiver_TunedAcrossACarrier_SeesItMove()
    {
        // The server is started on a port found free, and is waited for until it says it listens.
        int port = FreePort();
        using IRunningProgram server = StartStandIn(port);
        using RtlTcpReceiver receiver = new("127.0.0.1", port);
        // The rate is set before Start. At 1,024,000 S/s the view spans ±512 kHz, wide enough for
        // both offsets checked.
        receiver.SetSampleRate(1_024_000);
        receiver.Tune(100_000_000);
        receiver.Start();

        // The stand-in's carrier is at 100.2 MHz: 200 kHz above the first tuning, 100 kHz above the second.
        ComplexF[] samples = Settled(receiver);
        Assert.Equal(5, receiver.TunerType);
        // A factor of 100 is 20 dB: the carrier's offset must outweigh the empty 100 kHz offset by
        // that much.
        Assert.True(Power(samples, 200_000, 1_024_000) > 100 * Power(samples, 100_000, 1_024_000));

        // Raising the tuning by 100 kHz moves the carrier from +200 kHz to +100 kHz.
        receiver.Tune(100_100_000);
        samples = Settled(receiver);
        Assert.True(Power(samples, 100_000, 1_024_000) > 100 * Power(samples, 200_000, 1_024_000));
    }

    [Fact]
    public void RtlTcpReceiver_Streaming_DeliversTheRateSet()
    {
        int port = FreePort();
        using IRunningProgram server = StartStandIn(port);
        using RtlTcpReceiver receiver = new("127.0.0.1", port);
        receiver.SetSampleRate(1_024_000);
        receiver.Start();

        ReadFor(receiver, TimeSpan.FromSeconds(0.5)); // what was sent before the rate command, and what the socket holds
        long first = receiver.SamplesRead;
        // The time actually spent, not the time asked for, is used as the divisor.
        TimeSpan took = ReadFor(receiver, TimeSpan.FromSeconds(1.5));

        // The stand-in starts at 2.048 MS/s, so only the rate sent gives about a million a second.
        double rate = (receiver.SamplesRead - first) / took.TotalSeconds;
        // The bounds are 819,200 to 1,228,800 samples a second; the starting 2,048,000 would fall
        // outside them.
        Assert.InRange(rate, 0.8 * 1_024_000, 1.2 * 1_024_000);
    }

    [Fact]
    public void RtlTcpReceiver_ServerGoneWhileStreaming_ReadThrowsIOException()
    {
        int port = FreePort();
        // Not in a using, because the test disposes it partway through to end the server.
        IRunningProgram server = StartStandIn(port);
        using RtlTcpReceiver receiver = new("127.0.0.1", port);
        receiver.Start();
        ComplexF[] buffer = new ComplexF[16384];
        // One read first shows the stream was flowing before the server goes.
        Assert.True(receiver.Read(buffer) > 0);

        server.Dispose();

        // What was already on its way is read first.
        ReceiverException dropped = Assert.Throws<ReceiverException>(() => ReadFor(receiver, TimeSpan.FromSeconds(10)));
        // The loss surfaces as a ReceiverException whose problem is Unplugged, and streaming
        // stops.
        Assert.Equal(ReceiverProblem.Unplugged, dropped.Problem);
        Assert.False(receiver.IsStreaming);
    }

    [Fact]
    public void RtlTcpReceiver_NobodyListening_StartThrowsIOException()
    {
        using RtlTcpReceiver receiver = new("127.0.0.1", FreePort());

        // RtlSdrReceiver retries on IOException alone, which a SocketException is not.
        Assert.IsAssignableFrom<IOException>(Record.Exception(receiver.Start));
        // A failed Start leaves the receiver not streaming.
        Assert.False(receiver.IsStreaming);
    }

    [Fact]
    public void RtlSdrReceiver_BySerial_StartsItsOwnRtlTcpAndStreams()
    {
        int port = FreePort();
        // RtlTcpProgram is given a runner on which rtl_tcp has been chosen as the program under
        // stubs/.
        RtlTcpProgram program = new(StandInRunner());
        // The receiver is disposed at the end of this block, so the probe after it runs once its
        // server should be gone.
        using (RtlSdrReceiver receiver = new(program, "00000001", port))
        {
            receiver.Start();
            ComplexF[] buffer = new ComplexF[4096];
            Assert.True(receiver.Read(buffer) > 0);
            Assert.Equal(5, receiver.TunerType);
        }

        // Disposing ends its rtl_tcp, so nothing serves the port any more.
        Assert.False(RtlTcpProbe.IsServer("127.0.0.1", port, TimeSpan.FromSeconds(1)));
    }

    [Fact]
    public void RtlSdrReceiver_DongleNotPluggedIn_SaysNotFound()
    {
        using RtlSdrReceiver receiver = new(new RtlTcpProgram(StandInRunner()), "#3", FreePort());

        // The failure comes from Start, not from the constructor above it.
        ReceiverException error = Assert.Throws<ReceiverException>(receiver.Start);
        Assert.Equal(ReceiverProblem.NotFound, error.Problem);
    }

    [Theory]
    [InlineData("recording_145500000Hz.wav")]
    [InlineData("recording.sigmf-meta")]
    [InlineData("recording_145500000Hz_250000sps.cu8")]
    public void IqFileReceiver_Recording_PlaysItsSamplesAtItsTuning(string name)
    {
        (float I, float Q)[] written = [(0.5f, -0.5f), (-1f, 1f), (0f, 0.25f)];
        // The extension picks the format WriteRecording writes. The frequency can only come from
        // the name for WAV and cu8, and the rate too for cu8; for SigMF both come from the
        // metadata.
        string path = Path.Join(_folder, name);
        WriteRecording(path, written);

        using IqFileReceiver receiver = new(path);
        receiver.Start();
        // Eight slots for three samples, so the count read shows where the file ends.
        ComplexF[] read = new ComplexF[8];
        int count = receiver.Read(read);

        Assert.Equal(145_500_000, receiver.CenterFrequencyHz);
        Assert.Equal(250_000, receiver.SampleRateHz);
        Assert.Equal(written.Length, count);
        for (int index = 0; index < count; index++)
        {
            // The 0.01 tolerance covers cu8's 8-bit steps: 0.5 is stored as 191 and 0.25 as 159,
            // each off by less than 0.003 in value.
            Assert.Equal(written[index].I, read[index].Re, 0.01f);
            Assert.Equal(written[index].Q, read[index].Im, 0.01f);
        }

        // The end of the recording ends the reading.
        Assert.Equal(0, receiver.Read(read));
        Assert.True(receiver.HasEnded);
    }

    [Fact]
    public void VendorLibraries_FileThatWillNotLoad_IsReportedWhereNoOtherLoads()
    {
        string[] candidates = [Path.Join(_folder, "one.so"), Path.Join(_folder, "two.so")];
        File.WriteAllText(candidates[0], "not a library");

        // Only the first candidate exists. The third argument is called to load a found file and
        // returns this error text.
        LibraryLookup lookup = VendorLibraries.Lookup(candidates, File.Exists, _ => "invalid ELF header");

        // The file is found but fails to load, so the lookup records both where it was and why it
        // failed.
        Assert.False(lookup.IsLoaded);
        Assert.Equal(candidates[0], lookup.FoundAt);
        Assert.Equal("invalid ELF header", lookup.LoadError);
    }

    [Fact]
    public void AirspyReceiver_LibraryMissing_StandsInAsUnavailable()
    {
        // As the program builds a HydraSDR receiver: a library that is not there gives a stand-in saying so.
        AirspyException error = Assert.Throws<AirspyException>(() => new AirspyReceiver(new HydraSdrNativeLibrary(), 0, family: AirspyFamily.HydraSdr));
        using UnavailableReceiver standIn = new(new ReceiverInfo("hydrasdr", "HydraSDR RFOne", "0"), error);

        Assert.Equal(AirspyProblem.LibraryMissing, error.Problem);
        // UnavailableReceiver's Start throws an AirspyException whose Problem, read through
        // ReceiverException, is LibraryMissing. The cast works because AirspyException derives
        // from ReceiverException.
        Assert.Equal(ReceiverProblem.LibraryMissing, ((ReceiverException)Assert.Throws<AirspyException>(standIn.Start)).Problem);
    }

    [Fact]
    public void LinuxUsbDevices_DevicesFolder_ListsDevicesAndTellsTheirKind()
    {
        // Each device folder holds idVendor, idProduct and, optionally, product; "usb1" has no
        // product file.
        WriteUsbDevice("1-1", "0bda", "2838", "RTL2838UHIDIR");
        WriteUsbDevice("usb1", "1d6b", "0002", null);
        // An interface folder with a colon in its name and no id files must not be listed.
        Directory.CreateDirectory(Path.Join(_folder, "1-1:1.0"));

        IReadOnlyList<UsbDevice> devices = new LinuxUsbDevices(_folder).List();

        // Hex text is read as numbers (0bda → 0x0bda), and a missing product name becomes an empty
        // string.
        Assert.Equal(new[] { new UsbDevice(0x0bda, 0x2838, "RTL2838UHIDIR"), new UsbDevice(0x1d6b, 0x0002, "") }, devices);
        // Only the 0bda:2838 device is recognised, as "rtlusb".
        Assert.Equal(new[] { "rtlusb", null }, devices.Select(ReceiverFamilies.KindOf));
    }

    /// <summary>The stubs/ folder beside the solution.</summary>
    internal static string Stubs
    {
        get
        {
            // Climbs up from the test output folder until one holds Selrovel.slnx.
            DirectoryInfo? folder = new(AppContext.BaseDirectory);
            while (folder is not null && !File.Exists(Path.Join(folder.FullName, "Selrovel.slnx")))
            {
                folder = folder.Parent;
            }

            return Path.Join(folder!.FullName, "stubs");
        }
    }

    /// <summary>A stand-in program, built into stubs/<paramref name="name"/>/bin.</summary>
    internal static string StandInProgram(string name) =>
        Path.Join(Stubs, name, "bin", OperatingSystem.IsWindows() ? name + ".exe" : name);

    /// <summary>The program's own runner, with the stand-in chosen as rtl_tcp the way a person chooses one.</summary>
    private static ProgramRunner StandInRunner()
    {
        ProgramRunner runner = new();
        // Choose maps the name rtl_tcp to the program's built path.
        runner.Choose("rtl_tcp", StandInProgram("rtl_tcp"));
        return runner;
    }

    /// <summary>Starts the stand-in as RtlTcpProgram starts rtl_tcp, and waits until it listens.</summary>
    private static IRunningProgram StartStandIn(int port)
    {
        IRunningProgram server = new RtlTcpProgram(StandInRunner()).StartServer(0, port)!;
        Stopwatch clock = Stopwatch.StartNew();
        // Polls the server's output every 20 ms. It fails with the output so far if the process
        // exits or 10 seconds pass.
        while (!server.Output.Contains("listening..."))
        {
            Assert.False(server.HasExited || clock.Elapsed > TimeSpan.FromSeconds(10), string.Join('\n', server.Output));
            Thread.Sleep(20);
        }

        return server;
    }

    /// <summary>A loopback port that nothing listens on.</summary>
    internal static int FreePort()
    {
        // Port 0 makes the system assign a free port; the listener is stopped so the port is left
        // unused.
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Reads for as long as asked, and says how long that took.</summary>
    internal static TimeSpan ReadFor(IReceiver receiver, TimeSpan time)
    {
        ComplexF[] buffer = new ComplexF[16384];
        Stopwatch clock = Stopwatch.StartNew();
        while (clock.Elapsed < time)
        {
            // Read may return fewer than 16384 samples, so only the clock ends the loop.
            receiver.Read(buffer);
        }

        // The elapsed time can exceed the request by up to one read, which is why it is returned
        // instead of the request.
        return clock.Elapsed;
    }

    /// <summary>8192 samples, taken after what the last tuning leaves in the buffers.</summary>
    internal static ComplexF[] Settled(IReceiver receiver) =>
        Take(receiver, (long)(receiver.Capabilities.RetuneSettleTime.TotalSeconds * receiver.SampleRateHz * 2));

    /// <summary>8192 samples, after skipping as many as asked.</summary>
    internal static ComplexF[] Take(IReceiver receiver, long skip)
    {
        ComplexF[] samples = new ComplexF[8192];
        // Skips in chunks no larger than the buffer or the remainder, so no more than skip samples
        // are thrown away. For example, a skip of 20,000 reads 8192, 8192, then 3616.
        for (long skipped = 0; skipped < skip;)
        {
            skipped += receiver.Read(samples.AsSpan(0, (int)Math.Min(samples.Length, skip - skipped)));
        }

        // Read can return short counts, so each call fills on from where the last one stopped.
        for (int have = 0; have < samples.Length;)
        {
            have += receiver.Read(samples.AsSpan(have));
        }

        return samples;
    }

    /// <summary>The power of the samples at one frequency offset.</summary>
    internal static double Power(ComplexF[] samples, double offsetHz, double rateHz)
    {
        // A single-bin DFT: each sample is turned by −2π·offset·n/rate, which brings a tone at
        // that offset to a constant phase so its terms add up.
        double re = 0, im = 0;
        for (int index = 0; index < samples.Length; index++)
        {
            (double sin, double cos) = Math.SinCos(-2 * Math.PI * offsetHz * index / rateHz);
            // This is (Re + j·Im)(cos + j·sin): the real part is Re·cos − Im·sin and the imaginary
            // part is Re·sin + Im·cos, with the angle negative.
            re += (samples[index].Re * cos) - (samples[index].Im * sin);
            im += (samples[index].Re * sin) + (samples[index].Im * cos);
        }

        // A squared magnitude, so a carrier at the offset grows with the square of the sample
        // count while noise grows only with the count.
        return (re * re) + (im * im);
    }

    /// <summary>Writes the samples at 250 kS/s and 145.5 MHz as the file's name says: a 16-bit WAV, a cf32 SigMF pair or raw cu8.</summary>
    private static void WriteRecording(string path, (float I, float Q)[] samples)
    {
        switch (Path.GetExtension(path))
        {
            case ".wav":
                byte[] wav = new byte[44 + (4 * samples.Length)];
                "RIFF"u8.CopyTo(wav);
                // The RIFF size counts everything after the first 8 bytes.
                BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(4), wav.Length - 8);
                "WAVEfmt "u8.CopyTo(wav.AsSpan(8));
                // A 16-byte fmt chunk: format 1 (PCM), 2 channels, 250,000 frames a second,
                // 1,000,000 bytes a second, 4 bytes a frame, 16 bits a sample.
                BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(16), 16);
                BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(20), 1);
                BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(22), 2);
                BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(24), 250_000);
                BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(28), 250_000 * 4);
                BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(32), 4);
                BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(34), 16);
                "data"u8.CopyTo(wav.AsSpan(36));
                BinaryPrimitives.WriteInt32LittleEndian(wav.AsSpan(40), 4 * samples.Length);
                for (int index = 0; index < samples.Length; index++)
                {
                    // Scaled by 32768 and clamped: -1 gives -32768, while 1 would give 32768 and
                    // is held to 32767.
                    BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(44 + (4 * index)), (short)Math.Clamp(samples[index].I * 32768, -32768, 32767));
                    BinaryPrimitives.WriteInt16LittleEndian(wav.AsSpan(46 + (4 * index)), (short)Math.Clamp(samples[index].Q * 32768, -32768, 32767));
                }

                File.WriteAllBytes(path, wav);
                break;
            case ".sigmf-meta":
                // The metadata gives the cf32_le type, the rate and, in the first capture, the
                // frequency. The samples go beside it in .sigmf-data.
                File.WriteAllText(path, """{"global": {"core:datatype": "cf32_le", "core:sample_rate": 250000}, "captures": [{"core:sample_start": 0, "core:frequency": 145500000}]}""");
                byte[] data = new byte[8 * samples.Length];
                for (int index = 0; index < samples.Length; index++)
                {
                    // Each sample takes 8 bytes: I, then Q, as little-endian 32-bit floats.
                    BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan(8 * index), samples[index].I);
                    BinaryPrimitives.WriteSingleLittleEndian(data.AsSpan((8 * index) + 4), samples[index].Q);
                }

                File.WriteAllBytes(Path.ChangeExtension(path, ".sigmf-data"), data);
                break;
            default:
                // Unsigned bytes centred on 127.5: -1 → 0, 1 → 255, 0.5 → 191.25 → 191, and 0 →
                // 127.5, which Math.Round takes to the even 128.
                File.WriteAllBytes(path, [.. samples.SelectMany(sample => new[] { sample.I, sample.Q }).Select(value => (byte)Math.Round(127.5 + (127.5 * value)))]);
                break;
        }
    }

    private void WriteUsbDevice(string name, string vendor, string product, string? productName)
    {
        string device = Path.Join(_folder, name);
        Directory.CreateDirectory(device);
        // Each value ends in a newline, as Linux sysfs files do, so the reader has to trim it.
        File.WriteAllText(Path.Join(device, "idVendor"), vendor + "\n");
        File.WriteAllText(Path.Join(device, "idProduct"), product + "\n");
        if (productName is not null)
        {
            File.WriteAllText(Path.Join(device, "product"), productName + "\n");
        }
    }
}
