using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Selrovel.Devices;
using Selrovel.Devices.Airspy;
using Selrovel.Devices.AirspyHf;
using Selrovel.Devices.BladeRf;
using Selrovel.Devices.Fobos;
using Selrovel.Devices.HackRf;
using Selrovel.Devices.Sdrplay;
using Selrovel.Dsp;

namespace Selrovel.Tests;

/// <summary>
/// The vendor receivers on their stand-in libraries (stubs/vendor-libs), each built as the program builds
/// it: listed, opened by the serial listed, tuned, streaming, stopped; and the failure each one checks for.
/// The stand-ins' carrier is at 100.1 MHz.
/// </summary>
[Collection(VendorLibrariesCollection.Name)]
public sealed class VendorTests
{
    /// <summary>
    /// With the carrier at 100.1 MHz, Tuning puts it at +100 kHz in the baseband and Retuning puts
    /// it at -100 kHz.
    /// </summary>
    private const long Tuning = 100_000_000, Retuning = 100_200_000;

    [Fact]
    public void AirspyReceiver_OnItsStandIn_ListsOpensTunesAndStreams()
    {
        AirspyNativeLibrary native = new();
        // Assert.Single fails unless exactly one serial is listed, and returns it; the Airspy
        // constructor takes the serial as a number, hence Hex.
        string serial = Assert.Single(AirspyReceiver.List(native));
        using AirspyReceiver receiver = new(native, Hex(serial));
        Assert.Equal(new ReceiverInfo("airspy", "Airspy R2", serial), receiver.Info);
        Assert.Equal("Selrovel stand-in Airspy", receiver.Firmware);

        receiver.SetSampleRate(2_500_000);
        StreamsWhereTuned(receiver);
    }

    [Fact]
    public void AirspyReceiver_AlreadyOpen_IsInUse()
    {
        AirspyNativeLibrary native = new();
        ulong serial = Hex(Assert.Single(AirspyReceiver.List(native)));
        using AirspyReceiver first = new(native, serial);

        // A second open of the same serial on the same library, while the first is still held,
        // must fail as InUse rather than share the device.
        AirspyException error = Assert.Throws<AirspyException>(() => new AirspyReceiver(native, serial));
        Assert.Equal(AirspyProblem.InUse, error.Problem);
    }

    [Fact]
    public void HydraSdrReceiver_OnItsStandIn_ListsOpensTunesAndStreams()
    {
        HydraSdrNativeLibrary native = new();
        // The HydraSDR library is listed through AirspyReceiver.List; only the family argument
        // below changes the reported driver and model.
        string serial = Assert.Single(AirspyReceiver.List(native));
        using AirspyReceiver receiver = new(native, Hex(serial), family: AirspyFamily.HydraSdr);
        Assert.Equal(new ReceiverInfo("hydrasdr", "HydraSDR RFOne", serial), receiver.Info);

        receiver.SetSampleRate(2_500_000);
        StreamsWhereTuned(receiver);
    }

    [Fact]
    public void HydraSdrReceiver_UnpluggedWhileStreaming_SaysSo()
    {
        HydraSdrNativeLibrary native = new();
        using AirspyReceiver receiver = new(native, Hex(Assert.Single(AirspyReceiver.List(native))), family: AirspyFamily.HydraSdr);
        receiver.SetSampleRate(2_500_000);

        // Problem must be Unplugged, and IsStreaming false afterwards, so the receiver has stopped
        // itself rather than left a dead stream running.
        Assert.Equal(AirspyProblem.Unplugged, Assert.Throws<AirspyException>(() => ReadUntilUnplugged(receiver)).Problem);
        Assert.False(receiver.IsStreaming);
    }

