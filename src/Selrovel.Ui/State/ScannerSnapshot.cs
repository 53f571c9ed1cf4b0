using Selrovel.Licensing;

namespace Selrovel.Ui.State;

/// <summary>
/// An immutable picture of what the scanner is doing, sent from the engine to the screen.
/// Immutability is the point: the screen renders whatever snapshot it holds, which is always
/// complete and consistent — no half-updated state, no locking against a live object.
/// </summary>
/// <remarks>
/// Carries only what the screen needs to draw: counts, frequencies, states. Never raw IQ —
/// that stays with the engine, off the UI thread.
/// </remarks>
public sealed record ScannerSnapshot
{
    /// <summary>Whether the engine is sweeping at all.</summary>
    public bool IsScanning { get; init; }

    /// <summary>Whether there is nothing to scan — no bands chosen, and nothing saved either.</summary>
    public bool HasNothingToScan => Metrics.ChannelCount == 0 && Metrics.NotScannedCount == 0;

    /// <summary>How strong a signal must be to count as activity. Higher ignores more; <c>0</c> sets manually.</summary>
    public double SquelchDb { get; init; } = 10;

    /// <summary>How long a signal is ignored after it fades, so one transmission is one activation.</summary>
    public double SquelchHoldSeconds { get; init; } = 0.5;

    /// <summary>
    /// When speech in a language we don't speak has sounded not worth trusting — unintelligible
    /// rather than plainly noise — and this many steps below the manual threshold's own
    /// <see cref="SquelchDb"/>, it rings as context instead, together with its transcription.
    /// When plainly noise, it's dropped whatever its threshold says. <c>0</c> off.
    /// </summary>
    public double SquelchCloseBelowDb { get; init; } = 3;

    /// <summary>Loudness of the playback, <c>0</c> to <c>1</c>.</summary>
    public double Volume { get; init; } = 0.5;

    /// <summary>Kick out impulsive noise — ignition, lightning hiss — before the squelch sees it.</summary>
    public bool NoiseBlanker { get; init; }

    /// <summary>Speaker settings — which device, and how much gain / noise suppression it gets.</summary>
    public AudioSettingsView AudioSettings { get; init; } = AudioSettingsView.Default;

    /// <summary>The digital channels being decoded right now, one per parallel decode — up to two.</summary>
    public IReadOnlyList<VfoView> Vfos { get; init; } = [];

    /// <summary>Frequencies locked on — still receiving while the scanner moves on.</summary>
    public IReadOnlyList<long> LockedFrequencies { get; init; } = [];

    /// <summary>
    /// What heard the same voice — one entry per turn, oldest first, at most a few turns of radio.
    /// Built by the engine from what it decodes, so what the page shows and what it can translate are
    /// the same words. Empty when nothing's decoding speech.
    /// </summary>
    public IReadOnlyList<ConversationView> Conversation { get; init; } = [];

    /// <summary>
    /// Whether speech a foreign language has stopped earlier words. A page reloaded mid-sentence
    /// needs this: without it the start of the conversation looks the whole story rather than where
    /// it was cut off — we don't know how old the kept turns are.
    /// </summary>
    public bool HasOlderConversation { get; init; }

    /// <summary>
    /// The days that have a recording — all of them, so a day with none still has a trail back to a day
    /// that does, and one whose clips were cleaned away can be greyed rather than dropped, which would
    /// look as if it never happened.
    /// </summary>
    public IReadOnlyList<RecordingDayView> RecordingDays { get; init; } = [];

    /// <summary>Which day of recordings the trail is looking at — a date, or <c>today</c>.</summary>
    public string RecordingsDay { get; init; }

    /// <summary>
    /// Every recording of that day that is still here — clips count only while condition recording has
    /// <see cref="RecordingView.CanReplay"/> them, since there is nothing to play otherwise.
    /// </summary>
    public IReadOnlyList<RecordingView> Recordings { get; init; } = [];

    /// <summary>Reading the trail for a day — pick up the label before there's a click.</summary>
    public bool IsListingRecordings { get; init; }

