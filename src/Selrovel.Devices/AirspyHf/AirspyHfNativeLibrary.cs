using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Selrovel.Dsp;

namespace Selrovel.Devices.AirspyHf;

/// <summary>
/// The AirspyHF host library.
///
/// <para><b>Deliberately the same SHAPE as the Airspy plugin.</b> libairspyhf is a sibling of
/// libairspy&#8212;same calling convention, handle types and int returns&#8212;so this holds
/// one import per native function and the records laid out like the C. The one shape
/// difference is that this library has no sample-type, gain or packing settings; it has HF
/// AGC, attenuator, LNA and calibration instead.</para>
/// </summary>
public sealed partial class AirspyHfNativeLibrary : IAirspyHfNative
{
    private const string Library = "airspyhf";

    private static readonly string[] Candidates = OperatingSystem.IsMacOS()
        ? ["libairspyhf.1.dylib", "libairspyhf.dylib",
           "/opt/homebrew/lib/libairspyhf.1.dylib", "/opt/homebrew/lib/libairspyhf.dylib",
           "/usr/local/lib/libairspyhf.1.dylib", "/usr/local/lib/libairspyhf.dylib"]
        : OperatingSystem.IsWindows() ? ["airspyhf.dll", "libairspyhf.dll"]
                                      : ["libairspyhf.so.1", "libairspyhf.so"];

    private static nint _loaded;

    private static readonly System.Threading.Lock LoadGate = new();

    private static readonly ConcurrentDictionary<nint, GCHandle> Sinks = new();

    /// <summary>
    /// Registers the file for the Advanced tab as soon as the type is constructed,
    /// without loading it.
    /// </summary>
    public AirspyHfNativeLibrary() => DeviceLibraries.Register(Library, Loaded);

    public bool IsAvailable => Loaded() != 0;

    public unsafe int ListDevices(Span<ulong> serials)
    {
        fixed (ulong* p = &serials.GetPinnableReference())
            return airspyhf_list_devices(p, serials.Length);
    }

    public unsafe int Open(ulong serial, out nint device)
    {
        nint opened = 0;
        // Serial 0 asks for whichever device is found first.
        int rc = serial == 0 ? airspyhf_open(&opened) : airspyhf_open_sn(&opened, serial);
        device = opened;
        return rc;
    }

    public int Close(nint device) => airspyhf_close(device);

    public unsafe int ReadSerial(nint device, out ulong serial)
    {
        PartIdSerial serialNumber = default;
        int rc = airspyhf_board_partid_serialno_read(device, &serialNumber);
        // Same composition as the HydraSDR serial: Serial2 is the high 32 bits and Serial3 the low
        // 32 bits.
        serial = ((ulong)serialNumber.Serial2 << 32) | serialNumber.Serial3;
        return rc;
    }

    public unsafe int GetSampleRateCount(nint device, out int count)
    {
        uint n = 0;
        // A length of 0 makes the library report the rate count in n instead of filling a buffer.
        int rc = airspyhf_get_samplerates(device, &n, 0);
        count = (int)n;
        return rc;
    }

    public unsafe int GetSampleRates(nint device, Span<uint> rates)
    {
        // At most rates.Length rates are written, so the span should be sized from
        // GetSampleRateCount.
        fixed (uint* p = &rates.GetPinnableReference())
            return airspyhf_get_samplerates(device, p, (uint)rates.Length);
    }

    public int SetSampleRate(nint device, uint sampleRateHz) => airspyhf_set_samplerate(device, sampleRateHz);

    public int SetFrequency(nint device, uint frequencyHz) => airspyhf_set_freq(device, frequencyHz);

    public int SetHfAgc(nint device, byte on) => airspyhf_set_hf_agc(device, on);

    public int SetHfAgcThreshold(nint device, byte high) => airspyhf_set_hf_agc_threshold(device, high);

    public int SetHfAtt(nint device, byte index) => airspyhf_set_hf_att(device, index);

    public int SetHfLna(nint device, byte on) => airspyhf_set_hf_lna(device, on);

    /// <summary>
    /// Calibration is in parts per billion and may be negative.
    /// </summary>
    public int SetCalibration(nint device, int partsPerBillion) => airspyhf_set_calibration(device, partsPerBillion);

    public unsafe int Start(nint device, IAirspyHfSampleSink sink)
    {
        // A static unmanaged function pointer needs no delegate pinned for the life of the stream.
        // The context is a handle to the sink, which Stop frees.
        delegate* unmanaged[Cdecl]<Transfer*, int> callback = &OnTransfer;
        return SinkHandles.Start(Sinks, device, sink, context => airspyhf_start(device, callback, context));
    }

    public int Stop(nint device)
    {
        // The stream stops before the sink handle is freed, so the callback never reads a released
        // handle.
        int rc = airspyhf_stop(device);
        if (Sinks.TryRemove(device, out GCHandle handle)) handle.Free();
        return rc;
    }

