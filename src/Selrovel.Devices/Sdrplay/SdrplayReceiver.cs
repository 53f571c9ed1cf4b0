using Selrovel.Dsp;
using Selrovel.Devices.Sdrplay;
using System.Diagnostics;
using static Selrovel.Devices.Sdrplay.SdrplayModel;

namespace Selrovel.Devices.Sdrplay;

/// <summary>
/// An SDRplay RSP (RSP1, RSP1A, RSP1B, RSP2, RSP DUO, RSPdx, RSPdx R2) behind <see cref="IReceiver"/>.
/// </summary>
public sealed class SdrplayReceiver : IReceiver, ISdrplaySink
{
    /// <summary>The RSP's LNA state. Which states exist depends on the model and the frequency, so it is a number and the UI
    /// offers the values of <see cref="Capabilities"/>.</summary>
    public const string LnaStateId = "lnaState";

    /// <summary>Which antenna connector the RSP2, the RSPdx or its R2 uses.</summary>
    public const string AntennaId = "antenna";

    /// <summary>The RF notch switch.</summary>
    public const string RfNotchId = "rfNotch";

    /// <summary>The DAB notch switch.</summary>
    public const string DabNotchId = "dabNotch";

    /// <summary>From the 16-bit counts to the -1..1 of this codebase.</summary>
    public const float SampleScale = 1.0f / 32768f;

    /// <summary>The IF gain a receiver starts with, in dB.</summary>
    public const int DefaultIfGainDb = 27;

    /// <summary>What an SDRplay whose background service is not running is told.</summary>
    private const string ServiceNotRunningMessage = "SDRplay's API service is not running, so an RSP cannot be used. On Windows the service stops when an RSP is unplugged: start it again (SDRplay API Service), or restart the computer, then try again.";

    private readonly ISdrplayNative _native;
    private readonly SdrplayOptions _options;
    private SdrplayDevice _device;
    private SdrplayParams _params;
    private readonly Dictionary<string, double> _settings = new(StringComparer.Ordinal);
    private readonly ReceiverCapabilities _capabilities;
    private readonly ComplexF[] _ring;
    private readonly ManualResetEventSlim _arrived = new(false);
    private readonly Crumb[] _crumbs = new Crumb[48];
    private long _written;
    private long _skipped;
    private long _read;
    private long _dropped;
    private long _waitedTicks;
    private volatile bool _removed;
    private volatile bool _ackWanted;
    private volatile bool _inCallback;
    private bool _streaming;
    private bool _disposed;
    private byte _writtenLna; // what is written to the RSP, for a change of the LNA state telling Update whether to re-set the gain
    private bool _apiFailed;
    private int _disposing;

    // The death: a stream that stopped, so Read would wait forever; what is known ends in the report and the release together.
    private bool _starved;
    private int _restartsInARow;

    // The history of one session: from Start to the report.
    private bool _firstSamplesTold;
    private long _startedAt;

    // The rate of the samples reaching the callback, told at intervals and by the report, and the gaps between the callbacks.
    private long _lastCallback;
    private long _callbacks;
    private long _rateAt;
    private long _rateWritten;
    private long _rateCallbacks;
    private long _longestGapTicks;
    private int _longGaps;
    private int _crumbCount;
    private int _updates;
    private int _updatesAskedAgain;

    private static readonly TimeSpan FastSettleTime = TimeSpan.FromMilliseconds(100);
    private static readonly TimeSpan SettleTime = TimeSpan.FromMilliseconds(160);
    private static readonly int[] SampleRates = [2_000_000, 3_000_000, 4_000_000, 5_000_000, 6_000_000, 8_000_000, 10_000_000];
    private static readonly double[] IfGainSteps = Enumerable.Range(0, 40).Select(step => (double)step).ToArray();

    // The API's sessions per library: how many receivers use it, and its rooms - the sessions opened, the RSPs held and whether a room is free.
    private static readonly Lock ApiGate = new();
    private static readonly Dictionary<ISdrplayNative, int> ApiUsers = new(ReferenceEqualityComparer.Instance);
    private static readonly Dictionary<ISdrplayNative, (int Rooms, int Held, bool Free)> ApiRooms = new(ReferenceEqualityComparer.Instance);
    private static readonly Lock SelectGate = new();

    /// <summary>The frequency the RSP is tuned to.</summary>
    public long CenterFrequencyHz { get; private set; } = 100_000_000;

    public SdrplayReceiver(ISdrplayNative native, string? serial = null, SdrplayOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(native);
        _native = native;
        _options = options ?? new();
        if (!native.IsAvailable)
            throw new ReceiverException(ReceiverProblem.LibraryMissing, "SDRplay's API is not installed, so an RSP cannot be used. Install it from sdrplay.com and try again.");
        if (!native.IsServiceRunning)
            throw new ReceiverException(ReceiverProblem.ServiceNotRunning, ServiceNotRunningMessage);
        OpenApi(native, _options.Trace);
        try
        {
            _device = Select(native, serial, _options.Trace);
            // The RSP's arrival, which its warm-up is timed from.
            SdrplaySightings.FirstSeen(native, _device.Serial, _options.Time.GetUtcNow());
            CheckApi(native.GetDeviceParams(_device.Dev, out var parameters), "read its parameters");
            _params = parameters ?? throw new ReceiverException(ReceiverProblem.Other, "SDRplay's API gave no parameters for the device.");
        }
        catch
        {
            // The API was opened for this receiver: closed again when no RSP could be taken.
            CloseApi(native, _options.Trace);
            throw;
        }
        Model = _device.HwVer;
        Info = new ReceiverInfo("sdrplay", SdrplayModel.Name(Model), _device.Serial);
        _options.Trace?.Invoke($"opened: {_device.Serial} selected (handle {_device.Dev}); {Rooms(native)}");

        SampleRateHz = 6_000_000;
        var lnaStates = LnaStates(Model);
        var settings = new List<ReceiverSetting>
        {
            // The IF gain steps of 1 dB. With the tuner's AGC on it cannot be set.
            ReceiverSetting.Steps("gain", IfGainSteps, DefaultIfGainDb, "dB") with { DisabledBy = "tunerAgc" },
            ReceiverSetting.Switch("tunerAgc", false),
            ReceiverSetting.Steps(LnaStateId, Enumerable.Range(0, lnaStates).Select(state => (double)state).ToArray(), Math.Min(4, lnaStates - 1)) with { IsAdvanced = true },
            ReceiverSetting.Range("ppm", -200, 200, 0.1, 0, "ppm") with { IsAdvanced = true },
        };
        if (Model is not Rsp1)
        {
            settings.Add(ReceiverSetting.Switch("biasTee", false) with { NeedsConfirmation = true, IsAdvanced = true });
            settings.Add(ReceiverSetting.Switch(RfNotchId, false) with { IsAdvanced = true });
        }
        if (Model is RspDuo or RspDx or Rsp1b or RspDxR2 or Rsp1a)
            settings.Add(ReceiverSetting.Switch(DabNotchId, false) with { IsAdvanced = true });
        if (Model is RspDx or RspDxR2)
            settings.Add(ReceiverSetting.Choice(AntennaId, new[] { 0.0, 1.0, 2.0 }, 0.0, "") with { IsAdvanced = true });
        else if (Model is Rsp2)
            settings.Add(ReceiverSetting.Choice(AntennaId, new[] { 5.0, 6.0 }, 5.0, "") with { IsAdvanced = true });
        // How a retune is counted on: only the settle time the capabilities report depends on it.
        settings.Add(ReceiverSetting.Choice("retune", new[] { 0.0, 1.0 }, 0.0, "") with { IsAdvanced = true });
        _capabilities = new ReceiverCapabilities(new FrequencyRange(1_000, 2_000_000_000), SampleRates)
        {
            RetuneSettleTime = SettleTime,
            Settings = settings,
        };
        foreach (var setting in settings)
            _settings[setting.Id] = setting.Default;
        // Room for the largest block at the fastest rate (see ReceiverRing).
        _ring = new ComplexF[_options.BufferSamples ?? ReceiverRing.SamplesFor(_capabilities.SampleRatesHz.Max(), _options.BufferTime)];
    }