    /// <summary>Frequencies silenced by hand, which nothing else unmutes.</summary>
    public IReadOnlyList<long> MutedFrequencies { get; init; } = [];

    /// <summary>
    /// What each blocked transmitter was identified as, keyed by receive frequency. A transmitter can be
    /// blocked under its frequency or under its name, and which one blocked it is not recorded — so the
    /// name is looked up on both axes and returned if either blocked it. Empty until a decoder has named
    /// one; an American legacy signal has no ident and stays absent, and is still listed, by frequency.
    /// </summary>
    public IReadOnlyDictionary<long, string> BlockedNames { get; init; } = new Dictionary<long, string>();

    /// <summary>VFOs allowed back for a little while, regardless of the block list.</summary>
    public IReadOnlyList<long> TemporaryLocks { get; init; } = [];

    /// <summary>What is locked out for now, and how far off the wait is until each comes up again.</summary>
    public IReadOnlyList<SetAsideView> SetAside { get; init; } = [];

    /// <summary>Squelch openings where nothing was decoded on a digital channel — noise being filtered out.</summary>
    public int NoiseOpenings { get; init; }

    /// <summary>The most recently found active channels — capped so memory stays flat over hours.</summary>
    public IReadOnlyList<RecentView> Recent { get; init; } = [];

    /// <summary>
    /// The most recently found digital channels, shown on their own so neither kind can push the other
    /// off. Nothing of the channel is kept but its frequency and decoder — enough to lock or name it
    /// again, which is all the list is there for.
    /// </summary>
    public IReadOnlyList<RecentView> Digital { get; init; } = [];

    /// <summary>
    /// The moment a Fresh scan cleared what was found and locked, or <c>null</c> when there is
    /// nothing to undercut. Lets "what it found" be remembered and told apart from discoveries made
    /// since.
    /// </summary>
    public DateTimeOffset? FreshStartAt { get; init; }

    /// <summary>Counts, for the "what it has sung and told" section.</summary>
    public ScannerMetrics Metrics { get; init; } = new(0, 0);

    /// <summary>The receivers this scanner is using, one per radio, with what each is how it listens.</summary>
    public IReadOnlyList<ReceiverView> Receivers { get; init; } = [];

    /// <summary>
    /// Whether every listening receiver is tuned to the same plan, because the radios can see one
    /// stretch from systems looking down over different stretches. False while they disagree.
    /// </summary>
    public bool ReceiversSharePlan { get; init; }

    /// <summary>
    /// What to buy next for each radio to give this scan — in radio order. Present when the radios don't
    /// agree on the plan and they can take one; empty for one radio, and for radios that can't be
    /// retuned, for which there is nothing to set and so nothing to recommend. Each line reads as a
    /// sentence on its own — which plan, what it costs, which radio.
    /// </summary>
    public IReadOnlyList<ReceiverTuningView> PlanTunings { get; init; } = [];

    /// <summary>
    /// What a radio costs to move between this band's edges. Several for a band that crosses one —
    /// each side a whole plan on its own.
    /// </summary>
    public IReadOnlyList<BandView> Bands { get; init; } = [];

    /// <summary>The curated starting points for step, hang and lockout, in the order to show them.</summary>
    public IReadOnlyList<PresetView> Presets { get; init; } = [];

    /// <summary>
    /// Saved scan configurations — one per scanning goal — with which one is running and whether leaving
    /// the watch matters. Empty before anything has been saved, and the whole configuration stays the way
    /// it was when scanning starts.
    /// </summary>
    public IReadOnlyList<ProfileView> Profiles { get; init; } = [];

    /// <summary>
    /// Every channel that's been heard, named or not — children first. This is what becomes the scanner's
    /// own library when <see cref="ChannelImport.IsImported"/> is false, so a signal stops being
    /// "newly found" the moment it has been seen even if nothing has been written to RadioReference.
    /// </summary>
    public IReadOnlyList<SavedChannelView> SavedChannels { get; init; } = [];

