/*
 * Builds one ScannerSnapshot of everything the user interface shows, reading it all under the
 * state lock so the values belong to a single moment. Each lane's view is read once and then feeds
 * the scanning flag, the merged VFO list and the per-receiver rows. Most other fields are copied
 * straight from cached view fields. A few are worked out while building: noise openings, blocked
 * names, the conversation, the receiver search status and the recent and digital lists. Profiles
 * are added last from the finished snapshot, and the file also holds two enum-to-display mappers
 * and the generated log messages used across the partial class.
 */
using System.Collections.Frozen;
using System.Linq;
using Selrovel.Devices;
using Selrovel.Engine;
using Selrovel.Ui.State;

namespace Selrovel.App;

public sealed partial class ScannerHost : Ui.State.IScannerControl, Microsoft.Extensions.Hosting.IHostedService, System.IDisposable
{
    /// <summary>
    /// Returns a new snapshot on each call and changes no scanner field itself, apart from whatever
    /// the helpers it calls may do; the only mutable collection it builds is a private copy.
    /// </summary>
    private ScannerSnapshot Snapshot()
    {
        // Every read below, including those inside the helper calls, happens while _stateGate is
        // held, so code that writes under the same lock cannot change a field halfway through.
        // Because C# locks are re-entrant on the same thread, a helper called from here that locks
        // _stateGate again will not deadlock.
        lock (_stateGate)
        {
            // The lane array is read into a local once, so the views, the search status and the
            // lanes[i] lookups in the receiver rows all use the same array even if _lanes is
            // replaced later.
            var lanes = _lanes;
            // ToArray reads each lane's View exactly once, so the snapshot sees one consistent
            // view per lane. Select keeps lane order, which is what lets the receiver rows pair
            // views[i] with lanes[i].
            var views = lanes.Select(lane => lane.View).ToArray();
            // Given the already materialized views, so it works on the same view objects that are
            // later copied into the receiver rows.
            ChooseRawStreams(views);
            // One reference to the name map serves the blocked names, the conversation and the
            // per-frequency name lookups in the recent and digital lists.
            var names = _names;
            // The four results feed Found, Survey, IsFinding and HasLookedForReceivers, so all
            // four describe the same search state.
            var (found, survey, isFinding, hasLooked) = SearchNow(lanes);

            // VFOs from every receiver are merged into one list. DistinctBy keeps the first VFO
            // met for each frequency, in lane order, and the result is then sorted by frequency in
            // ascending order. For example, lane 0 with 446000000 and 145500000 Hz and lane 1 with
            // 145500000 Hz give two entries: lane 0's 145500000, then 446000000.
            var vfos = new List<VfoView>();
            vfos.AddRange(views.SelectMany(view => view.Vfos).DistinctBy(vfo => vfo.FrequencyHz)
                .OrderBy(vfo => vfo.FrequencyHz));
            // The VFO list is copied again, so the snapshot never shares the list built above.
            // Recent and Digital use the same projection: a name is looked up per frequency and is
            // the default when unnamed, and HasRecording is true only when a recording path
            // exists. FreshStartAt is shown in the local zone, or null when unset. Download
            // progress is rounded to two places, so 0.4567 becomes 0.46. CanAddReceiver compares
            // the view count with MaxReceivers. OnWindows prefers the option and falls back to the
            // operating system check.
            var snapshot = new ScannerSnapshot
            {
                IsScanning = views.Any(view => view.IsScanning),
                SquelchDb = _squelchDb,
                Volume = _volume,
                Vfos = new List<VfoView>(vfos),
                SetAside = _setAsideView,
                NoiseOpenings = SquelchAdvice.NoiseOpenings(_setAsideView, _time.GetLocalNow()),
                Transcription = TranscriptionState(),
                LockedFrequencies = _lockedView,
                MutedFrequencies = _mutedView,
                BlockedNames = BlockedNames(names, _lockedView, _mutedView),
                Conversation = ConversationState(names, _time.LocalTimeZone),
                HasOlderConversation = _olderInLog,
                FreshStartAt = _freshStartAt is { } freshStartAt
                    ? TimeZoneInfo.ConvertTime(freshStartAt, _time.LocalTimeZone)
                    : null,
                TemporaryLocks = _lockedForNowView,
                Recent = [.. _recent.Select(heard => new RecentView(heard.FrequencyHz,
                    names.GetValueOrDefault(heard.FrequencyHz), heard.RangeName, heard.Modulation,
                    heard.PeakSnrDb, heard.CtcssHz, heard.At, heard.Duration, heard.Count, heard.ReceiverIndex)
                {
                    DcsCode = heard.DcsCode, Protocol = heard.Protocol, Call = heard.Call, System = heard.System,
                    Talkgroup = heard.Talkgroup, Radio = heard.Radio, Encrypted = heard.Encrypted,
                    HadVoice = heard.HadVoice, HasRecording = heard.RecordingPath != null, Text = heard.Text,
                    Parts = heard.Parts,
                })],
                Digital = [.. _digitalHeard.Select(heard => new RecentView(heard.FrequencyHz,
                    names.GetValueOrDefault(heard.FrequencyHz), heard.RangeName, heard.Modulation,
                    heard.PeakSnrDb, heard.CtcssHz, heard.At, heard.Duration, heard.Count, heard.ReceiverIndex)
                {
                    DcsCode = heard.DcsCode, Protocol = heard.Protocol, Call = heard.Call, System = heard.System,
                    Talkgroup = heard.Talkgroup, Radio = heard.Radio, Encrypted = heard.Encrypted,
                    HadVoice = heard.HadVoice, HasRecording = heard.RecordingPath != null, Text = heard.Text,
                    Parts = heard.Parts,
                })],
                Metrics = new ScannerMetrics(_channelCount, _planScreens.Length)
                {
                    NotScannedCount = _notScanned.Length,
                },
                Bands = _bands,
                Presets = _presets,
                SavedChannels = _savedView,
                Tags = _tagView,
                UntaggedCount = _untaggedCount,
                IsUntaggedScanned = _untaggedOn,
                UntaggedReceiver = UntaggedReceiverHere,
                Exclusions = _exclusionView,
                ShowWaterfall = _showWaterfall,
                SettingsPage = _settingsPage,
                IsSpeechOnly = _speechOnly,
                IsOneAtATime = _oneAtATime,
                IsDigital = _digital,
                IsOneChannelPerTransmission = _oneChannelPerTransmission,
                AllHeldSkipOn = _allHeldSkipOn,
                AllHeldSkipSeconds = _allHeldSkipSeconds,
                SquelchHoldSeconds = _squelchHoldSeconds,
                NoiseBlanker = _noiseBlanker,
                AudioSettings = SoundView(),
                SquelchCloseBelowDb = _squelchCloseBelowDb,
                DecodeMorse = _decodeMorse,
                ChartFramesPerSecond = _chartFramesPerSecond,
                WaterfallHeight = _waterfallHeight,
                SpectrumDetail = _spectrumDetail.Id,
                ScanCheck = _scanCheck.Id,
                Region = _region.Id,
                ShowGuide = _showGuide,
                Found = found,
                Survey = survey,
                UsbFailedToStart = _usbFailedToStart,
                IsFinding = isFinding,
                HasLookedForReceivers = hasLooked,
                Regions = RegionViews,
                IsRecording = _recordingOn,
                CanRecord = _recorder != null,
                RecordingsFolder = _recorder?.Folder ?? string.Empty,
                DataFolder = _options.DataFolder ?? string.Empty,
                LogsFolder = _options.LogsFolder ?? string.Empty,
                LibrariesFolder = _options.LibrariesFolder,
                IsRecordingSetUp = _recordingSetUp,
                IqStoppedFull = _iqStoppedFull,
                IqDurationSeconds = _iqDuration,
                RecordingSettings = _recordingSettings,
                RecordingFull = _recordingFull,
                RecordingFailed = _recordingFailed,
                Report = _report,
                ChannelImport = _channelImport,
                ReceiverSwaps = _receiverSwaps,
                CanReport = _options.Reports != null,
                ErrorsToday = ErrorsToday(),
                Updates = UpdateViewNow(),
                Licence = LicenceViewNow(),
                AudioShare = _shareView,
                RawShare = _rawShareView,
                RawSound = _rawSoundView,
                RawPerReceiver = _rawPerReceiver,
                RawNames = _rawNamesView,
                ReplayingHz = _replay.FrequencyHz,
                Replay = ReplayView(),
                RawReplayPath = _rawReplay.Path,
                CanOpenFolders = _options.OpenFolder != null,
                RecordingDays = _recordingDays,
                RecordingsDay = _recordingsDay,
                Recordings = _recordings,
                IsListingRecordings = _listingRecordings,
                CanReplay = CanReplay,
                Tunable = _tunable,
                ReceiversSharePlan = _pooled,
                PlanTunings = _planTunings,
                Receivers = [.. views.Select((view, i) => new ReceiverView(i, view.ScreenCount,
                    view.ChannelCount, view.IsScanning, view.HasFailed, view.SweepsPerSecond)
                {
                    CanRetune = lanes[i].CanRetune,
                    TuningsNow = view.TuningsNow,
                    TuningsSwept = lanes[i].TuningsSwept,
                    IsEnabled = view.IsEnabled,
                    Kind = view.Kind,
                    Label = lanes[i].Label,
                    Name = view.Name,
                    Address = view.Address,
                    LocalPort = lanes[i].Spec.LocalPort,
                    IsIqRecording = lanes[i].IsIqRecording,
                    IsSimulated = view.IsSimulated,
                    IsDigitalDemo = view.IsDigitalDemo,
                    SampleRateHz = view.SampleRateHz,
                    UsableHz = view.UsableHz,
                    Tunings = view.Tunings,
                    TuningNow = view.TuningNow,
                    IqTuning = view.IqTuning,
                    IqSecondsLeft = view.IqSecondsLeft,
                    IqMegabytes = view.IqMegabytes,
                    SampleRatesHz = view.SampleRatesHz,
                    Settings = view.Settings,
                    Bands = view.Bands,
                    PeakDbfs = view.PeakDbfs,
                    DataRatePercent = view.DataRatePercent,
                    BusyPercent = view.BusyPercent,
                    SamplesLostByDevice = view.SamplesLostByDevice,
                    SamplesLostInBuffer = view.SamplesLostInBuffer,
                    LastSecondLostByDevice = view.LastSecondLostByDevice,
                    LastSecondLostInBuffer = view.LastSecondLostInBuffer,
                    ScanSpeedMhzPerSecond = view.ScanSpeedMhzPerSecond,
                    GainReducedToDb = view.GainReducedToDb,
                    IsOverloaded = view.IsOverloaded,
                    CanFixOverload = view.CanFixOverload,
                    Problem = view.Problem,
                    ProblemSaid = view.ProblemSaid,
                })],
                AudioUnavailable = _audioUnavailable,
                VoiceUnavailable = _voiceUnavailable,
                NeedsVisualCppRuntime = _needsVisualCpp,
                OnWindows = _options.OnWindows ?? OperatingSystem.IsWindows(),
                RtlTcpPath = _rtlTcpPath,
                CanChooseRtlTcp = _options.ChooseProgram != null && _options.Programs != null,
                RtlTcpNotChosen = _rtlTcpNotChosen,
                CanChooseLibrary = _options.ChooseProgram != null,
                LibraryNotChosen = _libraryNotChosen,
                RtlTcpChosenGone = _rtlTcpChosenGone,
                RtlTcpCannotStart = _rtlTcpCannotStart,
                CanDownloadRtlTcp = CanDownloadRtlTcp,
                RtlTcpDownloadBytes = _options.RtlTcpRelease.Bytes,
                RtlTcpDownloading = _rtlTcpDownload != null,
                RtlTcpDownloadProgress = double.Round(_rtlTcpDownloadProgress, 2),
                RtlTcpDownloadProblem = _rtlTcpDownloadProblem,
                CanAddReceiver = views.Length < MaxReceivers,
                StorageUnavailable = StorageUnavailable,
            };

            // Profiles are added only after the snapshot exists because Profiles.For reads that
            // snapshot. The with expression returns a copy that differs only in Profiles, and all
            // of this still runs inside the lock.
            return snapshot with { Profiles = Profiles.For(_profileList, snapshot) };
        }
    }

