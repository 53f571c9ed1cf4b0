/*
 * Wraps the native Fobos receiver library behind IFobosNative. The library is loaded lazily under
 * a lock, trying the platform's candidate files in order, and the constructor registers the load
 * function with DeviceLibraries. Each device method forwards to one imported entry point, passing
 * stack buffers for strings and out-values, and returns the library's integer status unchanged.
 * ListDevices and Serial instead turn failures into an empty list or null. The handle that Open
 * yields is what every per-device call takes.
 */
namespace Selrovel.Devices.Fobos;

using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

/// <summary>
/// libfobos by direct library import: device access in the same process.
///
/// <para>The library is loaded on first use from the first candidate that loads, and its version is noted with the other vendor libraries.</para>
/// </summary>
public sealed partial class FobosNativeLibrary : IFobosNative
{
    /// <summary>Every candidate library file for the current platform, in preference order.</summary>
    private static readonly string[] Candidates = OperatingSystem.IsMacOS()
        ? ["libfobos.0.dylib", "libfobos.dylib", "fobos.dylib", "/opt/homebrew/lib/libfobos.0.dylib", "/opt/homebrew/lib/libfobos.dylib", "/usr/local/lib/libfobos.0.dylib", "/usr/local/lib/libfobos.dylib"]
        : OperatingSystem.IsWindows()
            ? ["fobos.dll"]
            : ["libfobos.so.0", "libfobos.so"];

    /// <summary>Serialises loading the library.</summary>
    private static readonly Lock LoadGate = new();

    /// <summary>
    /// One name serves the imports, the registration and the load note, so changing it here changes
    /// all three together.
    /// </summary>
    private const string Library = "fobos";

    /// <summary>
    /// Zero means not loaded yet or the last attempt failed. Because zero is retried, a failed load
    /// is tried again on the next call. It is touched only under LoadGate.
    /// </summary>
    private static nint _loaded;

    /// <summary>
    /// The Loaded method itself is registered, not a handle, so nothing is loaded until someone
    /// asks.
    /// </summary>
    public FobosNativeLibrary()
        => DeviceLibraries.Register(Library, Loaded);

    /// <summary>
    /// Asking for availability is what triggers the first load attempt.
    /// </summary>
    public bool IsAvailable => Loaded() != 0;

