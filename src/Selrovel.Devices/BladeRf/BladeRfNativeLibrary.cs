/*
 * Binds libbladeRF for receiving: each public method makes one native call, per-channel ones on RX
 * channel 0, and most return the library's int status unchecked, so callers must test it. A few
 * convert what comes back: the device list into serial strings, range structs into Hz or dB, and
 * char pointers into strings. The native library is loaded lazily by the static Loaded method,
 * which all instances share and which keeps the handle once a load succeeds; IsAvailable is what
 * triggers it. Device handles come from Open and end with Close.
 */
using System.Globalization;
using System.Runtime.InteropServices;

namespace Selrovel.Devices.BladeRf;

/// <summary>
/// The bladeRF 2.0 micro, over <c>libbladeRF</c>: the app talks to the vendor's dynamic library
/// through this binding, the same way it talks to every other radio.
/// </summary>
public sealed partial class BladeRfNativeLibrary : IBladeRfNative
{
	[StructLayout(LayoutKind.Sequential)]
	private struct LibVersion
	{
		public ushort Major, Minor, Patch;
		public /* const char* */ nint Describe;
	}

	/// <summary>
	/// Mirrors the library's device-info struct; ListDevices indexes an array of these, so the
	/// field order and the 33-byte buffers must match exactly, or every entry after the first is
	/// read at the wrong offset.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	private unsafe struct DevInfo
	{
		public int Backend;
		public fixed byte Serial[33];
		public byte UsbBus, UsbAddress;
		public uint Instance;
		public fixed byte Manufacturer[33], Product[33];
	}

	[StructLayout(LayoutKind.Sequential)]
	private struct Range
	{
		public long Min, Max, Step;
		public float Scale;
	}

	private const string Library = "bladeRF";

	/// <summary>RX channel 0.</summary>
	private const int RxChannel = 0;

	private const int LayoutRxX1 = 0;

	private const int FormatSc16Q11 = 0;

	/// <summary>
	/// Tried in order until one loads; bare names go through the system search path, the full paths
	/// cover the two Homebrew prefixes, and versioned names come first.
	/// </summary>
	private static readonly string[] Candidates = OperatingSystem.IsMacOS()
		? ["libbladeRF.2.dylib", "libbladeRF.dylib", "/opt/homebrew/lib/libbladeRF.2.dylib", "/opt/homebrew/lib/libbladeRF.dylib", "/usr/local/lib/libbladeRF.2.dylib", "/usr/local/lib/libbladeRF.dylib"]
		: OperatingSystem.IsWindows()
			? ["bladeRF.dll"]
			: ["libbladeRF.so.2", "libbladeRF.so"];

	private static readonly Lock LoadGate = new();
	private static /* HMODULE */ nint _loaded;

	public BladeRfNativeLibrary() => DeviceLibraries.Register(Library, Loaded);

	/// <summary>
	/// The first check performs the load; a failed load leaves the handle 0, so the next check
	/// tries again.
	/// </summary>
	public bool IsAvailable => Loaded() != 0;

	public unsafe IReadOnlyList<string> ListDevices()
	{
		DevInfo* devices = null;
		// A negative count is an error (BLADERF_ERR_NODEV where none is plugged in); the list is
		// freed only where the library gave one.
		int count = bladerf_get_device_list(&devices);
		if (count <= 0)
			return [];
		try
		{
			List<string> serials = [];
			for (int index = 0; index < count; index++)
				serials.Add(Marshal.PtrToStringUTF8((nint) devices[index].Serial) ?? string.Empty);
			return serials;
		}
		finally
		{
			bladerf_free_device_list(devices);
		}
	}

	/// <summary>Opens the board with this serial, by libbladeRF's device identifier; null opens the first one.</summary>
	public int Open(string? serial, out nint device) =>
		bladerf_open(out device, serial is null ? null : "*:serial=" + serial);

	public void Close(nint device) => bladerf_close(device);

	public unsafe string? Serial(nint device)
	{
		// Room for a 32-character serial and its NUL; the buffer is read only when the call
		// returns 0, so a failure yields null rather than stale stack bytes.
		byte* serial = stackalloc byte[33];
		return bladerf_get_serial(device, serial) == 0 ? Marshal.PtrToStringUTF8((nint) serial) : null;
	}

	public string BoardName(nint device) => Marshal.PtrToStringUTF8(bladerf_get_board_name(device)) ?? string.Empty;

	public int IsFpgaConfigured(nint device) => bladerf_is_fpga_configured(device);

	public unsafe int GetFrequencyRange(nint device, out long minHz, out long maxHz)
	{
		Range* range;
		int status = bladerf_get_frequency_range(device, RxChannel, &range);
		if (status != 0)
		{
			minHz = 0;
			maxHz = 0;
			return status;
		}

		// Scale turns library units into Hz, and the cast truncates toward zero: a Min of 47 with
		// a Scale of 1e6 gives 47000000 Hz.
		long lo = (long) ((*range).Min * (*range).Scale), hi = (long) ((*range).Max * (*range).Scale);
		minHz = lo;
		maxHz = hi;
		return status;
	}

	public unsafe int GetGainRange(nint device, out int minDb, out int maxDb)
	{
		Range* range;
		int status = bladerf_get_gain_range(device, RxChannel, &range);
		if (status != 0)
		{
			minDb = 0;
			maxDb = 0;
			return status;
		}

		// Same scaling, truncated to whole dB: a Max of 121 with a Scale of 0.5 gives 60.5, stored
		// as 60.
		int lo = (int) ((*range).Min * (*range).Scale), hi = (int) ((*range).Max * (*range).Scale);
		minDb = lo;
		maxDb = hi;
		return status;
	}