    /// <summary>
    /// Switch, Steps and Choice map one-to-one. Every other kind, including any added later, is
    /// shown as a range.
    /// </summary>
    private static ReceiverSettingViewKind ViewKind(ReceiverSettingKind kind) => kind switch
    {
        ReceiverSettingKind.Switch => ReceiverSettingViewKind.Switch,
        ReceiverSettingKind.Steps => ReceiverSettingViewKind.Steps,
        ReceiverSettingKind.Choice => ReceiverSettingViewKind.Choice,
        _ => ReceiverSettingViewKind.Range,
    };

    /// <summary>
    /// The six listed modes get their short upper-case labels. Any other value falls back to the
    /// enum's own ToString, which gives the member name, or the number for a value that has no
    /// defined member.
    /// </summary>
    private static string ModulationName(Modulation modulation) => modulation switch
    {
        Modulation.Nfm => "NFM",
        Modulation.Am => "AM",
        Modulation.Wfm => "WFM",
        Modulation.Usb => "USB",
        Modulation.Lsb => "LSB",
        Modulation.Cw => "CW",
        _ => modulation.ToString(),
    };

    /// <summary>
    /// Each partial method here is filled in by the logging source generator from its attribute. An
    /// Exception parameter is attached to the entry as its exception, and the other parameters fill
    /// the braced placeholders with matching names.
    /// </summary>
    [Microsoft.Extensions.Logging.LoggerMessageAttribute(Level = Microsoft.Extensions.Logging.LogLevel.Error, Message = "Something the user interface asked for could not be done.")]
    private partial void LogRequestFailed(System.Exception error);

