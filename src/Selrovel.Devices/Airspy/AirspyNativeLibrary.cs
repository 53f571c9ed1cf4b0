using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Selrovel.Dsp;

namespace Selrovel.Devices.Airspy;

/// <summary>
/// The Airspy host library (libairspy), for the Airspy R2 and Mini: the library
/// <see cref="HydraSdrNativeLibrary"/> was cut from, with the same calling convention and the
/// same <c>airspy_transfer_t</c>, so the two differ only in which library they import.
/// </summary>
public sealed partial class AirspyNativeLibrary : IAirspyNative
{
    private const string Library = "airspy";

    private static readonly string[] Candidates = OperatingSystem.IsMacOS()
        ? ["libairspy.0.dylib", "libairspy.dylib",
           "/opt/homebrew/lib/libairspy.0.dylib", "/opt/homebrew/lib/libairspy.dylib",
           "/usr/local/lib/libairspy.0.dylib", "/usr/local/lib/libairspy.dylib"]
        : OperatingSystem.IsWindows() ? ["airspy.dll", "libairspy.dll"]
                                      : ["libairspy.so.0", "libairspy.so"];

    private static nint _loaded;

    private static readonly System.Threading.Lock LoadGate = new();

    /// <summary>
    /// The pinned sink behind each handle, so the unmanaged callback can find the
    /// managed receiver again.
    /// </summary>
    private static readonly ConcurrentDictionary<nint, GCHandle> Sinks = new();

    /// <summary>
    /// Registers the file for the Advanced tab as soon as the type is constructed,
    /// without loading it.
    /// </summary>
    public AirspyNativeLibrary() => DeviceLibraries.Register(Library, Loaded);

    public bool IsAvailable => Loaded() != 0;

    public unsafe int ListDevices(Span<ulong> serials)
    {
        // An empty span pins to a null pointer, so the library gets a null buffer with a count of
        // 0.
        fixed (ulong* p = &serials.GetPinnableReference())
            return airspy_list_devices(p, serials.Length);
    }

    public unsafe int Open(ulong serial, out nint device)
    {
        nint opened = 0;
        // Serial 0 asks for whichever device is found first.
        int rc = serial == 0 ? airspy_open(&opened) : airspy_open_sn(&opened, serial);
        device = opened;
        return rc;
    }

    public int Close(nint device) => airspy_close(device);

    public unsafe int ReadSerial(nint device, out ulong serial)
    {
        PartIdSerial serialNumber = default;
        int rc = airspy_board_partid_serialno_read(device, &serialNumber);
        // The serial is the last two words of the record, with Serial2 as the high half and
        // Serial3 as the low half. For example, Serial2 = 0x1 and Serial3 = 0x2 give
        // 0x0000000100000002. The part-ID words and the first two serial words are read but not
        // used.
        serial = ((ulong)serialNumber.Serial2 << 32) | serialNumber.Serial3;
        return rc;
    }

    public unsafe int GetSampleRateCount(nint device, out int count)
    {
        uint n = 0;
        // A buffer length of 0 asks for the number of rates rather than the rates; the count lands
        // in n. Call this first to size the span passed to GetSampleRates.
        int rc = airspy_get_samplerates(device, &n, 0);
        count = (int)n;
        return rc;
    }

    public unsafe int GetSampleRates(nint device, Span<uint> rates)
    {
        // The library writes at most rates.Length entries, so a span shorter than the count from
        // GetSampleRateCount gets only the first rates.
        fixed (uint* p = &rates.GetPinnableReference())
            return airspy_get_samplerates(device, p, (uint)rates.Length);
    }

    public int SetSampleRate(nint device, uint sampleRateHz) => airspy_set_samplerate(device, sampleRateHz);

    public int SetSampleType(nint device, AirspySampleType sampleType) => airspy_set_sample_type(device, (int)sampleType);

    public int SetFrequency(nint device, uint frequencyHz) => airspy_set_freq(device, frequencyHz);

    public int SetLinearityGain(nint device, byte value) => airspy_set_linearity_gain(device, value);

    public int SetRfBias(nint device, byte value) => airspy_set_rf_bias(device, value);

    public int SetPacking(nint device, byte value) => airspy_set_packing(device, value);

    public unsafe int StartRx(nint device, IAirspySampleSink sink)
    {
        // The callback is a static unmanaged function pointer, not a delegate, so nothing has to
        // be kept alive for the garbage collector while streaming. The context travels back to
        // OnTransfer in each transfer record: a handle to the sink, freed by StopRx.
        delegate* unmanaged[Cdecl]<Transfer*, int> callback = &OnTransfer;
        return SinkHandles.Start(Sinks, device, sink, context => airspy_start_rx(device, callback, context));
    }

