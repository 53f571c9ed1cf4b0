using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Runtime.InteropServices;
using Selrovel.Audio;
using Selrovel.Data;
using Selrovel.Devices;
using Selrovel.Dsp;
using Selrovel.Engine;
using Selrovel.Ui.Components;
using Selrovel.Ui.Frames;
using Selrovel.Ui.State;
using Selrovel.Licensing;
using Selrovel.Devices.RtlSdr;
using Selrovel.Devices.Sdrplay;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace Selrovel.App;

/// <summary>The background host that owns the receivers, the mixer and the scan engine.
/// It is a hosted service because its lifetime is the application's: it starts when
/// Selrovel does and stops when it shuts down.</summary>
public sealed partial class ScannerHost : IScannerControl, IHostedService, IDisposable
{
    private AudioShareView _shareView = new(false, AudioShareView.DefaultPort, null);
    // The conversation is kept bounded and published as views, its listing memoized
    // on the version.
    private readonly List<ConversationEntry> _conversation = [];
    private int _conversationLimit = ConversationLength;
    private (int Version, object Names, IReadOnlyList<ConversationView> View) _conversationView
        = (-1, new object(), []);

    private readonly Lock _stateGate = new();
    private readonly ReaderWriterLockSlim _planLock = new();

    // The receivers work on separate threads, so the mutations line up on the
    // conductor first and one is never read while another rewrites it.
    private readonly ConcurrentQueue<Action> _conductor = new();
    private readonly AutoResetEvent _conductorWake = new(false);

    // A receiver that leaves its stream calls back from its own thread, but its
    // `DetachAsync` waits for that thread before it returns, so waiting for it to
    // finish would wait on itself and the program would freeze on the way out or
    // on the way in. So `DetachAsync` hands its task to this list and waits for
    // that instead, which finishes once the lane is off the mixer and blocks for
    // no thread.
    private readonly Lock _loopsGate = new();
    private readonly List<Task> _loops = [];

    // A vanished receiver is never put back in `_lanes`, so its lane closes with
    // the rest, but a new one may start while it is still running. The finished
    // ones stay in this list until the host stops.
    private readonly List<Lane> _retired = [];

    // Read atomically by the rendering thread, rewritten up on the conductor.
    private volatile Lane[] _lanes = [];
    // Copied on the conductor and written on the renderer, so one never rebuilds a
    // visit while the other reorders it.
    private readonly Lock _scheduleGate = new();
    private int[] _homeOfScreen = [];
    // Written on the conductor when a visit is staged, read on the renderers when a
    // visit opens: who owns each screen, whether it is pinned, and when and by which
    // lane it was last measured.
    private int[] _ownerOfScreen = [];
    private bool[] _pinnedScreen = [];
    private TimeSpan[] _measuredAtScreen = [];
    private Lane[] _measuredByScreen = [];

    private bool[] _notWatchedScreen = [];

    private bool[] _watchScratchScreen = [];

    private readonly HashSet<long> _locked = [];

    // The holds taken for the moment. They sit outside `_locked` so they are never
    // remembered.
    private readonly HashSet<long> _lockedForNow = [];
    private readonly HashSet<long> _muted = [];
    private readonly HashSet<string> _bandsOff = new(StringComparer.Ordinal);

    private readonly Dictionary<string, int> _iqPins = new(StringComparer.Ordinal);
    private IReadOnlyList<ReceiverTuningView> _planTunings = [];
    private int[] _recordedScreen = [];
    // Which receiver a band is taken on, by the band's name.
    private readonly Dictionary<string, int> _bandReceiver = new(StringComparer.Ordinal);
    // The tags turned off, by name.
    private readonly HashSet<string> _tagsOff = new(StringComparer.OrdinalIgnoreCase);

    private volatile bool _untaggedOn = true;
    private readonly Dictionary<string, int> _tagReceiver = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<ScanRange> _ownRanges = [];
    private readonly List<FrequencySpan> _exclusions = [];
    private IReadOnlyList<ExclusionView> _exclusionView = [];
    private volatile IReadOnlyList<BandView> _bands = [];
    private volatile IReadOnlyList<PresetView> _presets = [];
    private readonly List<Profile> _profiles = [];

    // Read alone on a render thread, so it is rewritten whole on the conductor each
    // time the profiles change.
    private volatile Profile[] _profileList = [];
    private readonly Dictionary<long, Data.StoredChannel> _saved = [];