    public ReceiverInfo Info { get; }

    /// <summary>The model, <see cref="SdrplayModel.Rsp1"/> and the rest; the capabilities already differ by it, so a caller may read what one will give.</summary>
    public byte Model { get; }

    public ReceiverCapabilities Capabilities => _capabilities with
    {
        // The share of the tuner filter's bandwidth that is trusted, at most 0.8 of the rate.
        UsableFraction = Math.Min(0.8, FilterShareTrusted * BandwidthFor(SampleRateHz) * 1000.0 / SampleRateHz),
        RetuneSettleTime = _settings["retune"] != 0 ? FastSettleTime : SettleTime,
    };

    public bool IsStreaming => _streaming;
    public int SampleRateHz { get; private set; }
    public long SamplesRead { get; private set; }
    // The API's thread writes these, so they are read through Interlocked.
    public long SamplesSkipped => Interlocked.Read(ref _skipped);
    public long DroppedSamples => Interlocked.Read(ref _dropped);
    public long SamplesLostInBuffer => Interlocked.Read(ref _dropped);
    public TimeSpan? TimeWaitedForSamples => Stopwatch.GetElapsedTime(0, Volatile.Read(ref _waitedTicks));
    /// <summary>How many times the stream died and was started again in this session.</summary>
    public int Restarts { get; private set; }

    /// <summary>Whether the RSP's last overload message said it is overloaded.</summary>
    public bool IsOverloaded { get; private set; }

    // Diagnostics read the volatile counter because Read and the callback can run on separate threads.
    public int Buffered => (int)(Volatile.Read(ref _written) - _read);

    public int BufferCapacity => _ring.Length;

    /// <summary>The share of the tuner filter's bandwidth trusted as usable.</summary>
    public const double FilterShareTrusted = 0.85;

    /// <summary>The serials (their identities) and model names (their descriptions) of the free RSPs plugged in; empty when the API or its service is missing.</summary>
    public static IReadOnlyList<(string Identity, string Description)> List(ISdrplayNative native, SdrplayOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(native);
        options ??= new();
        if (!native.IsAvailable || !native.IsServiceRunning) return [];
        OpenApi(native, options.Trace);
        try
        {
            var devices = new List<(string, string)>();
            if (native.LockDeviceApi() != 0) return devices;
            try
            {
                Span<SdrplayDevice> buffer = new SdrplayDevice[16];
                if (native.GetDevices(buffer, out var count) == 0)
                    for (var index = 0; index < Math.Min(count, (uint)buffer.Length); index++)
                        // Only the free RSPs are listed.
                        if (buffer[index].Valid != 0)
                        {
                            devices.Add((buffer[index].Serial, SdrplayModel.Name(buffer[index].HwVer)));
                            SdrplaySightings.FirstSeen(native, buffer[index].Serial, options.Time.GetUtcNow());
                        }
            }
            finally { native.UnlockDeviceApi(); }
            return devices;
        }
        finally { CloseApi(native, options.Trace); }
    }

    /// <summary>How many LNA states the RSP offers.</summary>
    public static int LnaStates(byte model) => model switch
    {
        Rsp1 => 4,
        Rsp2 => 9,
        RspDx or RspDxR2 => 28,
        _ => 10,
    };