    [Fact]
    public void AirspyHfReceiver_OnItsStandIn_ListsOpensTunesAndStreams()
    {
        AirspyHfNativeLibrary native = new();
        string serial = Assert.Single(AirspyHfReceiver.List(native));
        using AirspyHfReceiver receiver = new(native, Hex(serial));
        Assert.Equal(new ReceiverInfo("airspyhf", "Airspy HF+", serial), receiver.Info);
        // The HF+ already reports 912 kHz when opened, so this test tunes and streams without
        // calling SetSampleRate.
        Assert.Equal(912_000, receiver.SampleRateHz);

        StreamsWhereTuned(receiver);
    }

    [Fact]
    public void AirspyHfReceiver_SerialNotPluggedIn_IsNotFoundAndNamesTheOneThatIs()
    {
        AirspyHfNativeLibrary native = new();
        string plugged = Assert.Single(AirspyHfReceiver.List(native));

        // A serial that is not the listed one must give NotFound, with Said carrying the serial
        // that is plugged in.
        ReceiverException error = Assert.Throws<ReceiverException>(() => new AirspyHfReceiver(native, 0x0123456789ABCDEF));
        Assert.Equal(ReceiverProblem.NotFound, error.Problem);
        Assert.Equal(plugged, error.Said);
    }

    [Fact]
    public void HackRfReceiver_OnItsStandIn_ListsOpensTunesAndStreams()
    {
        HackRfNativeLibrary native = new();
        string serial = Assert.Single(HackRfReceiver.List(native));
        using HackRfReceiver receiver = new(native, serial);
        Assert.Equal(new ReceiverInfo("hackrf", "HackRF One", serial), receiver.Info);

        receiver.SetSampleRate(2_000_000);
        StreamsWhereTuned(receiver);
    }

    [Fact]
    public void HackRfReceiver_AlreadyOpen_IsInUse()
    {
        HackRfNativeLibrary native = new();
        string serial = Assert.Single(HackRfReceiver.List(native));
        using HackRfReceiver first = new(native, serial);

        Assert.Equal(ReceiverProblem.InUse, Assert.Throws<ReceiverException>(() => new HackRfReceiver(native, serial)).Problem);
    }

    [Fact]
    public void BladeRfReceiver_OnItsStandIn_ListsOpensTunesAndStreams()
    {
        BladeRfNativeLibrary native = new();
        string serial = Assert.Single(BladeRfReceiver.List(native));
        using BladeRfReceiver receiver = new(native, serial);
        Assert.Equal(new ReceiverInfo("bladerf", "bladeRF 2.0 micro", serial), receiver.Info);

        receiver.SetSampleRate(2_000_000);
        StreamsWhereTuned(receiver);
    }

    [Fact]
    public void BladeRfReceiver_UnpluggedWhileStreaming_SaysSo()
    {
        BladeRfNativeLibrary native = new();
        using BladeRfReceiver receiver = new(native, Assert.Single(BladeRfReceiver.List(native)));
        receiver.SetSampleRate(2_000_000);

        Assert.Equal(ReceiverProblem.Unplugged, Assert.Throws<ReceiverException>(() => ReadUntilUnplugged(receiver)).Problem);
        Assert.False(receiver.IsStreaming);
    }

    [Fact]
    public void FobosReceiver_OnItsStandIn_ListsOpensTunesAndStreams()
    {
        FobosNativeLibrary native = new();
        string serial = Assert.Single(FobosReceiver.List(native));
        using FobosReceiver receiver = new(native, serial);
        Assert.Equal(new ReceiverInfo("fobos", "Fobos SDR", serial), receiver.Info);

        receiver.SetSampleRate(8_000_000);
        StreamsWhereTuned(receiver);
    }

    [Fact]
    public void FobosReceiver_AlreadyOpen_IsInUse()
    {
        FobosNativeLibrary native = new();
        string serial = Assert.Single(FobosReceiver.List(native));
        using FobosReceiver first = new(native, serial);

        Assert.Equal(ReceiverProblem.InUse, Assert.Throws<ReceiverException>(() => new FobosReceiver(native, serial)).Problem);
    }