	public unsafe int SetSampleRate(nint device, uint sampleRateHz)
	{
		// The library reports the rate it actually set through actual; that value is dropped, so
		// callers learn only the status.
		uint actual;
		return bladerf_set_sample_rate(device, RxChannel, sampleRateHz, &actual);
	}

	public unsafe int SetBandwidth(nint device, uint bandwidthHz)
	{
		uint actual;
		return bladerf_set_bandwidth(device, RxChannel, bandwidthHz, &actual);
	}

	public int SetFrequency(nint device, ulong frequencyHz) => bladerf_set_frequency(device, RxChannel, frequencyHz);

	public int SetGainMode(nint device, int mode) => bladerf_set_gain_mode(device, RxChannel, mode);

	public int SetGain(nint device, int gainDb) => bladerf_set_gain(device, RxChannel, gainDb);

	public int SetBiasTee(nint device, bool on) => bladerf_set_bias_tee(device, RxChannel, (byte) (on ? 1 : 0));

	public int SyncConfig(nint device, uint buffers, uint bufferSamples, uint transfers, uint timeoutMs) =>
		bladerf_sync_config(device, LayoutRxX1, FormatSc16Q11, buffers, bufferSamples, transfers, timeoutMs);

	public int EnableModule(nint device, bool on) => bladerf_enable_module(device, RxChannel, (byte) (on ? 1 : 0));

	public unsafe int SyncRx(nint device, Span<short> interleaved, uint timeoutMs)
	{
		fixed (short* ptr = &interleaved.GetPinnableReference())
		{
			// The count is in samples of two shorts each: 8192 shorts ask for 4096 samples, and an
			// odd length leaves the last short unused. Null metadata means none comes back.
			return bladerf_sync_rx(device, ptr, (uint) (interleaved.Length / 2), null, timeoutMs);
		}
	}

	private static /* HMODULE */ nint Loaded()
	{
		using var _ = LoadGate.EnterScope();
		// The load runs only while nothing is loaded, and NoteLoaded runs only on the call whose
		// load succeeds, so the library is noted once; LibraryVersion is handed over as a method,
		// not called here.
		if (_loaded == 0 && (_loaded = DeviceLibraries.LoadFirst(Candidates, out var lookup)) != 0)
			VendorLibraries.NoteLoaded(Library, lookup.FoundAt ?? Library, LibraryVersion);
		return _loaded;
	}

	/// <summary><c>bladerf_version</c>, rendered the way the bundled library reports itself.</summary>
	private static unsafe string LibraryVersion()
	{
		LibVersion version = default;
		bladerf_version(&version);
		string? describe = Marshal.PtrToStringUTF8(version.Describe);
		string stamp = string.Create(CultureInfo.InvariantCulture, $"{version.Major}.{version.Minor}.{version.Patch}");
		// The description is added only when it is present and different: a stamp of 1.2.3 with a
		// description of 1.2.3-dev gives 1.2.3 (1.2.3-dev), while a description equal to the stamp
		// gives just 1.2.3.
		return describe is { Length: > 0 } && describe != stamp ? stamp + " (" + describe + ")" : stamp;
	}

	[LibraryImport(Library)] private static unsafe partial void bladerf_version(LibVersion* version);
	[LibraryImport(Library)] private static unsafe partial int bladerf_get_device_list(DevInfo** devices);
	[LibraryImport(Library)] private static unsafe partial void bladerf_free_device_list(DevInfo* devices);
	[LibraryImport(Library, StringMarshalling = StringMarshalling.Utf8)] private static partial int bladerf_open(out nint device, string? identifier);
	[LibraryImport(Library)] private static partial void bladerf_close(nint device);
	[LibraryImport(Library)] private static unsafe partial int bladerf_get_serial(nint device, byte* serial);
	[LibraryImport(Library)] private static partial nint bladerf_get_board_name(nint device);
	[LibraryImport(Library)] private static partial int bladerf_is_fpga_configured(nint device);
	[LibraryImport(Library)] private static unsafe partial int bladerf_get_frequency_range(nint device, int channel, Range** range);
	[LibraryImport(Library)] private static unsafe partial int bladerf_get_gain_range(nint device, int channel, Range** range);
	[LibraryImport(Library)] private static unsafe partial int bladerf_set_sample_rate(nint device, int channel, uint rate, uint* actual);
	[LibraryImport(Library)] private static unsafe partial int bladerf_set_bandwidth(nint device, int channel, uint bandwidth, uint* actual);
	[LibraryImport(Library)] private static partial int bladerf_set_frequency(nint device, int channel, ulong frequency);
	[LibraryImport(Library)] private static partial int bladerf_set_gain_mode(nint device, int channel, int mode);
	[LibraryImport(Library)] private static partial int bladerf_set_gain(nint device, int channel, int gain);
	[LibraryImport(Library)] private static partial int bladerf_set_bias_tee(nint device, int channel, byte enable);
	[LibraryImport(Library)] private static partial int bladerf_sync_config(nint device, int layout, int format, uint buffers, uint bufferSize, uint transfers, uint timeoutMs);
	[LibraryImport(Library)] private static partial int bladerf_enable_module(nint device, int channel, byte enable);
	[LibraryImport(Library)] private static unsafe partial int bladerf_sync_rx(nint device, void* samples, uint count, /* struct bladerf_metadata* */ void* metadata, uint timeoutMs);
}