    public int StopRx(nint device)
    {
        // Streaming is stopped before the sink handle is freed, so no transfer can still be
        // resolving that handle once it is released.
        int rc = airspy_stop_rx(device);
        if (Sinks.TryRemove(device, out GCHandle handle)) handle.Free();
        return rc;
    }

    public int IsStreaming(nint device) => airspy_is_streaming(device);

    public unsafe string? VersionString(nint device)
    {
        // The buffer is 128 bytes but only 127 are offered to the library. stackalloc memory is
        // zeroed by default, so the last byte stays a terminator for PtrToStringUTF8 even if the
        // version fills the rest.
        byte* buffer = stackalloc byte[128];
        return airspy_version_string_read(device, buffer, 127) == 0 ? Marshal.PtrToStringUTF8((nint)buffer) : null;
    }

    /// <summary>
    /// Invoked on the driver's thread for every transfer; hands the samples and the
    /// dropped-sample count to the sink behind the transfer's context handle.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe int OnTransfer(Transfer* transfer)
    {
        // The context must be the IntPtr of a GCHandle. If its target is not a sample sink, the
        // transfer is dropped rather than thrown on the driver's thread.
        if (GCHandle.FromIntPtr(transfer->Context).Target is IAirspySampleSink sink)
        {
            // The span reads SampleCount ComplexF values straight from the library's buffer. It is
            // only valid during this call, so the sink must copy anything it keeps.
            sink.OnSamples(new ReadOnlySpan<ComplexF>(transfer->Samples, transfer->SampleCount),
                transfer->DroppedSamples);
        }
        // Every transfer returns 0, including ones that had no sink.
        return 0;
    }

    private static nint Loaded()
    {
        using (LoadGate.EnterScope())
        {
            // A failed load leaves _loaded at 0, so each later call tries the candidates again. A
            // successful load is cached and noted only once.
            if (_loaded == 0)
            {
                // When the lookup cannot say where the file was found, the bare library name is
                // recorded instead.
                if ((_loaded = DeviceLibraries.LoadFirst(Candidates, out LibraryLookup lookup)) != 0)
                    VendorLibraries.NoteLoaded(Library, lookup.FoundAt ?? Library, LibraryVersion);
            }
            return _loaded;
        }
    }

    private static unsafe string LibraryVersion()
    {
        LibVersion version = default;
        airspy_lib_version(&version);
        // Invariant culture keeps the version as dotted integers whatever the user's locale.
        return string.Create(CultureInfo.InvariantCulture, $"{version.Major}.{version.Minor}.{version.Revision}");
    }

    // =========================================================== native shape

    [StructLayout(LayoutKind.Sequential)]
    private struct LibVersion
    {
        public uint Major;
        public uint Minor;
        public uint Revision;
    }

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

    /// <summary>
    /// <c>airspy_transfer_t</c>.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Transfer
    {
        /// <summary>
        /// This layout must match the native record field for field, with libairspy's trailing
        /// sample type.
        /// </summary>
        public nint Device;
        public nint Context;
        public unsafe void* Samples;
        public int SampleCount;
        public ulong DroppedSamples;
        public int SampleType;
    }

    // ======================================================= native imports

    [LibraryImport(Library)] private static unsafe partial void airspy_lib_version(LibVersion* version);
    [LibraryImport(Library)] private static unsafe partial int airspy_list_devices(ulong* serials, int count);
    [LibraryImport(Library)] private static unsafe partial int airspy_open(nint* device);
    [LibraryImport(Library)] private static unsafe partial int airspy_open_sn(nint* device, ulong serialNumber);
    [LibraryImport(Library)] private static partial int airspy_close(nint device);
    [LibraryImport(Library)] private static unsafe partial int airspy_board_partid_serialno_read(nint device, PartIdSerial* read);
    [LibraryImport(Library)] private static unsafe partial int airspy_get_samplerates(nint device, uint* buffer, uint length);
    [LibraryImport(Library)] private static partial int airspy_set_samplerate(nint device, uint samplerate);
    [LibraryImport(Library)] private static partial int airspy_set_sample_type(nint device, int sampleType);
    [LibraryImport(Library)] private static partial int airspy_set_freq(nint device, uint frequencyHz);
    [LibraryImport(Library)] private static partial int airspy_set_linearity_gain(nint device, byte value);
    [LibraryImport(Library)] private static partial int airspy_set_rf_bias(nint device, byte value);
    [LibraryImport(Library)] private static partial int airspy_set_packing(nint device, byte value);
    [LibraryImport(Library)] private static unsafe partial int airspy_start_rx(nint device, delegate* unmanaged[Cdecl]<Transfer*, int> callback, nint context);
    [LibraryImport(Library)] private static partial int airspy_stop_rx(nint device);
    [LibraryImport(Library)] private static partial int airspy_is_streaming(nint device);
    [LibraryImport(Library)] private static unsafe partial int airspy_version_string_read(nint device, byte* version, byte length);
}