    [Fact]
    public void SdrplayReceiver_OnItsStandIn_ListsOpensTunesAndStreams()
    {
        SdrplayNativeLibrary native = new();
        Assert.True(native.IsServiceRunning);
        (string serial, string model) = Assert.Single(SdrplayReceiver.List(native, Options));
        using SdrplayReceiver receiver = new(native, serial, Options);
        Assert.Equal(new ReceiverInfo("sdrplay", "RSP1A", serial), receiver.Info);
        Assert.Equal("RSP1A", model);

        receiver.SetSampleRate(2_000_000);
        StreamsWhereTuned(receiver);
        // Taken while it is held, the RSP is no longer listed as free.
        Assert.Empty(SdrplayReceiver.List(native, Options));
    }

    [Fact]
    public void SdrplayReceiver_UnpluggedWhileStreaming_SaysSoAndGivesTheRspBack()
    {
        SdrplayNativeLibrary native = new();
        using SdrplayReceiver receiver = new(native, Assert.Single(SdrplayReceiver.List(native, Options)).Identity, Options);
        receiver.SetSampleRate(2_000_000);

        Assert.Equal(ReceiverProblem.Unplugged, Assert.Throws<ReceiverException>(() => ReadUntilUnplugged(receiver)).Problem);
        // After the unplug the RSP is listed as free again, although the receiver has not yet been
        // disposed.
        Assert.Single(SdrplayReceiver.List(native, Options));
    }

    [Fact]
    public void SdrplayNativeLibrary_ChosenFile_IsTakenByItsName()
    {
        // The Linux versioned name and an upper-case Windows name both count as the SDRplay
        // library, while another vendor's file name does not.
        Assert.True(SdrplayNativeLibrary.IsItsLibrary("libsdrplay_api.so.3"));
        Assert.True(SdrplayNativeLibrary.IsItsLibrary("SDRPLAY_API.DLL"));
        Assert.False(SdrplayNativeLibrary.IsItsLibrary("airspy.dll"));
    }

    /// <summary>The SDRplay options with no warm-up, which the stand-in does not need.</summary>
    private static SdrplayOptions Options { get; } = new() { WarmUp = TimeSpan.Zero };

    /// <summary>
    /// Parses the listed serial as hexadecimal, so "1A" becomes 26; a serial with non-hex
    /// characters throws a FormatException.
    /// </summary>
    private static ulong Hex(string serial) => ulong.Parse(serial, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);

    /// <summary>Tuned 100 kHz below the carrier, then 100 kHz above it while streaming, and below it again while stopped, the receiver hears it where each tuning puts it.</summary>
    private static void StreamsWhereTuned(IReceiver receiver)
    {
        // The rate is read once; the power checks use it to place ±100 kHz in the sampled band.
        int rate = receiver.SampleRateHz;
        receiver.Tune(Tuning);
        receiver.Start();
        Assert.True(receiver.IsStreaming);

        ComplexF[] samples = DevicesTests.Take(receiver, 0);
        // At Tuning the carrier sits at +100 kHz, so that bin must hold over 100 times (20 dB) the
        // power at -100 kHz.
        Assert.True(DevicesTests.Power(samples, 100_000, rate) > 100 * DevicesTests.Power(samples, -100_000, rate));

        receiver.Tune(Retuning);
        // Settled is used after the retune so the comparison is made on samples taken at Retuning,
        // where the carrier has moved to -100 kHz.
        samples = DevicesTests.Settled(receiver);
        Assert.True(DevicesTests.Power(samples, -100_000, rate) > 100 * DevicesTests.Power(samples, 100_000, rate));

        // Stopped with samples left unread, which the next start does not serve.
        Thread.Sleep(100);
        receiver.Stop();
        Assert.False(receiver.IsStreaming);
        // Once stopped, Read throws instead of returning buffered samples.
        Assert.Throws<InvalidOperationException>(() => receiver.Read(samples));

        receiver.Tune(Tuning);
        receiver.Start();
        samples = DevicesTests.Take(receiver, 0);
        // Unread samples from Retuning would show the carrier at -100 kHz, so finding it at +100
        // kHz proves the restart serves only fresh samples.
        Assert.True(DevicesTests.Power(samples, 100_000, rate) > 100 * DevicesTests.Power(samples, -100_000, rate));
    }