    // The stored channels handed to the browser, memoized so the state, which the
    // page rebuilds on every tick, re-lists none of it.
    private volatile IReadOnlyList<SavedChannelView> _savedView = [];
    private volatile IReadOnlyList<TagView> _tagView = [];
    private volatile string _settingsPage = "scan";
    private volatile IReadOnlyList<RecordingDayView> _recordingDays = [];
    private volatile IReadOnlyList<RecordingView> _recordings = [];
    private readonly Lock _listingGate = new();
    private volatile bool _oneChannelPerTransmission = true;
    private volatile bool _decodeMorse = true;
    private volatile bool _digital = true;
    private volatile int _chartFramesPerSecond = 30;
    private volatile int _waterfallHeight = 160;
    private SpectrumDetail _spectrumDetail = SpectrumDetails[0];
    private ScanCheck _scanCheck = ScanChecks[0];
    private Region _region = Regions.Default;
    private volatile FrozenSet<long> _plannedFrequencies = FrozenSet<long>.Empty;
    private Dictionary<long, ScanChannel> _bandChannels = [];

    private readonly Lock _namesGate = new();
    private volatile FrozenDictionary<long, string> _builtInNames = FrozenDictionary<long, string>.Empty;
    private ScanChannel[] _scannedChannels = [];
    private readonly List<Heard> _recent = [];
    private readonly List<Heard> _digitalHeard = [];
    private volatile FrozenDictionary<long, string> _names = FrozenDictionary<long, string>.Empty;
    private volatile FrozenSet<long> _savedFrequencies = FrozenSet<long>.Empty;
    private volatile IReadOnlyList<long> _lockedView = [], _mutedView = [];
    private volatile IReadOnlyList<long> _lockedForNowView = [];

    private volatile long[] _lockedForNowSorted = [];
    private volatile Selrovel.Engine.Screen[] _planScreens = [];
    private volatile ScanChannel[] _notScanned = [];
    private int[] _receiverOfScreen = [];

    private bool _allHeldSkipOn = true;
    private int _allHeldSkipSeconds = AllHeldSkipDefaultSeconds;
    private readonly Queue<string> _replayQueue = new();
    private int _iqDuration = DefaultIqDurationSeconds;
    private readonly Lock _foundGate = new();
    private IReadOnlyList<FoundReceiver> _found = [];
    private IReadOnlyList<(string Kind, int? Present, bool Installed, int Plugged, LibraryProblem? Problem)> _surveyed = [];
    private readonly CancellationTokenSource _findingCancel = new();
    private IReadOnlyList<ReceiverSwapView> _receiverSwaps = [];
    private readonly List<(ReceiverSpec Offered, ReceiverSpec Realised)> _realised = [];
    private readonly Dictionary<long, SetAsideView> _setAside = [];

    private readonly HashSet<long> _letIn = [];
    private readonly Dictionary<long, float> _setAsideSnr = [];
    private volatile IReadOnlyList<SetAsideView> _setAsideView = [];
    private LicenceState _licence = LicenceState.None;
    private readonly List<ReceiverSpec> _leftOut = [];
    private volatile Selrovel.Audio.AudioShare[] _rawShares = [];
    private AudioShareView _rawShareView = new(false, AudioShareView.DefaultRawPort, null);

    private volatile RawStreamChoice[] _rawChoices = [];

    private AudioShareView _rawNamesView = new(false, AudioShareView.DefaultNamesPort, null);

    private RawSoundView _rawSoundView = RawSoundView.Default;
    private IReadOnlySet<string> _revoked = new HashSet<string>(StringComparer.Ordinal);

    // The audio buffer every stream runs to.
    private int _audioBufferMs = DefaultAudioBufferMs;

    // A finished spoken part is pinned to the channel its speaker was on, by the
    // instant the part began.
    private readonly Dictionary<(DateTimeOffset Began, long Frequency), ActivityPart[]> _partsWaiting = [];
    private readonly ConcurrentDictionary<long, int> _awaitingPart = new();

    // The utterances still waiting for their text: when each began, on which channel,
    // and when it was opened.
    private readonly ConcurrentDictionary<long, (DateTimeOffset EndedAt, long FrequencyHz, DateTimeOffset At)> _awaitingText = new();
    private IReadOnlyList<string> _audioDevices = [];