    /// <summary>How many LNA states the device actually has, which depends on the frequency and, for the RSPdx's antenna
    /// connectors, on the antenna too.</summary>
    public static int LnaStates(byte model, long frequencyHz, int antenna) => model switch
    {
        Rsp1 => 4,
        RspDuo or Rsp1a => frequencyHz < 60_000_000 ? 7 : frequencyHz < 1_000_000_000 ? 10 : 9,
        Rsp1b => frequencyHz < 50_000_000 ? 7 : frequencyHz < 1_000_000_000 ? 10 : 9,
        Rsp2 => frequencyHz < 420_000_000 ? 9 : 6,
        RspDx or RspDxR2 => frequencyHz switch
        {
            < 12_000_000 when antenna == 2 => 19,
            < 50_000_000 when antenna == 2 => 20,
            < 60_000_000 when antenna == 2 => 25,
            < 60_000_000 => 28,
            < 250_000_000 => 27,
            < 420_000_000 => 28,
            < 1_000_000_000 => 21,
            _ => 19,
        },
        _ => LnaStates(model),
    };

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_streaming) throw new InvalidOperationException("The receiver is already streaming.");
        if (_removed) throw new ReceiverException(ReceiverProblem.Unplugged, "The RSP has been unplugged. Plug it in again and try again.");
        // Taken fresh each time streaming starts.
        Retake();
        WriteParameters();
        WarmUp();
        // Samples left from before the stop are counted as skipped rather than served.
        var written = Volatile.Read(ref _written);
        Interlocked.Add(ref _skipped, written - _read);
        _read = written;
        var status = Initialise(out var began, out var asked);
        _options.Trace?.Invoke($"start at {asked}: {_native.ErrorString(status)} in {Stopwatch.GetElapsedTime(began).TotalMilliseconds:0} ms");
        if (status != 0) _options.Trace?.Invoke("the API's last error: " + (_native.LastError(ref _device) ?? "none"));
        // A Fail still there after every init try gets its own message. An unplug is left to
        // Check, which reports it as an unplug.
        if (status == (int)SdrplayStatus.Fail && !_removed)
            throw new ReceiverException(ReceiverProblem.StartRefused, $"The RSP would not start at {asked} (sdrplay_api_Fail, {_options.InitTries} tries). A lower sample rate, 6 MS/s, is reliable.");
        Check(status, "start streaming at " + asked);
        _streaming = true;
    }

    /// <summary>The parameters a start and a restart send, from the fields <see cref="Tune"/> and <see cref="SetSampleRate"/> keep
    /// current.</summary>
    private void WriteParameters()
    {
        ref var dev = ref _params.Dev;
        ref var channel = ref _params.ChannelA;
        dev.FsFreq.FsHz = SampleRateHz;
        dev.Ppm = _settings["ppm"];
        dev.Mode = 0;
        // The tuner's filter for the rate.
        channel.TunerParams.BwType = BandwidthFor(SampleRateHz);
        // Zero IF.
        channel.TunerParams.IfType = SdrplayValues.IfZero;
        channel.TunerParams.LoMode = SdrplayValues.LoAuto;
        channel.TunerParams.RfFreq.RfHz = CenterFrequencyHz;
        // No decimation.
        channel.CtrlParams.Decimation.Enable = 0;
        // The RSP's own DC offset and IQ correction.
        channel.CtrlParams.DcOffset.DcEnable = 1;
        channel.CtrlParams.DcOffset.IqEnable = 1;
        WriteGain(ref channel);
        WriteAgc(ref channel);
        WriteSwitches(ref dev, ref channel);
    }

    /// <summary>Debug logging and the heartbeat as the options ask, then the initialisation - retried while the RSP says it
    /// is not ready (<see cref="SdrplayStatus.Fail"/>).</summary>
    /// <returns>The status of the last initialisation, with the timestamp it began at and a description of what was asked for.</returns>
    private int Initialise(out long began, out string asked)
    {
        if (_options.DebugLevel > 0) _native.DebugEnable(_device.Dev, _options.DebugLevel);
        if (_options.DisableHeartbeat) _native.DisableHeartbeat();
        began = Stopwatch.GetTimestamp();
        Began(began);
        var status = _native.Init(_device.Dev, this);
        var tries = 1;
        // Only Fail is retried, and not once the RSP is unplugged; any other status ends the tries
        // at once.
        while (status == (int)SdrplayStatus.Fail && tries < _options.InitTries && !_removed)
        {
            _options.Wait(_options.InitRetryWait);
            status = _native.Init(_device.Dev, this);
            tries++;
        }
        var initial = _params.ChannelA;
        asked = $"{SampleRateHz / 1e6:0.#} MS/s, {CenterFrequencyHz / 1e6:0.000} MHz, gain reduction {initial.TunerParams.Gain.GRdB} dB, LNA state {initial.TunerParams.Gain.LnaState}";
        return status;
    }

    /// <summary>Resets the session's history for a stream that begins at <paramref name="at"/>; the rate is measured from the counts as they stand.</summary>
    private void Began(long at)
    {
        var written = Volatile.Read(ref _written);
        var callbacks = Volatile.Read(ref _callbacks);
        _startedAt = at;
        _firstSamplesTold = false;
        _longestGapTicks = 0;
        _longGaps = 0;
        _lastCallback = 0;
        _updates = 0;
        _updatesAskedAgain = 0;
        _crumbCount = 0;
        _rateAt = at;
        _rateWritten = written;
        _rateCallbacks = callbacks;
    }

    /// <summary>Takes the RSP again before a start: released where it may be, selected again and its parameters read.</summary>
    private void Retake()
    {
        // A start after a stop, or after a death that gave the RSP back, selects it again. The
        // release is skipped where the RSP was not held or the API can no longer act.
        if (MayBeReleased) Release(_native, ref _device, _options.Trace);
        _device = Select(_native, _device.Serial, _options.Trace);
        _starved = false;
        CheckApi(_native.GetDeviceParams(_device.Dev, out var parameters), "read its parameters");
        _params = parameters ?? throw new ReceiverException(ReceiverProblem.Other, "SDRplay's API gave no parameters for the device.");
        _options.Trace?.Invoke("taken anew for the start: released, selected again and its parameters read");
    }

    /// <summary>Whether the RSP is still held and may be released: not unplugged, not given back after a death, the API not failed and its service running.</summary>
    private bool MayBeReleased => !_removed && !_starved && !_apiFailed && _native.IsServiceRunning;

    /// <summary>Waits until at least <see cref="SdrplayOptions.WarmUp"/> has passed since the RSP's arrival, which is remembered
    /// (SdrplaySightings), so it restarts neither at each start nor where an RSP is taken again.</summary>
    private void WarmUp()
    {
        var now = _options.Time.GetUtcNow();
        // The wait is the warm-up less the time since the RSP was first seen; it is zero or
        // negative once that has passed.
        var wait = _options.WarmUp - (now - SdrplaySightings.FirstSeen(_native, _device.Serial, now));
        if (wait > TimeSpan.Zero)
        {
            _options.Wait(wait);
            // The arrival is dated back by the warm-up, so later starts find it warmed and do not
            // wait again.
            SdrplaySightings.Warmed(_native, _device.Serial, now - _options.WarmUp);
        }
    }

    /// <summary>Stops streaming; the RSP stays taken until disposal.</summary>
    public void Stop() => StopStream();

    /// <summary>Stops the delivery: a stream the API no longer acts on (<see cref="SdrplayStatus.NotInit"/>) counts as stopped.</summary>
    /// <returns>The API's status of the attempt.</returns>
    private int StopStream()
    {
        if (!_streaming) return 0;
        var status = _native.Uninit(_device.Dev);
        // A NotInit from Uninit counts as stopped. Any other failure marks the API as failed, so
        // the RSP is then never released.
        _apiFailed |= status is not (0 or (int)SdrplayStatus.NotInit);
        _streaming = false;
        _options.Trace?.Invoke($"stop: {_native.ErrorString(status)} after {SamplesRead} samples read, {Volatile.Read(ref _written)} written by the API's thread in {Volatile.Read(ref _callbacks)} callbacks, {DroppedSamples} lost to a full ring, {_longGaps} callback gaps over 100 ms, the longest {TicksToMs(_longestGapTicks):0} ms, {_updates} updates of which {_updatesAskedAgain} asked again, {TicksToMs(Stopwatch.GetTimestamp() - _startedAt) / 1000.0:0.0} s after the start");
        return status;
    }

    /// <summary>What is done when the stream is gone: the streaming is stopped and, when the API and its service still work, the RSP released.</summary>
    private void GiveBack()
    {
        var status = StopStream();
        // A release through an API that failed or lost its service is not tried, so the RSP is
        // left held.
        if (_apiFailed || !_native.IsServiceRunning)
        {
            _options.Trace?.Invoke($"not given back after the death: stopped ({_native.ErrorString(status)}), the service {(_native.IsServiceRunning ? "running" : "not running")}");
            return;
        }
        Release(_native, ref _device, _options.Trace);
        _options.Trace?.Invoke($"given back after the death: stopped ({_native.ErrorString(status)}), released");
    }

    /// <summary>Milliseconds in stopwatch ticks, for the history's durations.</summary>
    private static double TicksToMs(long ticks) => ticks * 1000.0 / Stopwatch.Frequency;

    public void Tune(long centerFrequencyHz)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_capabilities.TuningRange.Contains(centerFrequencyHz))
            throw new ArgumentOutOfRangeException(nameof(centerFrequencyHz), centerFrequencyHz, $"Frequency must be within {_capabilities.TuningRange.MinHz}–{_capabilities.TuningRange.MaxHz} Hz.");
        CenterFrequencyHz = centerFrequencyHz;
        if (_streaming)
        {
            _params.ChannelA.TunerParams.RfFreq.RfHz = centerFrequencyHz;
            // The tuning and the LNA state are one Update when the new frequency clamps the state.
            var reason = SdrplayUpdate.TunerFrf;
            // A new frequency can have fewer LNA states than the one chosen. The clamped state is
            // then written with the tuning, in the same Update.
            if (ClampedLnaState() != _writtenLna)
            {
                WriteGain(ref _params.ChannelA);
                reason |= SdrplayUpdate.TunerGr;
            }
            Check(Update(reason, SdrplayUpdateExt1.None), "tune");
            // Samples of the old frequency are skipped samples.
            var written = Volatile.Read(ref _written);
            // Every sample written but not yet read belongs to the old frequency. It counts as
            // skipped, and the read position jumps to the end.
            Interlocked.Add(ref _skipped, written - _read);
            _read = written;
        }
    }

    /// <summary>The RSP's rates are fixed (2000000, 3000000, 4000000, 5000000, 6000000, 8000000, 10000000). The ring must not be re-created here: Read may
    /// already have cached it at its entry and would keep reading the old array.</summary>
    public void SetSampleRate(int sampleRateHz)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_streaming) throw new InvalidOperationException("The sample rate can only be changed while the receiver is stopped.");
        if (!_capabilities.SampleRatesHz.Contains(sampleRateHz))
            throw new ArgumentOutOfRangeException(nameof(sampleRateHz), sampleRateHz, "Not a sample rate this receiver offers.");
        SampleRateHz = sampleRateHz;
        // Whatever waits in the ring was taken at the old rate, so it is dropped by moving the
        // read position to the end.
        _read = Volatile.Read(ref _written);
    }

    public double GetSetting(string id)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _settings.TryGetValue(id, out var value) ? value : throw new ArgumentException("This receiver has no setting '" + id + "'.", nameof(id));
    }

    public void SetSetting(string id, double value)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var setting = _capabilities.Settings.FirstOrDefault(candidate => candidate.Id == id)
            ?? throw new ArgumentException("This receiver has no setting '" + id + "'.", nameof(id));
        if (!setting.IsValid(value)) throw new ArgumentOutOfRangeException(nameof(value), value, "Not a value that '" + id + "' allows.");
        _settings[id] = value;
        if (!_streaming) return;
        ref var dev = ref _params.Dev;
        ref var channel = ref _params.ChannelA;
        switch (id)
        {
            case "gain" or LnaStateId:
                WriteGain(ref channel);
                Check(Update(SdrplayUpdate.TunerGr, SdrplayUpdateExt1.None), "set its gain");
                break;
            case "tunerAgc":
                WriteAgc(ref channel);
                Check(Update(SdrplayUpdate.CtrlAgc, SdrplayUpdateExt1.None), "switch its automatic gain");
                break;
            case "ppm":
                dev.Ppm = value; Check(Update(SdrplayUpdate.DevPpm, SdrplayUpdateExt1.None), "set its frequency correction");
                break;
            case "retune":
                break; // No RSP state is written here.
            default:
                WriteSwitches(ref dev, ref channel);
                var (reason, ext) = SwitchReason(id);
                // The LNA state travels with the switch's update when the antenna clamps it.
                if (ClampedLnaState() != _writtenLna)
                {
                    WriteGain(ref channel);
                    reason |= SdrplayUpdate.TunerGr;
                }
                Check(Update(reason, ext), "switch " + id);
                break;
        }
    }

    /// <inheritdoc />
    /// <remarks>The API's thread copies samples into the ring; this method takes only those not yet read and waits for more when the ring is empty. When more samples arrive
    /// than the destination holds, the call returns what it holds - a caller reads again to take the rest, and the remainder is not counted as skipped.</remarks>
    public int Read(Span<ComplexF> destination)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_streaming) throw new InvalidOperationException("The receiver is not streaming.");
        if (destination.IsEmpty) return 0;
        var available = Volatile.Read(ref _written) - _read;
        // The wait returns only with samples waiting, or it throws, so available is never zero
        // past this line.
        if (available == 0) available = WaitForSamples();
        // The overload acknowledgement goes to the API from the reader's thread, where Update is allowed.
        if (_ackWanted)
        {
            // The flag is cleared before the Update, so an overload reported while the
            // acknowledgement is being sent raises it again and is acknowledged on the next read.
            _ackWanted = false;
            Leave(CrumbKind.OverloadAcknowledged, Update(SdrplayUpdate.CtrlOverloadMsgAck, SdrplayUpdateExt1.None));
        }
        // The first samples of the session are told, then the rate every so often.
        if (!_firstSamplesTold)
        {
            _firstSamplesTold = true;
            _options.Trace?.Invoke($"first samples {TicksToMs(Stopwatch.GetTimestamp() - _startedAt):0} ms after the start");
        }
        else if (_options.Trace is { } trace)
        {
            var now = Stopwatch.GetTimestamp();
            if (TicksToMs(now - _rateAt) >= _options.RateEvery.TotalMilliseconds) TellRate(trace, now);
        }
        // A destination smaller than what waits takes what it holds; the rest stays in the ring
        // for the next call.
        var count = (int)Math.Min(available, destination.Length);
        // The read position is taken modulo the ring's length. A copy that runs past the end wraps
        // to index 0: with a ring of 1000, _read at 950 and 100 samples asked, 50 come from the
        // end and 50 from the start.
        var sourceIndex = (int)(_read % _ring.Length);
        var first = Math.Min(count, _ring.Length - sourceIndex);
        _ring.AsSpan(sourceIndex, first).CopyTo(destination);
        // When the copy does not wrap, count - first is zero and this copies nothing.
        _ring.AsSpan(0, count - first).CopyTo(destination[first..]);
        // The position is published only after the copy, so the callback does not count these
        // slots as free while they are still being read.
        Volatile.Write(ref _read, _read + count);
        SamplesRead += count;
        return count;
    }

    /// <summary>The rate the stream came at since the last report: the callback's delivery against the sample rate, with the
    /// callbacks, the longest gap and what waits in the ring beside it.</summary>
    private void TellRate(Action<string> trace, long now)
    {
        var written = Volatile.Read(ref _written);
        var callbacks = Volatile.Read(ref _callbacks);
        var received = written - _rateWritten;
        var calls = callbacks - _rateCallbacks;
        // The floor of one microsecond keeps the division below finite when two reports fall on
        // the same tick.
        var seconds = Math.Max(TicksToMs(now - _rateAt) / 1000.0, 1e-6);
        var perSecond = received / seconds;
        trace($"rate: {received} samples from the API's thread in {calls} callbacks over {seconds:0.0} s: {perSecond / 1e6:0.00} MS/s, {(SampleRateHz > 0 ? Math.Round(100.0 * perSecond / SampleRateHz) : 0):0} % of the sample rate; {(calls > 0 ? received / calls : 0)} samples per callback, the longest gap {TicksToMs(_longestGapTicks):0} ms; {written - _read} waiting in the ring");
        (_rateAt, _rateWritten, _rateCallbacks) = (now, written, callbacks);
    }

    // The API's own thread: the samples are copied into the ring and nothing here waits, since the API does not allow an
    // update call until the callback returns.
    void ISdrplaySink.OnSamples(ReadOnlySpan<short> xi, ReadOnlySpan<short> xq, bool reset)
    {
        _inCallback = true;
        var count = Math.Min(xi.Length, xq.Length);
        var now = Stopwatch.GetTimestamp();
        // A long gap between callbacks says the stream was below the sample rate.
        if (_lastCallback != 0)
        {
            var gap = now - _lastCallback;
            _longestGapTicks = Math.Max(_longestGapTicks, gap);
            if (gap > LongGapTicks) _longGaps++;
        }
        _lastCallback = now;
        // What does not fit the ring is counted as dropped.
        var written = _written;
        var read = Volatile.Read(ref _read);
        // The counters are absolute sample numbers that only grow; free is the ring's length less
        // what is written and not yet read. With a ring of 1000, 900 written and 300 read, 400
        // slots are free.
        var free = _ring.Length - (written - read);
        // Only what fits is stored, and the rest of a block is dropped instead of overwriting
        // samples the reader has not taken yet.
        var stored = (int)Math.Min(count, free);
        if (count > stored) Interlocked.Add(ref _dropped, count - stored);
        for (var index = 0; index < stored; index++)
            _ring[(int)((written + index) % _ring.Length)] = new ComplexF(xi[index] * SampleScale, xq[index] * SampleScale);
        // The samples are stored before the counter moves, so a reader that sees the new count
        // never copies slots that are still being filled.
        Volatile.Write(ref _written, written + stored);
        Volatile.Write(ref _callbacks, _callbacks + 1);
        // The event is set after the counter is published, so a woken reader finds the new samples
        // when it reads _written.
        _arrived.Set();
        _inCallback = false;
    }

    void ISdrplaySink.OnOverload(bool detected)
    {
        IsOverloaded = detected;
        _ackWanted = true;
        Leave(detected ? CrumbKind.OverloadDetected : CrumbKind.OverloadCorrected, 0);
    }

    void ISdrplaySink.OnRemoved()
    {
        _removed = true;
        // The arrival is forgotten, so a replugged RSP waits for a full warm-up again.
        SdrplaySightings.Forget(_native, _device.Serial); // A replugged RSP warms up again, as its new arrival.
        _arrived.Set(); // Waking a reader lets it end with the unplug instead of running out its timeout.
        _options.Trace?.Invoke("the API says the device was removed");
    }

    /// <summary>Stops, releases the RSP where it is still held and closes the API session; safe to call more than once.</summary>
    public void Dispose()
    {
        // The exchange lets only the first call go on, even when calls come from several threads.
        if (Interlocked.Exchange(ref _disposing, 1) != 0) return;
        Stop();
        // Whether to release is read before the trace, so the trace and the release agree.
        var released = MayBeReleased;
        _options.Trace?.Invoke($"disposed: {_device.Serial} (handle {_device.Dev}) {(released ? "released" : "not released")}");
        if (released) Release(_native, ref _device, _options.Trace);
        CloseApi(_native, _options.Trace);
        _arrived.Dispose();
        _disposed = true;
    }

    /// <summary>The tuner filter bandwidth for a sample rate, in kHz.</summary>
    private static int BandwidthFor(int sampleRateHz) => sampleRateHz switch { <= 2_000_000 => SdrplayValues.Bw1536, <= 5_000_000 => SdrplayValues.Bw5000, <= 6_000_000 => SdrplayValues.Bw6000, <= 8_000_000 => SdrplayValues.Bw7000, _ => SdrplayValues.Bw8000 };

    /// <summary>The library's session and held-device counts, for the trace.</summary>
    private static string Rooms(ISdrplayNative native)
    {
        lock (ApiGate)
        {
            var (rooms, count, _) = ApiRooms.GetValueOrDefault(native);
            return $"sessions {rooms}, devices held {count}";
        }
    }

    /// <summary>Opens the API's session for the caller's own use: the first open on a library opens it, and every
    /// other adds to the count (<see cref="ApiUsers"/>); it is given back by <see cref="CloseApi"/>.</summary>
    private static void OpenApi(ISdrplayNative native, Action<string>? trace)
    {
        var first = false;
        lock (ApiGate)
        {
            var count = ApiUsers.GetValueOrDefault(native);
            // The library is opened only by its first user. The count goes up only after a
            // successful open, so a failed open leaves no user to close.
            if (count == 0)
            {
                var status = native.Open();
                if (status != 0)
                    throw new ReceiverException(status == (int)SdrplayStatus.ServiceNotRunning ? ReceiverProblem.ServiceNotRunning : ReceiverProblem.Other,
                        status == (int)SdrplayStatus.ServiceNotRunning ? ServiceNotRunningMessage : "SDRplay's API could not be opened (" + native.ErrorString(status) + ").");
                ApiRooms[native] = (1, 0, true);
                first = true;
            }
            ApiUsers[native] = count + 1;
        }
        if (first) trace?.Invoke("API opened, the first session: " + Rooms(native));
    }

    /// <summary>Opens another session before a selection when no room is free.</summary>
    private static void MakeRoom(ISdrplayNative native, string serial, Action<string>? trace)
    {
        lock (ApiGate)
        {
            var (rooms, count, free) = ApiRooms.GetValueOrDefault(native);
            // The session open last still has a free room, so no new session is opened.
            if (free) return;
            var status = native.Open();
            if (status == (int)SdrplayStatus.ServiceNotRunning)
                throw new ReceiverException(ReceiverProblem.ServiceNotRunning, ServiceNotRunningMessage);
            if (status != 0)
                throw new ReceiverException(ReceiverProblem.Other, "SDRplay's API could not open a session for another RSP (" + native.ErrorString(status) + ").");
            ApiRooms[native] = (rooms + 1, count, true);
        }
        trace?.Invoke("session opened for " + serial + ": " + Rooms(native));
    }

    /// <summary>Releases an RSP and counts it: the room is free again once no RSP is held.</summary>
    /// <returns>The release's status.</returns>
    private static int Release(ISdrplayNative native, ref SdrplayDevice device, Action<string>? trace)
    {
        var status = native.ReleaseDevice(ref device);
        if (status == 0)
            lock (ApiGate)
            {
                var (rooms, count, free) = ApiRooms.GetValueOrDefault(native);
                count = Math.Max(0, count - 1);
                // A room is free again only once this library holds no RSP. The count never goes
                // below zero.
                ApiRooms[native] = (rooms, count, free || count == 0);
            }
        trace?.Invoke($"released {device.Serial} (handle {device.Dev}): {native.ErrorString(status)}; {Rooms(native)}");
        return status;
    }

    /// <summary>Gives the caller's use of the API back: <c>sdrplay_api_Close</c> is made once the last user's is given back.</summary>
    private static void CloseApi(ISdrplayNative native, Action<string>? trace)
    {
        var last = false;
        lock (ApiGate)
        {
            // The last user's close also forgets the rooms, so a later open starts again from a
            // single session.
            var count = ApiUsers.GetValueOrDefault(native) - 1;
            if (count > 0) ApiUsers[native] = count;
            else
            {
                ApiUsers.Remove(native);
                ApiRooms.Remove(native);
                native.Close();
                last = true;
            }
        }
        if (last) trace?.Invoke("API closed: every session ended");
    }

    /// <summary>Takes the RSP under the API's device lock, so another instance's selection cannot take it in between.</summary>
    private static SdrplayDevice Select(ISdrplayNative native, string? serial, Action<string>? trace)
    {
        CheckApi(native.LockDeviceApi(), "look for devices");
        try
        {
            Span<SdrplayDevice> devices = new SdrplayDevice[16];
            CheckApi(native.GetDevices(devices, out var count), "look for devices");
            var chosen = -1; // The RSP asked for, when it is plugged in and free.
            var blocked = -1; // The RSP asked for, plugged in.
            // Only the first 16 entries are looked at, however many the API reports.
            for (var index = 0; index < Math.Min(count, (uint)devices.Length); index++)
                if (serial is null || string.Equals(devices[index].Serial, serial, StringComparison.OrdinalIgnoreCase))
                {
                    // An RSP that matches is remembered even when it is taken; a match that is
                    // never free is reported as in use, not as missing.
                    blocked = index;
                    if (devices[index].Valid != 0) { chosen = index; break; }
                }
            if (chosen < 0)
                throw blocked >= 0
                    ? new ReceiverException(ReceiverProblem.InUse, "The RSP is in use by another program. Close that program and try again.")
                    : new ReceiverException(ReceiverProblem.NotFound, serial is null ? "No SDRplay RSP is plugged in." : "The RSP " + serial + " is not plugged in.");
            var device = devices[chosen];
            // One selection at a time, with a room made for it first.
            int status;
            // Selections are made one at a time, so two threads cannot both find the same room
            // free and both select into it.
            using (SelectGate.EnterScope())
            {
                MakeRoom(native, device.Serial, trace);
                status = native.SelectDevice(ref device);
                if (status == 0)
                    lock (ApiGate)
                    {
                        // The RSP taken occupies the room.
                        var (rooms, held, _) = ApiRooms.GetValueOrDefault(native);
                        // A successful selection fills the room; the next selection opens a new
                        // session.
                        ApiRooms[native] = (rooms, held + 1, false);
                    }
            }
            if (status != 0)
            {
                if (trace is not null)
                {
                    var listed = new System.Text.StringBuilder();
                    for (var index = 0; index < Math.Min(count, (uint)devices.Length); index++)
                        listed.Append(index == 0 ? "" : ", ").Append(devices[index].Serial).Append(' ').Append(SdrplayModel.Name(devices[index].HwVer)).Append(devices[index].Valid != 0 ? " (free)" : " (in use)");
                    trace($"selection of {device.Serial} failed ({native.ErrorString(status)}): {Rooms(native)}; the API's last error: {native.LastError() ?? "none"}; listed: {listed}");
                }
                int libraryUse;
                lock (ApiGate) libraryUse = ApiRooms.GetValueOrDefault(native).Held;
                // The error depends on whether this library already holds an RSP: it cannot be
                // taken beside that one, or it may be in use by another program.
                throw libraryUse > 0
                    ? new ReceiverException(ReceiverProblem.BesideAnother, "The RSP could not be taken beside the other RSP held (" + native.ErrorString(status) + ").")
                    : new ReceiverException(ReceiverProblem.InUse, "The RSP could not be taken (" + native.ErrorString(status) + "): another program may have it.");
            }
            return device;
        }
        finally { native.UnlockDeviceApi(); }
    }

    private void WriteGain(ref SdrplayRxChannelParams channel)
    {
        // The IF gain is set as a gain reduction from 59: a gain of 27 dB becomes a GRdB of 32,
        // and 0 dB becomes 59.
        channel.TunerParams.Gain.GRdB = SdrplayValues.MaxGr - (int)_settings["gain"];
        // The clamped state is remembered, so Tune and SetSetting can tell whether a change of
        // frequency or antenna moves the state.
        channel.TunerParams.Gain.LnaState = _writtenLna = ClampedLnaState();
        // The normal minimum gain reduction.
        channel.TunerParams.Gain.MinGr = SdrplayValues.NormalMinGr;
    }

    /// <summary>The chosen state, clamped to the states this frequency and antenna have.</summary>
    private byte ClampedLnaState() => (byte)Math.Min((int)_settings[LnaStateId], LnaStates(Model, CenterFrequencyHz, (int)_settings.GetValueOrDefault(AntennaId)) - 1);

    private void WriteAgc(ref SdrplayRxChannelParams channel)
    {
        // The tuner AGC is either on with the value 2, or off with 0, and its set point is always
        // -30 dBFS.
        channel.CtrlParams.Agc.Enable = _settings["tunerAgc"] != 0 ? SdrplayValues.Agc50Hz : SdrplayValues.AgcDisable;
        channel.CtrlParams.Agc.SetPointDbfs = -30;
    }

    private void WriteSwitches(ref SdrplayDevParams dev, ref SdrplayRxChannelParams channel)
    {
        var biasTee = (byte)(_settings.GetValueOrDefault("biasTee") != 0 ? 1 : 0);
        var rfNotch = (byte)(_settings.GetValueOrDefault(RfNotchId) != 0 ? 1 : 0);
        var dabNotch = (byte)(_settings.GetValueOrDefault(DabNotchId) != 0 ? 1 : 0);
        var antenna = (int)_settings.GetValueOrDefault(AntennaId);
        switch (Model)
        {
            case Rsp2:
                channel.Rsp2TunerParams.BiasTEnable = biasTee; channel.Rsp2TunerParams.RfNotchEnable = rfNotch; channel.Rsp2TunerParams.AntennaSel = antenna;
                break;
            case RspDuo:
                channel.RspDuoTunerParams.BiasTEnable = biasTee; channel.RspDuoTunerParams.RfNotchEnable = rfNotch; channel.RspDuoTunerParams.RfDabNotchEnable = dabNotch;
                break;
            case RspDx or RspDxR2:
                dev.RspDxParams.BiasTEnable = biasTee; dev.RspDxParams.RfNotchEnable = rfNotch; dev.RspDxParams.RfDabNotchEnable = dabNotch; dev.RspDxParams.AntennaSel = antenna;
                break;
            case Rsp1a or Rsp1b: // the bias tee is a tuner parameter, the notches device parameters
                channel.Rsp1aTunerParams.BiasTEnable = biasTee;
                dev.Rsp1aParams.RfNotchEnable = rfNotch; dev.Rsp1aParams.RfDabNotchEnable = dabNotch;
                break;
        }
    }

    private (SdrplayUpdate Reason, SdrplayUpdateExt1 Ext) SwitchReason(string id) => Model switch
    {
        Rsp2 => id switch { "biasTee" => (SdrplayUpdate.Rsp2BiasT, SdrplayUpdateExt1.None), RfNotchId => (SdrplayUpdate.Rsp2RfNotch, SdrplayUpdateExt1.None), AntennaId => (SdrplayUpdate.Rsp2Antenna, SdrplayUpdateExt1.None), _ => default },
        RspDuo => id switch { "biasTee" => (SdrplayUpdate.RspDuoBiasT, SdrplayUpdateExt1.None), RfNotchId => (SdrplayUpdate.RspDuoRfNotch, SdrplayUpdateExt1.None), DabNotchId => (SdrplayUpdate.RspDuoRfDabNotch, SdrplayUpdateExt1.None), _ => default },
        RspDx or RspDxR2 => id switch { "biasTee" => (SdrplayUpdate.None, SdrplayUpdateExt1.RspDxBiasT), RfNotchId => (SdrplayUpdate.None, SdrplayUpdateExt1.RspDxRfNotch), DabNotchId => (SdrplayUpdate.None, SdrplayUpdateExt1.RspDxRfDabNotch), AntennaId => (SdrplayUpdate.None, SdrplayUpdateExt1.RspDxAntenna), _ => default },
        Rsp1a or Rsp1b => id switch { "biasTee" => (SdrplayUpdate.Rsp1aBiasT, SdrplayUpdateExt1.None), RfNotchId => (SdrplayUpdate.Rsp1aRfNotch, SdrplayUpdateExt1.None), DabNotchId => (SdrplayUpdate.Rsp1aRfDabNotch, SdrplayUpdateExt1.None), _ => default },
        _ => (SdrplayUpdate.None, SdrplayUpdateExt1.None),
    };

    /// <summary>A callback gap longer than this counts as a long gap.</summary>
    private static readonly long LongGapTicks = Stopwatch.Frequency / 10;

    /// <summary>Blocks until samples arrive. A stream that went silent is started again up to <see cref="SdrplayOptions.RestartTries"/>
    /// times; an unplugged RSP or one silent past <see cref="SdrplayOptions.ReadTimeout"/> is given back and reported.</summary>
    /// <returns>How many samples are waiting in the ring.</returns>
    private long WaitForSamples()
    {
        long waited = 0;
        while (true)
        {
            // The event is reset before the counter is checked. A callback that arrives between
            // the two sets it again, so the wait below returns at once and no wake-up is lost.
            _arrived.Reset();
            var received = Volatile.Read(ref _written) - _read;
            if (received > 0)
            {
                if (_restartsInARow > 0) { _restartsInARow = 0; _options.Trace?.Invoke($"samples again {TicksToMs(Stopwatch.GetTimestamp() - _startedAt):0} ms after the restart"); }
                return received;
            }
            if (_removed)
            {
                TraceDeath("removed");
                GiveBack();
                throw new ReceiverException(ReceiverProblem.Unplugged, "The RSP stopped sending samples: it may have been unplugged, or its USB connection failed.");
            }
            // A stream that delivered before and then went silent is started again.
            if (waited >= _options.RestartAfter.TotalMilliseconds && (Volatile.Read(ref _lastCallback) != 0 || _restartsInARow > 0))
                if (_restartsInARow < _options.RestartTries)
                {
                    Restart();
                    // The silence is timed again from the restart, so each try gets the full
                    // RestartAfter before the next.
                    waited = 0;
                    continue;
                }
            if (waited >= _options.ReadTimeout.TotalMilliseconds)
            {
                // Set before GiveBack so that MayBeReleased is false from here on, and Dispose
                // does not release the RSP a second time.
                _starved = true;
                TraceDeath("starved");
                GiveBack();
                throw _restartsInARow > 0
                    ? new ReceiverException(ReceiverProblem.Unplugged, $"The RSP's stream died and was started again {_restartsInARow} times in a row without a sample coming: its USB connection may have failed. Unplug it, plug it in again and try again.")
                    : new ReceiverException(ReceiverProblem.Unplugged, $"The RSP sent nothing for {_options.ReadTimeout.TotalSeconds:0} seconds: it may have been unplugged, or its USB connection failed.");
            }
            var before = Stopwatch.GetTimestamp();
            // The event is waited on for at most 50 ms, so an unplug or a timeout is checked at
            // least that often. waited counts in those 50 ms steps, not in real time.
            _arrived.Wait(50);
            // _waitedTicks grows only on the reader's thread; the property reads it through
            // Volatile.
            _waitedTicks += Stopwatch.GetTimestamp() - before;
            waited += 50;
        }
    }

    /// <summary>Starts a stream that died again: stopped, released where the service runs, selected again, its parameters
    /// written and initialised; a failed start ends the session as starved.</summary>
    private void Restart()
    {
        TraceDeath("died");
        _restartsInARow++;
        Restarts++;
        var at = Stopwatch.GetTimestamp();
        var uninit = _native.Uninit(_device.Dev);
        // The service must be running for the release to go through; the Uninit status is only
        // traced.
        if (_native.IsServiceRunning)
            Release(_native, ref _device, _options.Trace);
        _device = Select(_native, _device.Serial, _options.Trace);
        CheckApi(_native.GetDeviceParams(_device.Dev, out var parameters), "read its parameters");
        _params = parameters ?? throw new ReceiverException(ReceiverProblem.Other, "SDRplay's API gave no parameters for the device.");
        WriteParameters();
        var status = Initialise(out var began, out var asked);
        _options.Trace?.Invoke($"started again ({_restartsInARow} in a row): stopped ({_native.ErrorString(uninit)}), released, selected again and started at {asked}: {_native.ErrorString(status)} in {TicksToMs(Stopwatch.GetTimestamp() - at):0} ms");
        // A failed restart marks the stream as starved, so Dispose does not try to release the
        // RSP.
        if (status != 0)
        {
            _starved = true;
            _options.Trace?.Invoke("the API's last error: " + (_native.LastError(ref _device) ?? "none"));
            throw new ReceiverException(ReceiverProblem.Unplugged, "The RSP's stream died and the RSP would not start again (" + _native.ErrorString(status) + "): its USB connection may have failed. Unplug it, plug it in again and try again.");
        }
    }

    /// <summary>Traces what a death looked like: the counters, the last calls and events (<see cref="Crumb"/>) and the API's last error.</summary>
    private void TraceDeath(string how)
    {
        if (_options.Trace is not { } trace) return;
        var now = Stopwatch.GetTimestamp();
        var last = Volatile.Read(ref _lastCallback);
        trace($"stream {how}: {SamplesRead} samples read, {Volatile.Read(ref _written)} written by the API's thread, {DroppedSamples} lost to a full ring, {_longGaps} callback gaps over 100 ms, the longest {TicksToMs(_longestGapTicks):0} ms, {_updates} updates of which {_updatesAskedAgain} asked again; the last callback {(last != 0 ? $"{TicksToMs(now - last) / 1000.0:0.0} s ago" : "never came")}, {TicksToMs(now - _startedAt) / 1000.0:0.0} s after the start; the API's thread is {(_inCallback ? "inside" : "not inside")} the callback");
        var history = new System.Text.StringBuilder("before that, the last calls and events (seconds after the start, oldest first):");
        // Only the last 48 crumbs are kept; the loop starts at the oldest of them that is still in
        // the ring.
        for (int index = Math.Max(0, _crumbCount - _crumbs.Length); index < _crumbCount; index++)
        {
            var crumb = _crumbs[index % _crumbs.Length];
            history.Append($" {TicksToMs(crumb.Ticks - _startedAt) / 1000.0:0.00} {crumb.Kind}");
            if (crumb.Kind is CrumbKind.Update or CrumbKind.UpdateAskedAgain)
                history.Append($" {crumb.Reason} {crumb.RfHz / 1e6:0.###}MHz gr{crumb.GrDb}/lna{crumb.Lna} {_native.ErrorString(crumb.Status)}");
            else if (crumb.Kind == CrumbKind.OverloadAcknowledged)
                history.Append(' ').Append(_native.ErrorString(crumb.Status));
            history.Append(';');
        }
        trace(history.ToString());
        trace("the API's last error: " + (_native.LastError(ref _device) ?? "none"));
    }

    /// <summary>Issues an update for tuner A, asked again while the API answers <see cref="SdrplayStatus.NotInit"/> or
    /// <see cref="SdrplayStatus.ServiceNotRunning"/>, up to <see cref="SdrplayOptions.UpdateTries"/> tries.</summary>
    private int Update(SdrplayUpdate reason, SdrplayUpdateExt1 ext)
    {
        var status = _native.Update(_device.Dev, SdrplayTuner.A, reason, ext);
        Leave(CrumbKind.Update, status, reason);
        _updates++;
        var tries = 1;
        // Only NotInit and ServiceNotRunning are asked again, up to UpdateTries times in all, and
        // not once the RSP is unplugged.
        while (status is (int)SdrplayStatus.NotInit or (int)SdrplayStatus.ServiceNotRunning && tries < _options.UpdateTries && !_removed)
        {
            _updatesAskedAgain++;
            if (_options.UpdateRetryWait > TimeSpan.Zero) Thread.Sleep(_options.UpdateRetryWait);
            status = _native.Update(_device.Dev, SdrplayTuner.A, reason, ext);
            Leave(CrumbKind.UpdateAskedAgain, status, reason);
            tries++;
        }
        return status;
    }

    /// <summary>Enters a crumb into the history's ring; storing a struct is all there is to it, so it may be called from the callback too.</summary>
    private void Leave(CrumbKind kind, int status, SdrplayUpdate reason = SdrplayUpdate.None)
    {
        // Without a trace no history is kept; the counters still grow.
        if (_options.Trace is null) return;
        ref var channel = ref _params.ChannelA;
        // The crumb records the channel's frequency, gain reduction and LNA state as they stand
        // when it is left.
        _crumbs[_crumbCount++ % _crumbs.Length] = new Crumb(Stopwatch.GetTimestamp(), kind, status, reason, (long)channel.TunerParams.RfFreq.RfHz, channel.TunerParams.Gain.GRdB, channel.TunerParams.Gain.LnaState);
    }

    private void Check(int status, string what)
    {
        if (status != 0)
            throw new ReceiverException(_removed ? ReceiverProblem.Unplugged : ReceiverProblem.Other, $"The RSP could not {what} ({_native.ErrorString(status)}).");
    }

    private static void CheckApi(int status, string what)
    {
        if (status != 0) throw new ReceiverException(ReceiverProblem.Other, $"SDRplay's API could not {what} (status {status}).");
    }

    /// <summary>One call to the API or event from it, for the history a death's report shows.</summary>
    private readonly record struct Crumb(long Ticks, CrumbKind Kind, int Status, SdrplayUpdate Reason = SdrplayUpdate.None, long RfHz = 0, int GrDb = 0, int Lna = 0);

    private enum CrumbKind
    {
        Update,
        UpdateAskedAgain,
        OverloadDetected,
        OverloadCorrected,
        OverloadAcknowledged,
    }
}