    /// <summary>Starts with the stand-in told to unplug 50 ms in, and reads until the receiver gives up.</summary>
    private static void ReadUntilUnplugged(IReceiver receiver)
    {
        // The variable is set only around Start, so only that start is armed; the finally removes
        // it even if Start throws, so later tests in this process do not unplug.
        setenv("SELROVEL_STANDIN_UNPLUG_MS", "50", 1);
        try
        {
            receiver.Start();
        }
        finally
        {
            unsetenv("SELROVEL_STANDIN_UNPLUG_MS");
        }

        // ReadFor is expected to throw once the unplug happens; ten seconds bounds the wait.
        DevicesTests.ReadFor(receiver, TimeSpan.FromSeconds(10));
    }

    /// <summary>The process's own environment, which the stand-ins read (.NET keeps a copy of its own).</summary>
    [DllImport("libc.so.6")]
    private static extern int setenv(string name, string value, int overwrite);

    [DllImport("libc.so.6")]
    private static extern int unsetenv(string name);
}

/// <summary>
/// The vendor tests run by themselves, after every other test (DevicesTests among them looks for a vendor
/// library that is not there), with the stand-ins built and their folder on the library path, and SDRplay's
/// service stand-in running.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class VendorLibrariesCollection : ICollectionFixture<VendorLibrariesFixture>
{
    /// <summary>
    /// The same name ties the Collection attribute on VendorTests to this definition and its
    /// fixture.
    /// </summary>
    public const string Name = "vendor libraries";
}

/// <summary>Builds the stand-ins (stubs/vendor-libs/build.sh), puts them on the library path and starts the service stand-in.</summary>
public sealed class VendorLibrariesFixture : IDisposable
{
    /// <summary>
    /// Captured before the constructor changes it, so Dispose can put it back; if it was unset,
    /// setting null in Dispose removes the variable again.
    /// </summary>
    private readonly string? _libraryPath = Environment.GetEnvironmentVariable("LD_LIBRARY_PATH");
    private readonly Process _service;

    public VendorLibrariesFixture()
    {
        string stubs = Path.Join(DevicesTests.Stubs, "vendor-libs");

        // Only stderr is redirected and read to its end before WaitForExit, so the build cannot
        // block on a full pipe; a nonzero exit fails the fixture showing that output.
        using (Process build = Process.Start(new ProcessStartInfo("bash", [Path.Join(stubs, "build.sh")]) { RedirectStandardError = true })!)
        {
            string errors = build.StandardError.ReadToEnd();
            build.WaitForExit();
            Assert.True(build.ExitCode == 0, errors);
        }

        string folder = Path.Join(stubs, "lib");
        Environment.SetEnvironmentVariable("LD_LIBRARY_PATH", _libraryPath is { Length: > 0 } ? folder + Path.PathSeparator + _libraryPath : folder);
        // Started after the path is set, so the service process inherits it.
        _service = Process.Start(Path.Join(folder, "sdrplay_apiService"));
    }

    public void Dispose()
    {
        // The service is killed and waited for before its handle is disposed and the library path
        // restored.
        _service.Kill();
        _service.WaitForExit();
        _service.Dispose();
        Environment.SetEnvironmentVariable("LD_LIBRARY_PATH", _libraryPath);
    }
}

/// <summary>
/// Lets this test host load device libraries (<see cref="VendorLibraries.MayLoadInProcess"/>), before any test
/// touches one: none but the stand-ins is on this machine's library path.
/// </summary>
internal static class HardwareTests
{
    /// <summary>
    /// A module initializer runs when the test assembly loads, so the switch is set before any test
    /// touches a device library.
    /// </summary>
    [ModuleInitializer]
    internal static void Allow() => Environment.SetEnvironmentVariable("SELROVEL_HARDWARE_TESTS", "1");
}