    /// <summary>The site's tags, by number — what a tagged channel gets its dialog meaning from.</summary>
    public IReadOnlyList<TagView> Tags { get; init; } = [];

    /// <summary>
    /// How many heard channels carry no tag. Shown on the completeness note, next to the tags that were
    /// found, so the two questions — what's here, is that all of it — have their answers side by side.
    /// </summary>
    public int UntaggedCount { get; init; }

    /// <summary>
    /// Whether scanning the untagged channels is set to also watch what the trunking system isn't saying.
    /// False, they don't dial-scan: the control channel carries every tuning decision, so sweeping it as
    /// well would keep it from the one thing that is going to have the channel to turn to. True, they
    /// also run as an ordinary scan looking in between — which is how a system that doesn't hand out
    /// tuning always worked. A system with no control channel runs that way either way.
    /// </summary>
    public bool IsUntaggedScanned { get; init; } = true;

    /// <summary>
    /// Which radio the untagged channels run on — the index into <see cref="Receivers"/> — or
    /// <c>null</c> when they may use any of them. A choice made apply to whichever radio has it,
    /// and when there's one choice per radio each carries its own, because a second receiver
    /// added makes "any" a thing someone can tell apart from the other.
    /// </summary>
    public int? UntaggedReceiver { get; init; }

    /// <summary>What is off, and which dialogs it's off on.</summary>
    public IReadOnlyList<ExclusionView> Exclusions { get; init; } = [];

    /// <summary>The frequency span the radio can be tuned across, if it reported one.</summary>
    public TunableSpan? Tunable { get; init; }

    /// <summary>Id of the region being scanned, so the screen can show its band name.</summary>
    public string Region { get; init; } = "";

    /// <summary>Receivers the last search found.</summary>
    public IReadOnlyList<FoundReceiver> Found { get; init; } = [];

    /// <summary>What was listened to in a search — both receivers, including one that found nothing.</summary>
    public IReadOnlyList<ReceiverSurvey> Survey { get; init; } = [];

    /// <summary>Radios plugged in but not used, because their USB access failed.</summary>
    public int UsbFailedToStart { get; init; }

    /// <summary>A network search is running — under way.</summary>
    public bool IsFinding { get; init; }

    /// <summary>A search has run — so the result can be "found none", not just nothing yet.</summary>
    public bool HasLookedForReceivers { get; init; }

    /// <summary>Whether the first-run guide is showing.</summary>
    public bool ShowGuide { get; init; }

    /// <summary>The regions, chronologically, for the page to choose from and recognise selections by.</summary>
    public IReadOnlyList<RegionView> Regions { get; init; } = [];

    /// <summary>Whether the waterfall is shown alongside the signal line.</summary>
    public bool ShowWaterfall { get; init; }

    /// <summary>Which section of the Receiver screen is open — taken, as everything else here is, from the page.</summary>
    public string SettingsPage { get; init; } = "scan";

    /// <summary>Whether condition recording is being saved right now.</summary>
    public bool IsRecording { get; init; }

    /// <summary>Off, the recording keeps computing the level and doing nothing about it — what every released build has done.</summary>
    public bool IsSpeechOnly { get; init; }

    /// <summary>On, only one kept recording is written at a time — a transmission wider than the radio's session is also several, which no signal level can tell from one. Off is what every released build has done.</summary>
    public bool IsOneAtATime { get; init; }

    /// <summary>Off going to Digital stops the radio here — what it was doing behind the screen, where no other control can reach it.</summary>
    public bool IsDigital { get; init; } = true;

    /// <summary>On, a burst of digital signal that finds no callsign in it is cut off just after it ends — what transmitting the speech as speech was for. Off, what it has always done.</summary>
    public bool IsOneChannelPerTransmission { get; init; } = true;

    /// <summary>On, switching off — what scanning does on its own, having long decided never to hold. Off, scanning stays exactly where it was.</summary>
    public bool AllHeldSkipOn { get; init; } = true;

    /// <summary>How long it sits on a held digital signal before switching off. Units — whole seconds, so it is tunable, reachable by lockout, and told apart on the Receiver page when a break was this long.</summary>
    public int AllHeldSkipSeconds { get; init; } = 120;

