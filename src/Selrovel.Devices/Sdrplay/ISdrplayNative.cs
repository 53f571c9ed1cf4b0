namespace Selrovel.Devices.Sdrplay;

/// <summary>
/// SDRplay's API library (sdrplay_api) and the service it talks to, one member per C function the receiver
/// uses. Each call returns the API's status: 0 for success, otherwise an <see cref="SdrplayStatus"/>.
/// </summary>
public interface ISdrplayNative
{
    /// <summary>Whether the API library is installed and loads.</summary>
    bool IsAvailable { get; }

    /// <summary>Whether SDRplay's API service is running.</summary>
    bool IsServiceRunning { get; }

    /// <summary>Where the API library was looked for, and what came of it.</summary>
    LibraryLookup Lookup { get; }

    /// <summary>What the last service restart wrote, or nothing.</summary>
    string? LastRestartLog { get; }

    /// <summary>Uses the API library at this path from now on.</summary>
    void UseLibraryAt(string path);

    /// <summary>Starts SDRplay's API service.</summary>
    void StartService();

    /// <summary>Restarts SDRplay's API service, and says whether it came back.</summary>
    bool RestartService();

    int Open();

    int Close();

    int LockDeviceApi();

    int UnlockDeviceApi();

    /// <summary>Writes the RSPs the API lists into the span, and how many there are.</summary>
    int GetDevices(Span<SdrplayDevice> devices, out uint count);

    int SelectDevice(ref SdrplayDevice device);

    int ReleaseDevice(ref SdrplayDevice device);

    /// <summary>The selected RSP's parameters, as the API holds them: what is written to them is what <see cref="Init"/> and <see cref="Update"/> send.</summary>
    int GetDeviceParams(nint dev, out SdrplayParams? parameters);

    /// <summary>Starts streaming to the sink, on the API's own thread, until <see cref="Uninit"/>.</summary>
    int Init(nint dev, ISdrplaySink sink);

    int Uninit(nint dev);

    int Update(nint dev, SdrplayTuner tuner, SdrplayUpdate reason, SdrplayUpdateExt1 reasonExt1);

    /// <summary>The API's name for a status.</summary>
    string ErrorString(int status);

    /// <summary>The API's last error message, or nothing.</summary>
    string? LastError();

    /// <summary>The API's last error message about this RSP, or nothing.</summary>
    string? LastError(ref SdrplayDevice device);

    int DebugEnable(nint dev, int level);

    int DisableHeartbeat();
}

/// <summary>Takes what SDRplay's API delivers, on the API's thread.</summary>
public interface ISdrplaySink
{
    /// <summary>One block of samples, I and Q apart, valid only during the call; <paramref name="reset"/> where the stream began again.</summary>
    void OnSamples(ReadOnlySpan<short> xi, ReadOnlySpan<short> xq, bool reset);

    /// <summary>The RSP says it is overloaded, or no longer.</summary>
    void OnOverload(bool detected);

    /// <summary>The RSP was unplugged.</summary>
    void OnRemoved();
}

/// <summary>The API's statuses (<c>sdrplay_api_ErrT</c>).</summary>
public enum SdrplayStatus
{
    Success = 0,
    Fail = 1,
    InvalidParam = 2,
    OutOfRange = 3,
    GainUpdateError = 4,
    RfUpdateError = 5,
    FsUpdateError = 6,
    HwError = 7,
    AliasingError = 8,
    AlreadyInitialised = 9,
    NotInit = 10,
    NotEnabled = 11,
    HwVerError = 12,
    OutOfMemError = 13,
    /// <summary>The API's service does not answer (<c>sdrplay_api_ServiceNotResponding</c>).</summary>
    ServiceNotRunning = 14,
    StartPending = 15,
    StopPending = 16,
    InvalidMode = 17,
}

/// <summary>Which tuner of an RSP is meant (<c>sdrplay_api_TunerSelectT</c>).</summary>
public enum SdrplayTuner
{
    Neither = 0,
    A = 1,
    B = 2,
    Both = 3,
}

/// <summary>The RSP models, by the hardware version the API lists them with.</summary>
public static class SdrplayModel
{
    public const byte Rsp1 = 1;
    public const byte Rsp2 = 2;
    public const byte RspDuo = 3;
    public const byte RspDx = 4;
    public const byte Rsp1b = 6;
    public const byte RspDxR2 = 7;
    public const byte Rsp1a = 255;

    /// <summary>The model's name, as SDRplay writes it.</summary>
    public static string Name(byte hwVer) => hwVer switch
    {
        Rsp1 => "RSP1",
        Rsp1a => "RSP1A",
        Rsp1b => "RSP1B",
        Rsp2 => "RSP2",
        RspDuo => "RSPduo",
        RspDx => "RSPdx",
        RspDxR2 => "RSPdx-R2",
        _ => $"RSP ({hwVer})",
    };
}