    /// <summary>
    /// The elapsed time passed in is in milliseconds, measured from when the app began stopping,
    /// not from when the scanner's own stop began.
    /// </summary>
    [Microsoft.Extensions.Logging.LoggerMessageAttribute(Level = Microsoft.Extensions.Logging.LogLevel.Information, Message = "Stopping the scanner, {Ms} ms after the app began stopping.")]
    private partial void LogStopBegins(long ms);

    /// <summary>
    /// The receiver number goes into the message next to the attached exception, so a failure can
    /// be traced to a single receiver.
    /// </summary>
    [Microsoft.Extensions.Logging.LoggerMessageAttribute(Level = Microsoft.Extensions.Logging.LogLevel.Error, Message = "Receiver {Receiver} stopped because of an error.")]
    private partial void LogReceiverFailed(System.Exception error, int receiver);

    /// <summary>
    /// The folder path is logged with the exception, so the message shows which path could not be
    /// created.
    /// </summary>
    [Microsoft.Extensions.Logging.LoggerMessageAttribute(Level = Microsoft.Extensions.Logging.LogLevel.Warning, Message = "The library folder {Folder} could not be made.")]
    private partial void LogLibraryFolderNotMade(System.Exception error, string folder);

    [Microsoft.Extensions.Logging.LoggerMessageAttribute(Level = Microsoft.Extensions.Logging.LogLevel.Warning, Message = "A problem report could not be written or put away.")]
    private partial void LogReportsUnavailable(System.Exception error);