    /// <summary>Whether a run of key-down/key-up in the spectrum's own sweep is counted as a Morse transmission.</summary>
    public bool DecodeMorse { get; init; } = true;

    /// <summary>How often the spectrum's chart pops into view — tied to the display's own refresh, so no more often than a monitor shows.</summary>
    public int ChartFramesPerSecond { get; init; } = 30;

    /// <summary>How coarsely the spectrum's sweep is counted while digital decodes — "off", "low", "normal" or "high".</summary>
    public string SpectrumDetail { get; init; } = "normal";

    /// <summary>How many peaks are tried per pass far enough off the decode to give it its own after a miss — "off", "careful" or "thorough".</summary>
    public string ScanCheck { get; init; } = "careful";

    /// <summary>How tall the waterfall is — the same history either way, drawn smaller or larger.</summary>
    public int WaterfallHeight { get; init; } = 160;

    /// <summary>Whether a recording can be made.</summary>
    public bool CanRecord { get; init; }

    /// <summary>Whether recordings can be played back.</summary>
    public bool CanReplay { get; init; }

    /// <summary>The frequency being played back, or <c>null</c> when nothing is.</summary>
    public long? ReplayingHz { get; init; }

    /// <summary>The playback under way.</summary>
    public ReplayView Replay { get; init; }

    /// <summary>The raw radio data file being played back.</summary>
    public string RawReplayPath { get; init; }

    /// <summary>Whether the folders can be opened from the page.</summary>
    public bool CanOpenFolders { get; init; }

    /// <summary>What transcription is doing.</summary>
    public TranscriptionView Transcription { get; init; }

    /// <summary>
    /// The recording settings were set up, whether by the guide or by choices here. Recording may begin
    /// only once they have been.
    /// </summary>
    public bool IsRecordingSetUp { get; init; }

    /// <summary>How a voice transmission is turned from sample levels into bits — bits, voice dropped</summary>
    public RecordingSettingsView RecordingSettings { get; init; }

    /// <summary>The clips folder has reached <see cref="RecordingSettingsView.HoursToKeep"/>.</summary>
    public bool RecordingFull { get; init; }

    /// <summary>A recording to set up has been stopped because its clips folder reached its size before it could be.</summary>
    public bool IqStoppedFull { get; init; }

    /// <summary>The radio data recording length — the one setting counted in seconds.</summary>
    public int IqDurationSeconds { get; init; } = 300;

    /// <summary>What leaves the computer about the errors seen during use — both at once, or neither.</summary>
    public ReportView Report { get; init; }

    /// <summary>
    /// How a CSV turns into channels — what was decided the last time one was imported, so the
    /// import itself needn't be asked again every time, and whether the scanner is running on what
    /// was imported or what it has locked onto for itself while it did.
    /// </summary>
    public ChannelImportView ChannelImport { get; init; }

    /// <summary>
    /// Where each of the scan's receivers is tuned, by index, when the scanner is running a timed swap.
    /// Empty when none of them is due to move — so this one list carries both the common case (the scan
    /// everyone is on, however many there are) and the rare one (RadioReference on at least one of
    /// them, both on their own at once).
    /// </summary>
    public IReadOnlyList<ReceiverSwapView> ReceiverSwaps { get; init; } = [];

    /// <summary>
    /// Compared in Equals, so any change in the count makes a rebuilt snapshot differ from the one
    /// before and the screen redraws. No initialiser, so it starts at 0.
    /// </summary>
    public int ErrorsToday { get; init; }
    /// <summary>
    /// Compared in Equals alongside ErrorsToday, so flipping it alone is enough to redraw the
    /// screen. Defaults to false.
    /// </summary>
    public bool CanReport { get; init; }

    /// <summary>Whether a newer Selrovel than this one, and how such checks are being done.</summary>
    public UpdateView Updates { get; init; }

    /// <summary>The licence this computer holds, and the offers to ask for another without leaving the page.</summary>
    public LicenceView Licence { get; init; } = LicenceView.Lite;