    // Which models are on this machine, which model has been chosen, and the language
    // it is asked to hear.
    private HashSet<string> _downloadedModels = [];
    private string _modelId = string.Empty;
    private string _language = string.Empty;

    private UpdateStatus _updateStatus = UpdateStatus.Idle;
    internal ScannerHost(
        IReadOnlyList<Selrovel.Devices.IReceiver> receivers,
        ScannerHostOptions options,
        ScannerState state,
        ScanFrameHub hub,
        ChannelStore? store = null,
        TimeProvider? time = null,
        ILogger<ScannerHost>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(hub);

        _options = options;
        options.SdrplayOptions.Trace ??= TraceSdrplay;
        _voiceDetector = options.VoiceDetection ? MakeVoiceDetector : null;
        _needsVisualCpp = (options.VisualCppRuntimeMissing ?? VisualCppRuntime.IsMissingHere)();

        _faultsToGive = options.Faults;
        _state = state;
        _hub = hub;
        _logger = logger ?? NullLogger<ScannerHost>.Instance;
        _time = time ?? TimeProvider.System;

        // On Windows the vendor libraries' folder is made, and taken as theirs unless
        // one has been set already.
        if (options.OnWindows ?? OperatingSystem.IsWindows())
        {
            if (options.LibrariesFolder is { Length: > 0 } folder)
            {
                try
                {
                    Directory.CreateDirectory(folder);
                    // `??=` leaves a folder set earlier in place; this one is only taken when none
                    // was.
                    VendorLibraries.Folder ??= folder;
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    LogLibraryFolderNotMade(error, folder);
                }
            }
        }

        _memory = new ScannerMemory(store);
        ReadLicence();
        OfferSavedReport();
        // Stored values win over the options, but both are clamped, so a hand-edited or
        // out-of-range store cannot push the squelch below 0 or above the maximum.
        _squelchDb = Math.Clamp(
            _memory.GetNumber(SquelchKey) ?? options.Settings.SquelchDb,
            MinSquelchDb,
            MaxSquelchDb);
        _volume = Math.Clamp(_memory.GetNumber(VolumeKey) ?? state.Volume, 0, 1);
        // Like the squelch, the remembered volume gets into the mixer before the
        // first sample it writes.
        Mixer.Volume = (float)(_volume * _volume);

        _locked.UnionWith(_memory.GetLocks());
        _muted.UnionWith(_memory.GetMutes());
        // The views are sorted copies, so the lists shown never depend on the set's order.
        _mutedView = [.. _muted.Order()];
        _lockedView = [.. _locked.Order()];

        _bandsOff.UnionWith((_memory.GetText(BandsOffKey) ?? string.Empty)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));

        // The rtl_tcp build last chosen is chosen again before the scan opens.
        if (_memory.GetText(RtlTcpChoiceKey) is { Length: > 0 } chosenBuild
            && options.Programs is { } programs)
        {
            _rtlTcpChosen = chosenBuild;
            programs.Choose("rtl_tcp", chosenBuild);
        }

        // The SDRplay library that was chosen is used from the start.
        if (_memory.GetText(SdrplayLibraryChoiceKey) is { Length: > 0 } chosen)
        {
            // The bridge is made once and kept in `_sdrplay`, so the library chosen here is the
            // one every later SDRplay call goes through.
            ISdrplayNative bridge = _sdrplay ??= options.Sdrplay ?? new SdrplayNativeLibrary();
            bridge.UseLibraryAt(chosen);
        }

        // The receiver each band was kept on.
        foreach (string line in (_memory.GetText(BandReceiversKey) ?? string.Empty)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] kept = line.Split(' ', 2);