    public int IsStreaming(nint device) => airspyhf_is_streaming(device);

    public unsafe string? VersionString(nint device)
    {
        // The library gets 127 of the 128 zeroed bytes, so a terminating zero always remains for
        // the UTF-8 read.
        byte* buffer = stackalloc byte[128];
        return airspyhf_version_string_read(device, buffer, 127) == 0 ? Marshal.PtrToStringUTF8((nint)buffer) : null;
    }

    /// <summary>
    /// Invoked on the driver&#8217;s thread for every transfer; hands the samples and the
    /// dropped-sample count to the sink behind the transfer&#8217;s context handle. Errors
    /// stay on the call-return paths, never inside this callback.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe int OnTransfer(Transfer* transfer)
    {
        // The context must be a GCHandle IntPtr. A target that is not an HF sample sink drops the
        // transfer quietly.
        if (GCHandle.FromIntPtr(transfer->Context).Target is IAirspyHfSampleSink sink)
        {
            // The span points into the library's buffer and is valid only for this call, so sinks
            // must copy what they keep.
            sink.OnSamples(new ReadOnlySpan<ComplexF>(transfer->Samples, transfer->SampleCount),
                transfer->DroppedSamples);
        }
        // Every transfer returns 0, whether or not a sink was found.
        return 0;
    }

    private static nint Loaded()
    {
        using (LoadGate.EnterScope())
        {
            // A failed load leaves 0 behind so the next call retries. A success is cached and
            // noted once under the lock.
            if (_loaded == 0)
            {
                if ((_loaded = DeviceLibraries.LoadFirst(Candidates, out LibraryLookup lookup)) != 0)
                    VendorLibraries.NoteLoaded(Library, lookup.FoundAt ?? Library, LibraryVersion);
            }
            return _loaded;
        }
    }

    private static unsafe string LibraryVersion()
    {
        LibVersion version = default;
        airspyhf_lib_version(&version);
        // Invariant culture keeps the version string independent of the user's locale.
        return string.Create(CultureInfo.InvariantCulture, $"{version.Major}.{version.Minor}.{version.Revision}");
    }

    // =========================================================== native shape

    /// <summary><c>airspyhf_lib_version_t</c>.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct LibVersion
    {
        public uint Major;
        public uint Minor;
        public uint Revision;
    }

    /// <summary>
    /// <c>airspyhf_read_partid_serialno_t</c>. The device serial is read from its last
    /// two words.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PartIdSerial
    {
        public uint PartId0;
        public uint Serial0;
        public uint Serial1;
        public uint Serial2;
        public uint Serial3;
    }

    /// <summary>
    /// <c>airspyhf_transfer_t</c>.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Transfer
    {
        /// <summary>
        /// The field order and sizes must match the native transfer record exactly, because the
        /// callback reads it in place.
        /// </summary>
        public nint Device;
        public nint Context;
        public unsafe void* Samples;
        public int SampleCount;
        public ulong DroppedSamples;
    }

    // ======================================================= native imports

    [LibraryImport(Library)] private static unsafe partial void airspyhf_lib_version(LibVersion* version);
    [LibraryImport(Library)] private static unsafe partial int airspyhf_list_devices(ulong* serials, int count);
    [LibraryImport(Library)] private static unsafe partial int airspyhf_open(nint* device);
    [LibraryImport(Library)] private static unsafe partial int airspyhf_open_sn(nint* device, ulong serialNumber);
    [LibraryImport(Library)] private static partial int airspyhf_close(nint device);
    [LibraryImport(Library)] private static unsafe partial int airspyhf_board_partid_serialno_read(nint device, PartIdSerial* read);
    [LibraryImport(Library)] private static unsafe partial int airspyhf_get_samplerates(nint device, uint* buffer, uint length);
    [LibraryImport(Library)] private static partial int airspyhf_set_samplerate(nint device, uint samplerate);
    [LibraryImport(Library)] private static partial int airspyhf_set_freq(nint device, uint frequencyHz);
    [LibraryImport(Library)] private static partial int airspyhf_set_hf_agc(nint device, byte flag);
    [LibraryImport(Library)] private static partial int airspyhf_set_hf_agc_threshold(nint device, byte flag);
    [LibraryImport(Library)] private static partial int airspyhf_set_hf_att(nint device, byte index);
    [LibraryImport(Library)] private static partial int airspyhf_set_hf_lna(nint device, byte flag);
    [LibraryImport(Library)] private static partial int airspyhf_set_calibration(nint device, int ppb);
    [LibraryImport(Library)] private static unsafe partial int airspyhf_start(nint device, delegate* unmanaged[Cdecl]<Transfer*, int> callback, nint context);
    [LibraryImport(Library)] private static partial int airspyhf_stop(nint device);
    [LibraryImport(Library)] private static partial int airspyhf_is_streaming(nint device);
    [LibraryImport(Library)] private static unsafe partial int airspyhf_version_string_read(nint device, byte* version, byte length);
}