    [Microsoft.Extensions.Logging.LoggerMessageAttribute(Level = Microsoft.Extensions.Logging.LogLevel.Warning, Message = "A problem report could not be sent.")]
    private partial void LogReportFailed(System.Exception error);

    [Microsoft.Extensions.Logging.LoggerMessageAttribute(Level = Microsoft.Extensions.Logging.LogLevel.Warning, Message = "The recordings could not be listed.")]
    private partial void LogRecordingsNotListed(System.Exception error);

    [Microsoft.Extensions.Logging.LoggerMessageAttribute(Level = Microsoft.Extensions.Logging.LogLevel.Warning, Message = "A recording could not be written; recording has stopped.")]
    private partial void LogRecordingFailed(System.Exception error);

    [Microsoft.Extensions.Logging.LoggerMessageAttribute(Level = Microsoft.Extensions.Logging.LogLevel.Warning, Message = "A recording could not be deleted.")]
    private partial void LogRecordingNotDeleted(System.Exception error);

    [Microsoft.Extensions.Logging.LoggerMessageAttribute(Level = Microsoft.Extensions.Logging.LogLevel.Warning, Message = "Stopping receiver {Receiver} failed.")]
    private partial void LogStopFailed(System.Exception error, int receiver);

    /// <summary>
    /// Seconds is a double, so fractional waits are logged as they are; Request is whatever text
    /// the caller passes to describe the running work.
    /// </summary>
    [Microsoft.Extensions.Logging.LoggerMessageAttribute(Level = Microsoft.Extensions.Logging.LogLevel.Warning, Message = "The conductor has not stopped after {Seconds} s; it is running {Request}.")]
    private partial void LogConductorStillRunning(double seconds, string request);

    /// <summary>
    /// Logged at Warning with the same millisecond measure as the normal start message, for the
    /// case the message text describes, where the stop began after the host had stopped waiting.
    /// </summary>
    [Microsoft.Extensions.Logging.LoggerMessageAttribute(Level = Microsoft.Extensions.Logging.LogLevel.Warning, Message = "The scanner's stop began {Ms} ms after the app began stopping, when the host had already given up waiting: the server and its pages took the whole limit.")]
    private partial void LogStopBeganTooLate(long ms);