    public IReadOnlyList<string> ListDevices()
    {
        // A zero or negative count, including an error status, returns an empty list without
        // calling the list function.
        int count = fobos_rx_get_device_count();
        if (count <= 0)
        {
            return [];
        }

        unsafe
        {
            // fobos_rx_list_devices writes the serials into one buffer, separated by spaces.
            byte* serials = stackalloc byte[(count * 64) + 1];
            // The buffer allows 64 bytes per serial plus a terminator, so two devices get 129
            // bytes. A negative status gives an empty list, and RemoveEmptyEntries drops repeated
            // or trailing spaces.
            return fobos_rx_list_devices(serials) < 0
                ? []
                : (Marshal.PtrToStringUTF8((nint)serials) ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        }
    }

    public int Open(uint index, out nint device)
    {
        unsafe
        {
            // Starts at zero, so if the library writes nothing, the caller gets a zero handle
            // alongside the status.
            nint opened = 0;
            int status = fobos_rx_open(&opened, index);
            device = opened;
            return status;
        }
    }

    public int Close(nint device) => fobos_rx_close(device);

    public string? Serial(nint device)
    {
        unsafe
        {
            // The library fills all five 64-byte buffers, but only the serial is read back.
            byte* hardware = stackalloc byte[64], version = stackalloc byte[64], manufacturer = stackalloc byte[64], product = stackalloc byte[64], serial = stackalloc byte[64];
            // Any nonzero status yields null, not just negative ones.
            return fobos_rx_get_board_info(device, hardware, version, manufacturer, product, serial) != 0
                ? null
                : Marshal.PtrToStringUTF8((nint)serial);
        }
    }

    public int SetSampleRate(nint device, double sampleRateHz)
    {
        unsafe
        {
            // The rate the library reports as actually set is discarded; only the status is
            // returned.
            double actual;
            return fobos_rx_set_samplerate(device, sampleRateHz, &actual);
        }
    }

    public int SetFrequency(nint device, double frequencyHz)
    {
        unsafe
        {
            // As with the sample rate, the actual frequency the library reports is dropped.
            double actual;
            return fobos_rx_set_frequency(device, frequencyHz, &actual);
        }
    }

    public int SetLnaGain(nint device, uint value) => fobos_rx_set_lna_gain(device, value);

    public int SetVgaGain(nint device, uint value) => fobos_rx_set_vga_gain(device, value);

    public int StartSync(nint device, uint blockSamples) => fobos_rx_start_sync(device, blockSamples);

    public int ReadSync(nint device, Span<float> block, out uint samples)
    {
        uint returned = 0;
        int status;
        unsafe
        {
            fixed (float* destination = &block.GetPinnableReference())
            {
                status = fobos_rx_read_sync(device, destination, &returned);
            }
        }

        // The block holds interleaved I/Q floats, so the reported count is capped at half its
        // length: a 1024-float block caps at 512. A nonzero status reports zero samples.
        samples = status == 0 ? (uint)Math.Min(returned, block.Length / 2) : 0;
        return status;
    }

    public int StopSync(nint device) => fobos_rx_stop_sync(device);

    /// <summary>Loads libfobos on first use and returns its handle, or zero when it cannot be loaded.</summary>
    private static nint Loaded()
    {
        using Lock.Scope _ = LoadGate.EnterScope();
        // The assignment inside the condition means the version is noted only on the load that
        // succeeds. Later calls return the cached handle.
        if (_loaded == 0 && (_loaded = DeviceLibraries.LoadFirst(Candidates, out LibraryLookup found)) != 0)
        {
            // If no path is reported, the bare library name is noted instead. The version is
            // passed as a delegate.
            VendorLibraries.NoteLoaded(Library, found.FoundAt ?? Library, LibraryVersion);
        }

        return _loaded;
    }

    /// <summary><c>fobos_rx_get_api_info</c> — the library version, with the driver's when it reports one.</summary>
    private static string? LibraryVersion()
    {
        unsafe
        {
            byte* library = stackalloc byte[256], driver = stackalloc byte[256];
            // Any nonzero status leaves the version unknown.
            if (fobos_rx_get_api_info(library, driver) != 0)
            {
                return null;
            }

            string? libraryText = Marshal.PtrToStringUTF8((nint)library), driverText = Marshal.PtrToStringUTF8((nint)driver);
            // A library text of "1.0" with a driver text of "2.1" gives "1.0 (driver 2.1)". An
            // empty or missing driver text gives the library text alone.
            return driverText is { Length: > 0 } ? libraryText + " (driver " + driverText + ")" : libraryText;
        }
    }

    [LibraryImport(Library)]
    private static unsafe partial int fobos_rx_get_api_info(byte* libraryVersion, byte* driverVersion);

    [LibraryImport(Library)]
    private static partial int fobos_rx_get_device_count();

    [LibraryImport(Library)]
    private static unsafe partial int fobos_rx_list_devices(byte* serials);

    [LibraryImport(Library)]
    private static unsafe partial int fobos_rx_open(nint* device, uint index);

    [LibraryImport(Library)]
    private static partial int fobos_rx_close(nint device);

    [LibraryImport(Library)]
    private static unsafe partial int fobos_rx_get_board_info(nint device, byte* hardwareRevision, byte* firmwareVersion, byte* manufacturer, byte* product, byte* serial);

    [LibraryImport(Library)]
    private static unsafe partial int fobos_rx_set_samplerate(nint device, double value, double* actual);

    [LibraryImport(Library)]
    private static unsafe partial int fobos_rx_set_frequency(nint device, double value, double* actual);

    [LibraryImport(Library)]
    private static partial int fobos_rx_set_lna_gain(nint device, uint value);

    [LibraryImport(Library)]
    private static partial int fobos_rx_set_vga_gain(nint device, uint value);

    [LibraryImport(Library)]
    private static partial int fobos_rx_start_sync(nint device, uint bufferLength);

    [LibraryImport(Library)]
    private static unsafe partial int fobos_rx_read_sync(nint device, float* buffer, uint* actualLength);

    [LibraryImport(Library)]
    private static partial int fobos_rx_stop_sync(nint device);
}