    /// <summary>Whether the audio the scanner plays may be heard by other software.</summary>
    public AudioShareView AudioShare { get; init; } = new(false, AudioShareView.DefaultPort, null);

    /// <summary>Whether RxSDR, at the distance across the network it was shown at, would have the stretch of spectrum being scanned in view.</summary>
    public AudioShareView RawShare { get; init; } = new(false, AudioShareView.DefaultRawPort, null);

    /// <summary>The recording quality tiers as stereo 32-bit float at <see cref="RawSoundView.RateHz"/> — wider and faster, at four times the storage.</summary>
    public RawSoundView RawSound { get; init; } = RawSoundView.Default;

    /// <summary>On, the radio in front of you opens its own connection to RxSDR instead of the one front end being relayed.</summary>
    public bool RawPerReceiver { get; init; }

    /// <summary>Whether a lockout, hold, or allowance changes a channel's name in RxSDR's window title bar.</summary>
    public AudioShareView RawNames { get; init; } = new(false, AudioShareView.DefaultNamesPort, null);

    /// <summary>Whether the recording setup couldn't be read and is back on screen.</summary>
    public bool RecordingFailed { get; init; }

    /// <summary>The folder recordings are taken from — read-only, since it's set where the key is.</summary>
    public string RecordingsFolder { get; init; } = "";

    /// <summary>Where the scanner keeps what it's saved — outside the folder it ships in.</summary>
    public string DataFolder { get; init; } = "";

    /// <summary>Where the scanner's log files are kept.</summary>
    public string LogsFolder { get; init; } = "";

    /// <summary>Whether another radio can be plugged in for input — one the scanner isn't using.</summary>
    public bool CanAddReceiver { get; init; } = true;

    /// <summary>The radio found isn't one the scanner can use — installed, plugged in, but every way to start the driver has failed.</summary>
    public bool AudioUnavailable { get; init; }

    /// <summary>The speaking system isn't installed — digital voice is paused, not lost — so a voice wanted at several speeds can be offered once.</summary>
    public bool VoiceUnavailable { get; init; }

    /// <summary>No Visual C++ runtime is installed, so the SDRplay driver has nothing to load — the one thing its installer doesn't provide.</summary>
    public bool NeedsVisualCppRuntime { get; init; }

    /// <summary>Running under Windows, where a radio is fetched and run by hand — so a message can say there is something to do about it.</summary>
    public bool OnWindows { get; init; }

    /// <summary>
    /// Where the extra rtl-tcp server program is, when one has been fetched or chosen — for linking to
    /// and for naming in the page, so the user knows what was downloaded and where it is. Empty when
    /// there is none, which is the normal state: 2.0 reaches the driver inside its own library.
    /// </summary>
    public string RtlTcpPath { get; init; }

    /// <summary>Where downloaded libraries are kept — which always works, so it's the desktop's one way onward.</summary>
    public string LibrariesFolder { get; init; }

    /// <summary>A driver library may be looked for somewhere else — the folder Docker maps in, where the choice survives a container rebuild.</summary>
    public bool CanChooseRtlTcp { get; init; }

    /// <summary>Which folder the driver library may be picked from — what the folder picker has to say, where one is asked for in the browser, and naming where it is, where the operator puts it there; empty where it isn't asked for there at all.</summary>
    public string RtlTcpNotChosen { get; init; }

    /// <summary>
    /// Naming the folder the device library may be picked from is all there is to do about it — what the
    /// address field says where there is no file to check against (it is a server's view, and what the
    /// browser has is a file name rather than an address), and with what reading a check would deny an
    /// address being used has found otherwise.
    /// </summary>
    public bool CanChooseLibrary { get; init; }

    /// <summary>
    /// Compared with == in Equals, so whatever equality this type gives == decides whether a change
    /// here makes a new snapshot count as different. It has no initialiser, so it starts at its
    /// type's default unless the engine sets it.
    /// </summary>
    public LibraryNotChosen LibraryNotChosen { get; init; }

