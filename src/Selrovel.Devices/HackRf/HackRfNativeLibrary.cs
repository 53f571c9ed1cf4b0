using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Selrovel.Devices.HackRf;

/// <summary>
/// The HackRF host library (libhackrf), one import per native function and the records laid out
/// like the C. The library is initialised (<c>hackrf_init</c>) once, when it first loads.
/// </summary>
public sealed partial class HackRfNativeLibrary : IHackRfNative
{
    private const string Library = "hackrf";

    private static readonly string[] Candidates = OperatingSystem.IsMacOS()
        ? ["libhackrf.0.dylib", "libhackrf.dylib",
           "/opt/homebrew/lib/libhackrf.0.dylib", "/opt/homebrew/lib/libhackrf.dylib",
           "/usr/local/lib/libhackrf.0.dylib", "/usr/local/lib/libhackrf.dylib"]
        : OperatingSystem.IsWindows() ? ["hackrf.dll", "libhackrf.dll"]
                                      : ["libhackrf.so.0", "libhackrf.so"];

    private static nint _loaded;

    private static readonly Lock LoadGate = new();

    /// <summary>
    /// The sink behind each device, held by a handle that travels as the transfer's
    /// <c>rx_ctx</c> and is freed by <see cref="StopRx"/>.
    /// </summary>
    private static readonly ConcurrentDictionary<nint, GCHandle> Sinks = new();

    /// <summary>Registers the library with the resolver, without loading it.</summary>
    public HackRfNativeLibrary() => DeviceLibraries.Register(Library, Loaded);

    public bool IsAvailable => Loaded() != 0;

    public unsafe IReadOnlyList<string> ListDevices()
    {
        DeviceList* list = hackrf_device_list();
        if (list is null)
            return [];
        try
        {
            List<string> serials = [];
            for (int index = 0; index < list->DeviceCount; index++)
                // A device whose serial could not be read has none; it is listed as empty text.
                serials.Add(Marshal.PtrToStringUTF8(list->SerialNumbers[index]) ?? string.Empty);
            return serials;
        }
        finally
        {
            hackrf_device_list_free(list);
        }
    }

    public unsafe int Open(string? serial, out nint device)
    {
        nint opened = 0;
        // A null serial asks for whichever device is found first.
        int status = serial is null ? hackrf_open(&opened) : hackrf_open_by_serial(serial, &opened);
        device = opened;
        return status;
    }

    public int Close(nint device) => hackrf_close(device);

    public unsafe string? SerialNumber(nint device)
    {
        PartIdSerial read = default;
        if (hackrf_board_partid_serialno_read(device, &read) != 0)
            return null;
        // The serial as hackrf_info writes it: its four words in hex, high word first.
        return string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{read.Serial0:x8}{read.Serial1:x8}{read.Serial2:x8}{read.Serial3:x8}");
    }

    public unsafe string VersionString(nint device)
    {
        // 255 bytes offered of 256 zeroed, so a terminator always remains.
        byte* buffer = stackalloc byte[256];
        return hackrf_version_string_read(device, buffer, 255) == 0 ? Marshal.PtrToStringUTF8((nint)buffer) ?? string.Empty : string.Empty;
    }

    public int SetSampleRate(nint device, double sampleRateHz) => hackrf_set_sample_rate(device, sampleRateHz);

    public int SetFrequency(nint device, ulong frequencyHz) => hackrf_set_freq(device, frequencyHz);

    public int SetLnaGain(nint device, uint gainDb) => hackrf_set_lna_gain(device, gainDb);

    public int SetVgaGain(nint device, uint gainDb) => hackrf_set_vga_gain(device, gainDb);

    public int SetAmpEnable(nint device, byte on) => hackrf_set_amp_enable(device, on);

    public int SetAntennaEnable(nint device, byte on) => hackrf_set_antenna_enable(device, on);

    public unsafe int StartRx(nint device, IHackRfSampleSink sink) =>
        SinkHandles.Start(Sinks, device, sink, context => hackrf_start_rx(device, &OnTransfer, context));