    /// <summary>
    /// Receives no exception; it reports a receiver loop that is still running, with its number,
    /// elapsed seconds, what it is doing and whether it is scanning.
    /// </summary>
    [Microsoft.Extensions.Logging.LoggerMessageAttribute(Level = Microsoft.Extensions.Logging.LogLevel.Warning, Message = "Receiver {Receiver}'s loop has not stopped after {Seconds} s; it is {Doing}, scanning: {Scanning}.")]
    private partial void LogReceiverLoopStillRunning(int receiver, double seconds, string doing, bool scanning);

    /// <summary>
    /// The total comes first, followed by four separate stage timings in milliseconds: conductor,
    /// receivers, sound and settings.
    /// </summary>
    [Microsoft.Extensions.Logging.LoggerMessageAttribute(Level = Microsoft.Extensions.Logging.LogLevel.Information, Message = "Stopped in {Total} ms: the conductor {Conductor} ms, the receivers {Receivers} ms, the sound {Sound} ms, the settings {Settings} ms.")]
    private partial void LogStopped(long total, long conductor, long receivers, long sound, long settings);

    /// <summary>
    /// The message places the script's log after a line break, so a multi-line log starts on its
    /// own line in the output.
    /// </summary>
    [Microsoft.Extensions.Logging.LoggerMessageAttribute(Level = Microsoft.Extensions.Logging.LogLevel.Information, Message = "SDRplay's service restart {Outcome}; the script's log:\n{Log}")]
    private partial void LogSdrplayServiceRestart(string outcome, string log);

    /// <summary>
    /// These device-search failures are logged as warnings, not errors, each with the exception
    /// attached.
    /// </summary>
    [Microsoft.Extensions.Logging.LoggerMessageAttribute(Level = Microsoft.Extensions.Logging.LogLevel.Warning, Message = "Looking for Airspys failed.")]
    private partial void LogAirspyListFailed(System.Exception error);

    [Microsoft.Extensions.Logging.LoggerMessageAttribute(Level = Microsoft.Extensions.Logging.LogLevel.Warning, Message = "Looking for HackRFs failed.")]
    private partial void LogHackRfListFailed(System.Exception error);

    [Microsoft.Extensions.Logging.LoggerMessageAttribute(Level = Microsoft.Extensions.Logging.LogLevel.Warning, Message = "Asking this computer what is plugged into its USB failed.")]
    private partial void LogUsbListFailed(System.Exception error);

    /// <summary>
    /// This search goes through rtl_tcp rather than the USB query logged just above, so the two
    /// failures are reported separately.
    /// </summary>
    [Microsoft.Extensions.Logging.LoggerMessageAttribute(Level = Microsoft.Extensions.Logging.LogLevel.Warning, Message = "Asking rtl_tcp for the RTL-SDR dongles plugged in failed.")]
    private partial void LogRtlTcpListFailed(System.Exception error);

    [Microsoft.Extensions.Logging.LoggerMessageAttribute(Level = Microsoft.Extensions.Logging.LogLevel.Warning, Message = "The dialog to choose rtl_tcp in could not be shown.")]
    private partial void LogChooseFailed(System.Exception error);

    /// <summary>
    /// Logged at Information after a successful copy. Files, From and Into are passed as strings,
    /// so the caller chooses how the file list is written.
    /// </summary>
    [Microsoft.Extensions.Logging.LoggerMessageAttribute(Level = Microsoft.Extensions.Logging.LogLevel.Information, Message = "The library files {Files} were copied from {From} into {Into}.")]
    private partial void LogLibrariesCopied(string files, string from, string into);

    /// <summary>
    /// Kind is the string that identifies which set of library files failed to copy.
    /// </summary>
    [Microsoft.Extensions.Logging.LoggerMessageAttribute(Level = Microsoft.Extensions.Logging.LogLevel.Warning, Message = "The library files for {Kind} could not be copied.")]
    private partial void LogLibraryCopyFailed(System.Exception error, string kind);

    /// <summary>
    /// Logged at Warning with the exception attached.
    /// </summary>
    [Microsoft.Extensions.Logging.LoggerMessageAttribute(Level = Microsoft.Extensions.Logging.LogLevel.Warning, Message = "Looking for bladeRFs failed.")]
    private partial void LogBladeRfListFailed(System.Exception error);
}