    /// <summary>
    /// What the desktop did with the program as she chose it — empty while it is as she chose it, and
    /// saying it replaced the old one when the bundle had a newer program than she keeps.
    /// </summary>
    public string RtlTcpChosenGone { get; init; }

    /// <summary>
    /// The chosen program's problem, when it is chosen and nothing is listening for it — the one named
    /// entry. A guess and no checking would say only "could not start receiving", and that is what she sees.
    /// </summary>
    public bool RtlTcpCannotStart { get; init; }

    /// <summary>Whether the rtl-tcp program can be downloaded from its release page — Windows, with nothing there yet.</summary>
    public bool CanDownloadRtlTcp { get; init; }

    /// <summary>How far along a download is, in bytes — shown alongside its own progress so there is something moving to watch.</summary>
    public long RtlTcpDownloadBytes { get; init; }

    /// <summary>A driver library is being fetched — asked for, not over yet.</summary>
    public bool RtlTcpDownloading { get; init; }

    /// <summary>How far along that download is, 0 to 1 — its own reading, since the whole attempt is only known when it ends.</summary>
    public double RtlTcpDownloadProgress { get; init; }

    /// <summary>What stopped the last download from getting the device library — one message, named entry by entry.</summary>
    public string RtlTcpDownloadProblem { get; init; }

    /// <summary>A download has stopped — set when one's written nothing, and offered again rather than counted as a problem in nothing.</summary>
    public bool StorageUnavailable { get; init; }

    /// <summary>One of the scan's receivers has stopped working, so the snapshot carries its message too.</summary>
    public bool EngineFailed => Receivers.Any(receiver => receiver.HasFailed);