    public int StopRx(nint device)
    {
        // Streaming stops before the handle is freed, so no transfer resolves a freed handle.
        int status = hackrf_stop_rx(device);
        if (Sinks.TryRemove(device, out GCHandle handle)) handle.Free();
        return status;
    }

    public int IsStreaming(nint device) => hackrf_is_streaming(device);

    /// <summary>On libhackrf's thread, for every transfer: hands the valid bytes to the sink as signed I/Q.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe int OnTransfer(Transfer* transfer)
    {
        if (GCHandle.FromIntPtr(transfer->RxContext).Target is IHackRfSampleSink sink)
            sink.OnSamples(new ReadOnlySpan<sbyte>(transfer->Buffer, transfer->ValidLength));
        // 0 keeps the stream going.
        return 0;
    }

    private static nint Loaded()
    {
        using (LoadGate.EnterScope())
        {
            // A failed load leaves 0, so the next call tries again; a successful one initialises
            // the library once and is noted once.
            if (_loaded == 0 && (_loaded = DeviceLibraries.LoadFirst(Candidates, out LibraryLookup lookup)) != 0)
            {
                hackrf_init();
                VendorLibraries.NoteLoaded(Library, lookup.FoundAt ?? Library, LibraryVersion);
            }
            return _loaded;
        }
    }

    private static string LibraryVersion() =>
        $"{Marshal.PtrToStringUTF8(hackrf_library_release())} ({Marshal.PtrToStringUTF8(hackrf_library_version())})";

    // =========================================================== native shape

    /// <summary><c>hackrf_device_list_t</c>.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct DeviceList
    {
        public nint* SerialNumbers;
        public int* UsbBoardIds;
        public int* UsbDeviceIndex;
        public int DeviceCount;
        public nint UsbDevices;
        public int UsbDeviceCount;
    }

    /// <summary><c>read_partid_serialno_t</c>.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PartIdSerial
    {
        public uint PartId0;
        public uint PartId1;
        public uint Serial0;
        public uint Serial1;
        public uint Serial2;
        public uint Serial3;
    }

    /// <summary><c>hackrf_transfer</c>, read in place by the callback.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct Transfer
    {
        public nint Device;
        public sbyte* Buffer;
        public int BufferLength;
        public int ValidLength;
        public nint RxContext;
        public nint TxContext;
    }

    // ======================================================= native imports

    [LibraryImport(Library)] private static partial int hackrf_init();
    [LibraryImport(Library)] private static partial nint hackrf_library_version();
    [LibraryImport(Library)] private static partial nint hackrf_library_release();
    [LibraryImport(Library)] private static unsafe partial DeviceList* hackrf_device_list();
    [LibraryImport(Library)] private static unsafe partial void hackrf_device_list_free(DeviceList* list);
    [LibraryImport(Library)] private static unsafe partial int hackrf_open(nint* device);
    [LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)] private static unsafe partial int hackrf_open_by_serial(string serial, nint* device);
    [LibraryImport(Library)] private static partial int hackrf_close(nint device);
    [LibraryImport(Library)] private static unsafe partial int hackrf_board_partid_serialno_read(nint device, PartIdSerial* read);
    [LibraryImport(Library)] private static unsafe partial int hackrf_version_string_read(nint device, byte* version, byte length);
    [LibraryImport(Library)] private static partial int hackrf_set_sample_rate(nint device, double frequencyHz);
    [LibraryImport(Library)] private static partial int hackrf_set_freq(nint device, ulong frequencyHz);
    [LibraryImport(Library)] private static partial int hackrf_set_lna_gain(nint device, uint value);
    [LibraryImport(Library)] private static partial int hackrf_set_vga_gain(nint device, uint value);
    [LibraryImport(Library)] private static partial int hackrf_set_amp_enable(nint device, byte value);
    [LibraryImport(Library)] private static partial int hackrf_set_antenna_enable(nint device, byte value);
    [LibraryImport(Library)] private static unsafe partial int hackrf_start_rx(nint device, delegate* unmanaged[Cdecl]<Transfer*, int> callback, nint context);
    [LibraryImport(Library)] private static partial int hackrf_stop_rx(nint device);
    [LibraryImport(Library)] private static partial int hackrf_is_streaming(nint device);
}
