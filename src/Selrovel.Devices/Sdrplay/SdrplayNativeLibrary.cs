using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Selrovel.Devices.Sdrplay;

/// <summary>
/// SDRplay's API library (sdrplay_api 3.x) and its service (<c>sdrplay_apiService</c>), which the
/// library talks to. The callbacks carry a key from <see cref="SdrplayCallbacks"/> as their context,
/// so the unmanaged side never holds a managed reference.
/// </summary>
public sealed partial class SdrplayNativeLibrary : ISdrplayNative
{
    private const string Library = "sdrplay_api";

    /// <summary>The service's program, by which it is told to be running.</summary>
    private const string ServiceProgram = "sdrplay_apiService";

    /// <summary>The service's name with the system's service manager.</summary>
    private static readonly string ServiceName = OperatingSystem.IsWindows() ? "SDRplayAPIService" : "sdrplay";

    /// <summary>The API library's file names, on every system.</summary>
    private static readonly string[] FileNames = ["sdrplay_api.dll", "libsdrplay_api.so.3", "libsdrplay_api.so", "libsdrplay_api.3.dylib", "libsdrplay_api.dylib"];

    private static readonly string[] Candidates = OperatingSystem.IsWindows()
        ? ["sdrplay_api.dll", Path.Join(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "SDRplay", "API", Environment.Is64BitProcess ? "x64" : "x86", "sdrplay_api.dll")]
        : OperatingSystem.IsMacOS() ? ["libsdrplay_api.so.3", "libsdrplay_api.so", "/usr/local/lib/libsdrplay_api.so.3", "/usr/local/lib/libsdrplay_api.so"]
                                    : ["libsdrplay_api.so.3", "libsdrplay_api.so"];

    private static readonly Lock LoadGate = new();

    private static nint _loaded;

    /// <summary>The file chosen by hand, looked at before the usual places.</summary>
    private static string? _chosen;

    private static LibraryLookup _lookup = LibraryLookup.None;

    /// <summary>Registers the library with the resolver, without loading it.</summary>
    public SdrplayNativeLibrary() => DeviceLibraries.Register(Library, Loaded);

    /// <summary>Whether the file is SDRplay's API library, by its name.</summary>
    public static bool IsItsLibrary(string fileName) =>
        FileNames.Contains(fileName, StringComparer.OrdinalIgnoreCase);

    public bool IsAvailable => Loaded() != 0;

    /// <summary>Whether the service's program is running on this computer.</summary>
    public bool IsServiceRunning
    {
        get
        {
            Process[] running = Process.GetProcessesByName(ServiceProgram);
            foreach (Process process in running) process.Dispose();
            return running.Length > 0;
        }
    }

    public LibraryLookup Lookup
    {
        get
        {
            using (LoadGate.EnterScope()) return _lookup;
        }
    }

    public string? LastRestartLog { get; private set; }

    /// <summary>Looks at this file first from now on; a library already loaded stays until the program starts again.</summary>
    public void UseLibraryAt(string path)
    {
        using (LoadGate.EnterScope()) _chosen = path;
    }

    public void StartService() => RunServiceManager("start");

    /// <summary>Restarts the service through the system's service manager, keeping what it wrote, and waits up to ten seconds for it to run.</summary>
    public bool RestartService()
    {
        LastRestartLog = RunServiceManager("restart");
        for (int waited = 0; waited < 10_000 && !IsServiceRunning; waited += 250)
            Thread.Sleep(250);
        return IsServiceRunning;
    }

    public int Open() => sdrplay_api_Open();

    public int Close() => sdrplay_api_Close();

    public int LockDeviceApi() => sdrplay_api_LockDeviceApi();

    public int UnlockDeviceApi() => sdrplay_api_UnlockDeviceApi();

    public unsafe int GetDevices(Span<SdrplayDevice> devices, out uint count)
    {
        uint listed = 0;
        int status;
        fixed (SdrplayDevice* first = &devices.GetPinnableReference())
            status = sdrplay_api_GetDevices(first, &listed, (uint)devices.Length);
        count = listed;
        return status;
    }