    /// <summary>
    /// Compares lists and the blocked names by content, so a snapshot rebuilt with the same values
    /// counts as unchanged.
    /// </summary>
    public bool Equals(ScannerSnapshot? other) =>
        other is not null
        && IsScanning == other.IsScanning
        && SquelchDb.Equals(other.SquelchDb)
        && SquelchHoldSeconds.Equals(other.SquelchHoldSeconds)
        && SquelchCloseBelowDb.Equals(other.SquelchCloseBelowDb)
        && Volume.Equals(other.Volume)
        && Metrics == other.Metrics
        && AudioUnavailable == other.AudioUnavailable
        && VoiceUnavailable == other.VoiceUnavailable
        && NeedsVisualCppRuntime == other.NeedsVisualCppRuntime
        && OnWindows == other.OnWindows
        && RtlTcpPath == other.RtlTcpPath
        && LibrariesFolder == other.LibrariesFolder
        && CanChooseRtlTcp == other.CanChooseRtlTcp
        && RtlTcpNotChosen == other.RtlTcpNotChosen
        && RtlTcpChosenGone == other.RtlTcpChosenGone
        && CanChooseLibrary == other.CanChooseLibrary
        && LibraryNotChosen == other.LibraryNotChosen
        && RtlTcpCannotStart == other.RtlTcpCannotStart
        && CanDownloadRtlTcp == other.CanDownloadRtlTcp
        && RtlTcpDownloadBytes == other.RtlTcpDownloadBytes
        && RtlTcpDownloading == other.RtlTcpDownloading
        && RtlTcpDownloadProgress.Equals(other.RtlTcpDownloadProgress)
        && RtlTcpDownloadProblem == other.RtlTcpDownloadProblem
        && CanAddReceiver == other.CanAddReceiver
        && ShowWaterfall == other.ShowWaterfall
        && SettingsPage == other.SettingsPage
        && Region == other.Region
        && ShowGuide == other.ShowGuide
        && Found.SequenceEqual(other.Found)
        && Survey.SequenceEqual(other.Survey)
        && IsFinding == other.IsFinding
        && UsbFailedToStart == other.UsbFailedToStart
        && HasLookedForReceivers == other.HasLookedForReceivers
        && Regions.SequenceEqual(other.Regions)
        && IsRecording == other.IsRecording
        && IsSpeechOnly == other.IsSpeechOnly
        && IsOneAtATime == other.IsOneAtATime
        && IsDigital == other.IsDigital
        && IsOneChannelPerTransmission == other.IsOneChannelPerTransmission
        && DecodeMorse == other.DecodeMorse
        && AllHeldSkipOn == other.AllHeldSkipOn
        && AllHeldSkipSeconds == other.AllHeldSkipSeconds
        && ChartFramesPerSecond == other.ChartFramesPerSecond
        && SpectrumDetail == other.SpectrumDetail
        && ScanCheck == other.ScanCheck
        && WaterfallHeight == other.WaterfallHeight
        && IsRecordingSetUp == other.IsRecordingSetUp
        && RecordingSettings == other.RecordingSettings
        && RecordingFull == other.RecordingFull
        && IqStoppedFull == other.IqStoppedFull
        && IqDurationSeconds == other.IqDurationSeconds
        && RecordingFailed == other.RecordingFailed
        && Report == other.Report
        && ChannelImport == other.ChannelImport
        && ReceiverSwaps.SequenceEqual(other.ReceiverSwaps)
        && AudioSettings == other.AudioSettings
        && NoiseBlanker == other.NoiseBlanker
        && CanReport == other.CanReport
        && ErrorsToday == other.ErrorsToday
        && Updates == other.Updates
        && Licence == other.Licence
        && AudioShare == other.AudioShare
        && RawShare == other.RawShare
        && RawSound == other.RawSound
        && RawPerReceiver == other.RawPerReceiver
        && RawNames == other.RawNames
        && Transcription == other.Transcription
        && CanRecord == other.CanRecord
        && RecordingsFolder == other.RecordingsFolder
        && DataFolder == other.DataFolder
        && LogsFolder == other.LogsFolder
        && ReplayingHz == other.ReplayingHz
        && Replay == other.Replay
        && RawReplayPath == other.RawReplayPath
        && CanOpenFolders == other.CanOpenFolders
        && CanReplay == other.CanReplay
        && Tunable == other.Tunable
        && StorageUnavailable == other.StorageUnavailable
        && Receivers.SequenceEqual(other.Receivers)
        && ReceiversSharePlan == other.ReceiversSharePlan
        && PlanTunings.SequenceEqual(other.PlanTunings)
        && Bands.SequenceEqual(other.Bands)
        && Presets.SequenceEqual(other.Presets)
        && Profiles.SequenceEqual(other.Profiles)
        && SavedChannels.SequenceEqual(other.SavedChannels)
        && Tags.SequenceEqual(other.Tags)
        && UntaggedCount == other.UntaggedCount
        && IsUntaggedScanned == other.IsUntaggedScanned
        && UntaggedReceiver == other.UntaggedReceiver
        && Exclusions.SequenceEqual(other.Exclusions)
        && Vfos.SequenceEqual(other.Vfos)
        && Recent.SequenceEqual(other.Recent)
        && Digital.SequenceEqual(other.Digital)
        && LockedFrequencies.SequenceEqual(other.LockedFrequencies)
        && BlockedNames.Count == other.BlockedNames.Count
        && BlockedNames.All(name => other.BlockedNames.TryGetValue(name.Key, out var otherName) && otherName == name.Value)
        && MutedFrequencies.SequenceEqual(other.MutedFrequencies)
        && Conversation.SequenceEqual(other.Conversation)
        && RecordingDays.SequenceEqual(other.RecordingDays)
        && RecordingsDay == other.RecordingsDay
        && Recordings.SequenceEqual(other.Recordings)
        && IsListingRecordings == other.IsListingRecordings
        && HasOlderConversation == other.HasOlderConversation
        && FreshStartAt == other.FreshStartAt
        && TemporaryLocks.SequenceEqual(other.TemporaryLocks)
        && NoiseOpenings == other.NoiseOpenings
        && SetAside.SequenceEqual(other.SetAside);

    public override int GetHashCode() =>
        HashCode.Combine(IsScanning, SquelchDb, Volume, Metrics, Vfos.Count, LockedFrequencies.Count);
}