            // Each kept line is "index name" split at the first space only, so a band name may
            // itself hold spaces. `NumberStyles.None` refuses signs and blanks, so the index can
            // never be negative, and 8 or more is dropped.
            if (kept is [{ } index, { } band] &&
                int.TryParse(
                    index,
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out int take) &&
                take < MaxReceivers)
            {
                _bandReceiver[band] = take;
            }
        }

        // The older expert-view key stands in when no waterfall choice is stored; only a stored 1
        // shows the waterfall.
        _showWaterfall =
            (_memory.GetNumber(WaterfallShownKey) ?? _memory.GetNumber(ExpertViewKey)) is 1;

        // A page name no longer known falls back to "scan", so a stale setting never opens a page
        // that does not exist.
        _settingsPage = (_memory.GetText(SettingsPageKey) is { } page
            && SettingsPages.IsKnown(page))
                ? page
                : "scan";
        _speechOnly = _memory.GetNumber(SpeechOnlyKey) is 1;
        _oneAtATime = _memory.GetNumber(OneAtATimeKey) is 1;
        Turns.On = _oneAtATime;
        Turns.Changed = heard => _hub.SetHeard(heard);
        _oneChannelPerTransmission =
            (_memory.GetNumber(OneChannelKey) ?? (options.Settings.OneChannelPerTransmission ? 1 : 0)) is 1;
        // The hold is kept between the minimum and 5 seconds whichever source it came from.
        _squelchHoldSeconds = Math.Clamp(
            _memory.GetNumber(SquelchHoldKey) ?? options.Settings.Hysteresis.TotalSeconds,
            MinSquelchHoldSeconds,
            MaxSquelchHoldSeconds);
        _squelchCloseBelowDb = Math.Clamp(
            _memory.GetNumber(SquelchCloseBelowKey) ?? options.Settings.CloseBelowDb,
            MinSquelchCloseBelowDb,
            MaxSquelchCloseBelowDb);
        _allHeldSkipOn = _memory.GetNumber(AllHeldSkipOnKey) is not 0;
        // A stored wait outside 1 to 600 seconds, or none at all, falls back to the default
        // instead of being clamped.
        _allHeldSkipSeconds =
            _memory.GetNumber(AllHeldSkipSecondsKey) is { } waitFor && waitFor is >= AllHeldSkipMinSeconds and <= AllHeldSkipMaxSeconds
                ? (int)waitFor
                : AllHeldSkipDefaultSeconds;
        // A stored 0 turns Morse decoding off and a missing value leaves it to the settings, but
        // any stored value other than 0 still yields to settings that turn it off: both must allow
        // it.
        _decodeMorse = (_memory.GetNumber(DecodeMorseKey) is not (not null and 0) && options.Settings.DecodeMorse);
        // The pattern `is not (not null and 0)` is true for a missing value and for anything but
        // 0, so digital decoding is on unless 0 was stored.
        _digital = _memory.GetNumber(DigitalKey) is not (not null and 0);
        _noiseBlanker = (_memory.GetNumber(NoiseBlankerKey) ?? (options.Settings.NoiseBlanker ? 1 : 0)) is 1;
        // Only 10 and 60 are kept as stored; every other value, and a missing one, becomes 30
        // frames a second.
        _chartFramesPerSecond = _memory.GetNumber(ChartFramesKey) switch
        {
            MinChartFrames => MinChartFrames,
            MaxChartFrames => MaxChartFrames,
            _ => 30,
        };
        _waterfallHeight = ScanChartWaterfall.ClampHeight((int)(_memory.GetNumber(WaterfallHeightKey) ?? 160));
        // An unknown or missing detail id falls back to the first entry; the hub is then told its
        // point count, so the chart and the setting agree from the first frame.
        _spectrumDetail = SpectrumDetails.FirstOrDefault(
                detail => detail.Id == _memory.GetText(SpectrumDetailKey))
            ?? SpectrumDetails[0];
        _scanCheck = ScanChecks.FirstOrDefault(
                check => check.Id == _memory.GetText(ScanCheckKey))
            ?? ScanChecks[0];
        hub.SetPointsPerChannel(_spectrumDetail.Points);
        _broadcastOn = _memory.GetNumber(BroadcastKey) is 1;
        _showGuide = _memory.GetNumber(GuideDoneKey) is not 1;
        // The stored region wins, then the one in the options, then the default, so a region name
        // that no longer resolves still leaves a region.
        _region = Regions.Find(_memory.GetText(RegionKey))
            ?? Regions.Find(options.Region)
            ?? Regions.Default;

        _replay = new ReplayPlayer(Mixer, options.RealTime);
        _rawReplay = new RawReplayer(48000, options.RealTime);
        _rawReplay.Finished += () => Conduct(PublishState);
        RestoreAudioSharing();
        RestoreRawSharing();
        _iqDuration = (int)(_memory.GetNumber(IqDurationKey) ?? DefaultIqDurationSeconds);
        // The replay's end is handed to the conductor, so the queue is read and the state
        // published on the same thread as every other mutation.
        _replay.Finished += () => Conduct(() =>
        {
            if (_replayQueue.Count > 0)
            {
                PlayNextQueued();
            }
            else
            {
                CloseAudioIfIdle();
                PublishState();
            }
        });
        _replay.Progressed += PublishState;

        // Recording is set up only when a recordings folder is given; a stored folder overrides
        // it, and recording is on only if it was both set up and left on.
        if (options.RecordingsFolder is { Length: > 0 })
        {
            _recordingSetUp = _memory.GetNumber(RecordingSetUpKey) is 1;
            _recordingSettings = new RecordingSettingsView(
                _memory.GetText(RecordingFolderKey) is { Length: > 0 } here ? here : options.RecordingsFolder,
                _memory.GetNumber(RecordingLimitKey) ?? RecordingRules.DefaultLimitMb,
                _memory.GetNumber(RecordingDeleteOldestKey) is not (not null and 0))
            {
                DigitalWav = _memory.GetNumber(RecordingDigitalWavKey) is not (not null and 0),
                DigitalIq = _memory.GetNumber(RecordingDigitalIqKey) is 1,
            };
            OpenRecorders(_recordingSettings.Folder);
            _recordingOn = _recordingSetUp && _memory.GetNumber(RecordingKey) is 1;
        }
        // A stored off-list, even an empty one, wins; the old scanned-tags list is only read when
        // no off-list was ever written.
        if (_memory.GetText(TagsOffKey) is { } off)
        {
            _tagsOff.UnionWith(off.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        }
        else if ((_memory.GetText(TagsScannedKey) ?? string.Empty)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries) is { Length: > 0 } legacy)
        {
            // A library from before the inversion kept the tags the radio was to visit;
            // they are kept aside here.
            _legacyTagsScanned = new HashSet<string>(legacy, StringComparer.OrdinalIgnoreCase);
        }

        // Untagged channels stay scanned unless 0 was stored, by the same pattern as above.
        _untaggedOn = _memory.GetNumber(UntaggedKey) is not (not null and 0);

        foreach (string line in (_memory.GetText(TagReceiversKey) ?? string.Empty)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            string[] kept = line.Split(' ', 2);
            // Read like the band lines: "index name" split once, no sign allowed, and only indexes
            // 0 to 7 are kept; a bad line is skipped rather than failing startup.
            if (kept is [{ } index, { } name] &&
                int.TryParse(index, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out int take) &&
                take < MaxReceivers)
            {
                _tagReceiver[name] = take;
            }
        }

        // Only a whole stored value from 0 to 7 picks a receiver; anything else, or nothing
        // stored, leaves untagged channels unassigned.
        _untaggedReceiver = _memory.GetNumber(UntaggedReceiverKey) is { } storedIndex && storedIndex is >= 0 and < MaxReceivers
            ? (int)storedIndex
            : null;

        _profiles.AddRange(Selrovel.Ui.State.Profiles.Parse(_memory.GetText(ProfilesKey)));
        _profileList = [.. _profiles];

        _ownRanges.AddRange(_memory.GetRanges());
        _exclusions.AddRange(_memory.GetExclusions());
        // The fresh start is stored as Unix milliseconds; an unreadable or missing value means
        // none, e.g. 0 would read as the start of 1970, not as none.
        _freshStartAt = long.TryParse(
            _memory.GetText(FreshStartKey),
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out long fresh)
            ? DateTimeOffset.FromUnixTimeMilliseconds(fresh)
            : null;

        RecallRecent();
        RecallDigital();
        RecallConversation();
        foreach (Data.StoredChannel channel in _memory.GetChannels())
        {
            // Stored tags are tidied as they are read.
            _saved[channel.FrequencyHz] = channel with { Tags = Selrovel.Ui.State.ChannelRules.TidyTags(channel.Tags) };
        }
        RecallSound();
        RestoreRawSound();
        OpenTranscription();

        // The receivers given are used as they are; otherwise the initial ones, as far
        // as the edition allows.
        _lanes = receivers is not null
            ? [.. receivers.Select((receiver, index) => new Lane(this, index, receiver, ReceiverSpec.Of(receiver)))]
            : [.. AsTheEditionAllows(InitialReceivers()).Select((spec, index) => MakeLane(index, spec))];

        // Runs before `Replan`, so the plan is built against the receivers that were actually
        // realised.
        RememberRealised();

        Replan();

    }
}