    public unsafe int SelectDevice(ref SdrplayDevice device)
    {
        fixed (SdrplayDevice* chosen = &device) return sdrplay_api_SelectDevice(chosen);
    }

    public unsafe int ReleaseDevice(ref SdrplayDevice device)
    {
        fixed (SdrplayDevice* chosen = &device) return sdrplay_api_ReleaseDevice(chosen);
    }

    public unsafe int GetDeviceParams(nint dev, out SdrplayParams? parameters)
    {
        DeviceParams* held = null;
        int status = sdrplay_api_GetDeviceParams(dev, &held);
        parameters = status == 0 && held is not null ? new SdrplayParams(held->DevParams, held->RxChannelA) : null;
        return status;
    }

    public unsafe int Init(nint dev, ISdrplaySink sink)
    {
        nint key = SdrplayCallbacks.Register(dev, sink);
        CallbackFns callbacks = new() { StreamA = &OnStream, StreamB = &OnStream, Event = &OnEvent };
        int status = sdrplay_api_Init(dev, &callbacks, key);
        // A start that failed delivers nothing, so its key is not kept.
        if (status != 0) SdrplayCallbacks.Forget(dev);
        return status;
    }

    public int Uninit(nint dev)
    {
        // The stream stops before the key is forgotten, so no callback finds its sink gone mid-way.
        int status = sdrplay_api_Uninit(dev);
        SdrplayCallbacks.Forget(dev);
        return status;
    }

    public int Update(nint dev, SdrplayTuner tuner, SdrplayUpdate reason, SdrplayUpdateExt1 reasonExt1) =>
        sdrplay_api_Update(dev, (int)tuner, reason, reasonExt1);

    public string ErrorString(int status) =>
        (_loaded != 0 ? Marshal.PtrToStringUTF8(sdrplay_api_GetErrorString(status)) : null) ?? ((SdrplayStatus)status).ToString();

    public unsafe string? LastError() => MessageOf(sdrplay_api_GetLastError(null));

    public unsafe string? LastError(ref SdrplayDevice device)
    {
        fixed (SdrplayDevice* about = &device) return MessageOf(sdrplay_api_GetLastError(about));
    }

    public int DebugEnable(nint dev, int level) => sdrplay_api_DebugEnable(dev, level);

    public int DisableHeartbeat() => sdrplay_api_DisableHeartbeat();

    /// <summary>The message of an <c>sdrplay_api_ErrorInfoT</c>, or nothing where it is empty.</summary>
    private static unsafe string? MessageOf(ErrorInfo* error) =>
        error is null ? null : Marshal.PtrToStringUTF8((nint)error->Message) is { Length: > 0 } message ? message : null;

    /// <summary>Asks the system's service manager to start or restart the service, and gives back what it wrote.</summary>
    private static string RunServiceManager(string verb)
    {
        ProcessStartInfo start = OperatingSystem.IsWindows()
            ? new("cmd.exe", verb == "start" ? $"/c sc start {ServiceName}" : $"/c sc stop {ServiceName} & sc start {ServiceName}")
            : new("systemctl", $"{verb} {ServiceName}");
        start.RedirectStandardOutput = start.RedirectStandardError = true;
        try
        {
            using Process process = Process.Start(start)!;
            Task<string> errors = process.StandardError.ReadToEndAsync();
            string written = process.StandardOutput.ReadToEnd() + errors.Result;
            process.WaitForExit();
            return written.Trim();
        }
        catch (System.ComponentModel.Win32Exception error)
        {
            return error.Message;
        }
    }

    /// <summary>On the API's thread, for every block of tuner A (or B): hands the samples to the sink behind the key.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void OnStream(short* xi, short* xq, nint parameters, uint numSamples, uint reset, nint context) =>
        SdrplayCallbacks.SinkOf(context)?.OnSamples(new ReadOnlySpan<short>(xi, (int)numSamples), new ReadOnlySpan<short>(xq, (int)numSamples), reset != 0);

    /// <summary>On the API's thread, for every event: an overload change or the RSP's removal goes to the sink behind the key.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvCdecl)])]
    private static unsafe void OnEvent(int eventId, int tuner, int* parameters, nint context)
    {
        if (SdrplayCallbacks.SinkOf(context) is not { } sink)
            return;
        switch (eventId)
        {
            case PowerOverloadChange:
                // powerOverloadParams.powerOverloadChangeType: 0 detected, 1 corrected.
                sink.OnOverload(*parameters == 0);
                break;
            case DeviceRemoved:
                sink.OnRemoved();
                break;
        }
    }

    private static nint Loaded()
    {
        using (LoadGate.EnterScope())
        {
            // A failed load leaves 0, so the next call (after a choice, say) looks again; the
            // lookup is kept for the survey either way.
            if (_loaded == 0)
            {
                _loaded = DeviceLibraries.LoadFirst(_chosen is { } chosen ? [chosen, .. Candidates] : Candidates, out _lookup);
                if (_loaded != 0)
                    VendorLibraries.NoteLoaded(Library, _lookup.FoundAt ?? Library, LibraryVersion);
            }
            return _loaded;
        }
    }

    private static unsafe string LibraryVersion()
    {
        float version = 0;
        sdrplay_api_ApiVersion(&version);
        return version.ToString("0.00", CultureInfo.InvariantCulture);
    }

    // =========================================================== native shape

    /// <summary><c>sdrplay_api_EventT</c> values handed on.</summary>
    private const int PowerOverloadChange = 1, DeviceRemoved = 2;

    /// <summary><c>sdrplay_api_DeviceParamsT</c>: the API's own parameter records.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct DeviceParams
    {
        public nint DevParams;
        public nint RxChannelA;
        public nint RxChannelB;
    }

    /// <summary><c>sdrplay_api_CallbackFnsT</c>.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct CallbackFns
    {
        public delegate* unmanaged[Cdecl]<short*, short*, nint, uint, uint, nint, void> StreamA;
        public delegate* unmanaged[Cdecl]<short*, short*, nint, uint, uint, nint, void> StreamB;
        public delegate* unmanaged[Cdecl]<int, int, int*, nint, void> Event;
    }

    /// <summary><c>sdrplay_api_ErrorInfoT</c>.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private unsafe struct ErrorInfo
    {
        public fixed byte File[256];
        public fixed byte Function[256];
        public int Line;
        public fixed byte Message[1024];
    }

    // ======================================================= native imports

    [LibraryImport(Library)] private static unsafe partial int sdrplay_api_ApiVersion(float* version);
    [LibraryImport(Library)] private static partial int sdrplay_api_Open();
    [LibraryImport(Library)] private static partial int sdrplay_api_Close();
    [LibraryImport(Library)] private static partial int sdrplay_api_LockDeviceApi();
    [LibraryImport(Library)] private static partial int sdrplay_api_UnlockDeviceApi();
    [LibraryImport(Library)] private static unsafe partial int sdrplay_api_GetDevices(SdrplayDevice* devices, uint* count, uint maxDevices);
    [LibraryImport(Library)] private static unsafe partial int sdrplay_api_SelectDevice(SdrplayDevice* device);
    [LibraryImport(Library)] private static unsafe partial int sdrplay_api_ReleaseDevice(SdrplayDevice* device);
    [LibraryImport(Library)] private static unsafe partial int sdrplay_api_GetDeviceParams(nint dev, DeviceParams** parameters);
    [LibraryImport(Library)] private static unsafe partial int sdrplay_api_Init(nint dev, CallbackFns* callbacks, nint context);
    [LibraryImport(Library)] private static partial int sdrplay_api_Uninit(nint dev);
    [LibraryImport(Library)] private static partial int sdrplay_api_Update(nint dev, int tuner, SdrplayUpdate reason, SdrplayUpdateExt1 reasonExt1);
    [LibraryImport(Library)] private static partial nint sdrplay_api_GetErrorString(int status);
    [LibraryImport(Library)] private static unsafe partial ErrorInfo* sdrplay_api_GetLastError(SdrplayDevice* device);
    [LibraryImport(Library)] private static partial int sdrplay_api_DebugEnable(nint dev, int level);
    [LibraryImport(Library)] private static partial int sdrplay_api_DisableHeartbeat();
}
