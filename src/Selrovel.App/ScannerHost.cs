/*
 * Holds the scanner's app-wide state as fields, along with the keys under which its settings are
 * stored, and handles sharing audio with other programs and importing channel lists. The public
 * entry points, SetAudioSharing and ImportChannels, do not change state themselves. They pass
 * their work to Conduct as a delegate. Once that work has run, it updates fields such as
 * _shareView or _saved, writes what should persist through _memory, and ends with PublishState so
 * the new state is sent out. Saved channels in _saved are read and changed only while _namesGate
 * is held.
 */
using Selrovel.Audio;
using Selrovel.Data;
using Selrovel.Devices;
using Selrovel.Devices.Airspy;
using Selrovel.Devices.AirspyHf;
using Selrovel.Devices.BladeRf;
using Selrovel.Devices.Fobos;
using Selrovel.Devices.HackRf;
using Selrovel.Devices.RtlSdr;
using Selrovel.App.Diagnostics;
using Selrovel.Devices.Sdrplay;
using Selrovel.Dsp;
using Selrovel.Ui.Frames;
using Selrovel.Engine;
using Selrovel.Simulation;
using Selrovel.Recording;
using Selrovel.Transcription;
using Selrovel.Ui.State;
using System.Collections.Immutable;
using System.Text.Json;

using Selrovel.Licensing;

namespace Selrovel.App;

/// <summary>
/// Runs the scanner for the whole app.
/// One per process, created when the app starts.
/// </summary>
public sealed partial class ScannerHost : IHostedService, IScannerControl, IDisposable
{
    /// <summary>
    /// Memory keys for the audio-share setting: the on/off flag is stored as the number 1 or 0, and
    /// the port as a number.
    /// </summary>
    private const string AudioShareKey = "audioShare";
    private const string AudioSharePortKey = "audioSharePort";
    private Selrovel.Audio.AudioShare _share;
    private ChannelImportView _channelImport;

    public const int ConversationLength = 200;
    private bool _olderInLog;
    private int _conversationVersion;
    /// <summary>
    /// Range for the squelch level in decibels, from 0 to 40 dB.
    /// </summary>
    private const double MinSquelchDb = 0.0;
    private const double MaxSquelchDb = 40.0;

    private readonly ScannerHostOptions _options;
    private readonly ScannerState _state;
    private readonly ScanFrameHub _hub;
    private readonly ILogger<ScannerHost> _logger;
    private bool _pooled;
    private bool _broadcastOn;
    private volatile bool _showGuide;
    private HashSet<string> _legacyTagsScanned;
    private int? _untaggedReceiver;
    private volatile int _untaggedCount;
    private volatile TunableSpan _tunable;
    private readonly Func<IVoiceActivityDetector> _voiceDetector;
    private List<Action> _stopsPutOff;
    private readonly ScannerMemory _memory;
    private readonly TimeProvider _time;

    private volatile bool _showWaterfall;
    private volatile string _recordingsDay;
    private volatile bool _listingRecordings;
    private int _listingGeneration;
    private volatile bool _recordingsAsked;
    private volatile bool _speechOnly;
    private volatile bool _oneAtATime;
    private TransmissionRecorder _recorder;
    private IqRecorder _iqRecorder;
    private bool _recordingSetUp;
    private RecordingSettingsView _recordingSettings;
    private volatile bool _recordingFull;
    private volatile bool _recordingFailed;
    private volatile bool _recordingOn;

    private readonly ReplayPlayer _replay;
    private readonly RawReplayer _rawReplay;

    private IReadOnlyList<ScanChannel> _plannedChannels;
    private int _channelCount;
    private IAudioOutput _output;
    private ITimer _audioRetry;

    // ── Scanning loop ──────────────────────────────────────────────────
    private Task _conductorLoop;
    private bool _running;
    private bool _wantScanning;
    private volatile bool _stopping;
    private volatile bool _audioUnavailable;
    private volatile bool _voiceUnavailable;
    private readonly bool _needsVisualCpp;
    private IReadOnlyList<ReceiverFault> _faultsToGive;
    private int _simulatedMade;

    private double _squelchDb;
    private double _volume;
    private bool _disposed;

    private const int MaxNameLength = 60;
    private const int MaxRecent = 30;
    private const int MaxDigitalHeard = 100;
    /// <summary>
    /// Upper bound on receivers, as a count.
    /// </summary>
    public const int MaxReceivers = 8;
    private const string ReceiversKey = "receivers";
    private const string BandsOffKey = "bands/off";
    private const string TagsScannedKey = "tags/scanned";
    private const string TagsOffKey = "tags/off";
    private const string UntaggedKey = "tags/untagged";
    private const string TagReceiversKey = "tags/receivers";
    private const string UntaggedReceiverKey = "tags/untagged-receiver";
    private const string ExpertViewKey = "ui/expert";
    private const string WaterfallShownKey = "chart/waterfall";
    private const string SettingsPageKey = "ui/settings-page";
    private const string SpeechOnlyKey = "listening/speech-only";
    private const string OneAtATimeKey = "listening/one-at-a-time";
    private const string OneChannelKey = "listening/one-channel";
    private const string AllHeldSkipOnKey = "listening/all-held-skip-on";
    private const string AllHeldSkipSecondsKey = "listening/all-held-skip";
    /// <summary>
    /// Allowed range and default for the all-held skip time in seconds: 1 to 600, defaulting to
    /// 120, which is two minutes.
    /// </summary>
    internal const int AllHeldSkipMinSeconds = 1, AllHeldSkipMaxSeconds = 600;
    internal const int AllHeldSkipDefaultSeconds = 120;
    /// <summary>
    /// Ranges for squelch hold time (0.1 to 5 seconds) and for how far below the squelch level the
    /// signal drops before the squelch closes (0 to 10 dB).
    /// </summary>
    private const double MinSquelchHoldSeconds = 0.1, MaxSquelchHoldSeconds = 5.0;
    private const double MinSquelchCloseBelowDb = 0.0, MaxSquelchCloseBelowDb = 10.0;
    private const string SquelchHoldKey = "listening/squelch-hold";
    private const string NoiseBlankerKey = "listening/noise-blanker";
    private bool _noiseBlanker;
    private const string SquelchCloseBelowKey = "listening/squelch-close-below";
    private double _squelchHoldSeconds;
    private double _squelchCloseBelowDb;
    private const string DecodeMorseKey = "listening/morse";
    private const string DigitalKey = "listening/digital";
    private const string ChartFramesKey = "chart/fps";
    private const string SpectrumDetailKey = "chart/detail";
    private const string ScanCheckKey = "listening/check";
    private const string WaterfallHeightKey = "chart/waterfall-height";
    private const string RegionKey = "region";
    private const string BroadcastKey = "bands/broadcast";
    private const string GuideDoneKey = "guide/done";
    private const string RecordingKey = "recording/on";
    private const string RecordingSetUpKey = "recording/setUp";
    private const string RecordingFolderKey = "recording/folder";
    private const string RtlTcpChoiceKey = "receivers/rtl_tcp";
    private const string SdrplayLibraryChoiceKey = "receivers/sdrplay_api";
    private const string RecordingLimitKey = "recording/limitMb";
    private const string RecordingDeleteOldestKey = "recording/deleteOldest";
    private const string RecordingDigitalWavKey = "recording/digitalWav";
    private const string RecordingDigitalIqKey = "recording/digitalIq";
    private const string BandReceiversKey = "bands/receivers";
    private const string ProfilesKey = "profiles";
    private const string SquelchKey = "squelchDb";
    private const string VolumeKey = "volume";
    private readonly bool pm;
    private RecordingFacts _replaying;
    private const string IqDurationKey = "iq/duration";
    private const int DefaultIqDurationSeconds = 300;
    private bool _iqStoppedFull;
    private int _usbFailedToStart;

    private bool _rtlTcpInstalled;
    private string _rtlTcpPath;
    private string _rtlTcpChosen;
    private string _rtlTcpChosenGone;
    private string _rtlTcpNotChosen;
    private LibraryNotChosen _libraryNotChosen;
    private RtlTcpDownloader _rtlTcpDownloader;
    private CancellationTokenSource _rtlTcpDownload;
    private volatile float _rtlTcpDownloadProgress;
    private volatile string _rtlTcpDownloadProblem;
    private bool _rtlTcpCannotStart;

    private Task _finding;
    private bool _isFinding;
    private bool _hasLooked;
    private long? _appStoppingAt;
    private long _conductorStopMs;
    private volatile string _conducting;

    // ── Receiver management ────────────────────────────────────────────
    private IAirspyNative _airspy;
    private IHackRfNative _hackrf;
    private IBladeRfNative _bladerf;
    private IFobosNative _fobos;
    private ISdrplayNative _sdrplay;
    private IAirspyHfNative _airspyHf;
    private IAirspyNative _hydrasdr;

    public const string FreshStartKey = "freshStartAt";
    private DateTimeOffset? _freshStartAt;
    /// <summary>
    /// 30,000,000 Hz, that is 30 MHz.
    /// </summary>
    private const long HfTopHz = 30_000_000L;
    /// <summary>
    /// 600 seconds, that is ten minutes.
    /// </summary>
    public const int HistorySeconds = 600;
    /// <summary>
    /// 24,000,000 Hz, that is 24 MHz.
    /// </summary>
    private const long ShortwaveReachHz = 24_000_000L;
    private CarrierComb _comb;

    private const string LicenceKey = "licence";
    private volatile string _licenceText;
    private string _licenceEntryProblem;
    private int _receiversLeftOut;


    private const string RawShareKey = "rawShare";
    private const string RawSharePortKey = "rawSharePort";
    private const string RawPerReceiverKey = "rawShare/perReceiver";
    private const string RawNamesKey = "rawNames";
    private const string RawNamesPortKey = "rawNamesPort";
    private bool _rawPerReceiver;
    private volatile ScannerHost.RawStreamChoice _rawStream;
    private LineShare _rawNames;
    private const string RawSoundKey = "rawSound";
    private const string RawSoundDeviceKey = "rawSound/device";
    private volatile RawSoundSource _rawSound;
    private Selrovel.Audio.IAudioOutput _rawSoundOutput;
    private ReportView _report;
    private SavedReport _savedReport;

    // ── Licence register ───────────────────────────────────────────────
    private const string RevokedListKey = "revokedLicences";
    private const string RevokedCheckedKey = "revokedCheckedOn";
    private ITimer _revocationTimer;

    // ── Audio out ──────────────────────────────────────────────────────
    private const string AudioDeviceKey = "audio/device";
    private const string AudioBufferKey = "audio/buffer-ms";
    private const string AudioGainKey = "audio/gain-db";
    private const string HissFilterKey = "audio/hiss-filter";
    /// <summary>
    /// Audio output buffer bounds in milliseconds: 40 to 500, defaulting to 80. The gain ceiling is
    /// 20 dB.
    /// </summary>
    internal const int MinAudioBufferMs = 40;
    internal const int MaxAudioBufferMs = 500;
    internal const int DefaultAudioBufferMs = 80;
    internal const double MaxAudioGainDb = 20;
    private string _audioDevice;
    private double _audioGainDb;
    private bool _hissFilter;

    /// <summary>
    /// At 16,000 samples per second, MaxSpeechSamples below works out to 480,000 samples and
    /// MinSpeechSamples to 8,000 samples, which is half a second.
    /// </summary>
    internal const int SpeechSampleRate = 16000;

    // Half a minute
    internal const int MaxSpeechSamples = SpeechSampleRate * 30;

    // Its floor — anything shorter is nothing to ask it about
    internal const int MinSpeechSamples = SpeechSampleRate / 2;

    private const string TranscriptionOnKey = "transcription/on";
    private const string TranscriptionModelKey = "transcription/model";
    private const string TranscriptionLanguageKey = "transcription/language";
    private ModelStore _models;
    private bool _transcriptionOn;
    private string _downloadingId;
    private volatile float _downloadProgress;
    private CancellationTokenSource _download;
    private volatile string _transcriptionProblem;
    private int _transcriptionLeftOut;
    private volatile TranscriptionWorker _transcription;
    private LoadedWhenFirstUsed _transcriber;
    private long _textKeys;

    // ── Software updates ───────────────────────────────────────────────
    private string _newVersion;
    private double _updateProgress;
    private string _updateProblem;

    private string _beyondLicence;

    /// <summary>
    /// Returns once the work is handed to Conduct. The sharing change, saving it to memory and
    /// publishing all happen later, inside SetAudioSharingNow.
    /// </summary>
    public void SetAudioSharing(bool on, int port)
        => Conduct(() => SetAudioSharingNow(on, port));

    /// <summary>
    /// Sharing is requested only if the AudioForOtherPrograms feature is allowed, so an unlicensed
    /// request ends up off. The values stored come from _shareView after ShareAudio has run, not
    /// from the arguments. If the port is already taken, the flag is saved as 0, while the port
    /// that was asked for is still saved.
    /// </summary>
    private void SetAudioSharingNow(bool on, int port)
    {
        ShareAudio(on && Allows(Feature.AudioForOtherPrograms), port);
        _memory.Remember(AudioShareKey, _shareView.IsOn ? 1 : 0);
        _memory.Remember(AudioSharePortKey, _shareView.Port);
        PublishState();
    }

    /// <summary>
    /// Runs when sharing is restored from memory. If no port is stored, AudioShareView.DefaultPort
    /// is used. Sharing is turned back on only when the stored flag is exactly 1 and the feature is
    /// still allowed. In every other case an off view is built that keeps the port, so the
    /// remembered port can still be shown.
    /// </summary>
    private void RestoreAudioSharing()
    {
        var port = (int)(_memory.GetNumber(AudioSharePortKey) ?? AudioShareView.DefaultPort);
        if (_memory.GetNumber(AudioShareKey) == 1 && Allows(Feature.AudioForOtherPrograms))
        {
            ShareAudio(true, port);
            return;
        }
        _shareView = new AudioShareView(false, port, null);
    }

    /// <summary>
    /// Always tears down any existing share before doing anything else, so calling it again with
    /// the same port rebinds from scratch. The tap is detached from the mixer before the share is
    /// disposed, so the mixer is no longer given the old share once it is closing.
    /// </summary>
    private void ShareAudio(bool on, int port)
    {
        Mixer.Tap = null;
        _share?.Dispose();
        _share = null;
        // Ports outside 1 to 65535, such as 0 or 70000, give an off view with no error key, in the
        // same way as a plain request to turn sharing off.
        if (!on || port is < 1 or > 65535)
        {
            _shareView = new AudioShareView(false, port, null);
            return;
        }
        try
        {
            // If construction throws, the tap and _share have already been cleared above, so
            // nothing is left pointing at a half-built share.
            _share = new AudioShare(port, Mixer.SampleRate, 1.0, 2, 32767f);
            Mixer.Tap = _share;
            _shareView = new AudioShareView(true, port, null);
        }
        catch (System.IO.IOException)
        {
            _shareView = new AudioShareView(false, port, "Share_Error_PortInUse");
        }
    }

    /// <summary>
    /// Tears down the share in the same order as ShareAudio, but leaves _shareView and the stored
    /// settings unchanged.
    /// </summary>
    private void StopSharingAudio()
    {
        Mixer.Tap = null;
        _share?.Dispose();
        _share = null;
    }

    /// <summary>
    /// Builds a new list under _namesGate, sorted by frequency from lowest to highest, and returns
    /// it read-only. The caller gets a snapshot that later changes to _saved do not reach.
    /// </summary>
    internal System.Collections.Generic.IReadOnlyList<StoredChannel> SavedChannelsForFile()
    {
        using (_namesGate.EnterScope())
        {
            var all = new List<StoredChannel>();
            all.AddRange(_saved.Values.OrderBy(channel => channel.FrequencyHz));
            return all.AsReadOnly();
        }
    }

    /// <summary>
    /// Runs inside Conduct. A null argument is treated as empty text, which takes the CSV path and
    /// finds no channels.
    /// </summary>
    public void ImportChannels(string text)
        => Conduct(() =>
        {
            text ??= string.Empty;
            // Text whose first non-whitespace character is '<' is handed to the SDR# importer,
            // which returns early and leaves this method's result view unset.
            if (text.TrimStart().StartsWith('<'))
            {
                ImportSdrSharp(text);
                return;
            }

            var read = ChannelListCsv.Read(new System.IO.StringReader(text));
            // Lines that the CSV reader rejects are kept, with their problem turned into a text
            // key by adding the "Channels_Import_" prefix.
            var skipped = new List<ChannelImportSkip>(read.Skipped.Select(
                line => new ChannelImportSkip(line.Line, line.Text, "Channels_Import_" + line.Problem)));
            var taken = new List<StoredChannel>();
            int added = 0, replaced = 0;
            // read.Lines[i] is the source line of read.Channels[i], so each skip reported by the
            // rules points back to the line in the file.
            for (int i = 0; i < read.Channels.Count; i++)
            {
                var channel = read.Channels[i];
                var view = new SavedChannelView(channel.FrequencyHz, channel.Name, channel.BandwidthHz,
                    ModulationName(channel.Modulation), channel.Tags);
                // Each channel is checked against ChannelRules using the current tunable span,
                // before its frequency is snapped onto the band raster.
                var problem = ChannelRules.Problem(view, _tunable);
                if (problem is not null)
                {
                    skipped.Add(new ChannelImportSkip(read.Lines[i], Describe(channel), problem));
                }
                else
                {
                    // Channels that pass are stored with the frequency moved onto the raster, the
                    // name trimmed and the tags tidied.
                    taken.Add(channel with
                    {
                        FrequencyHz = OnTheBandsRaster(channel.FrequencyHz),
                        Name = channel.Name.Trim(),
                        Tags = ChannelRules.TidyTags(channel.Tags),
                    });
                }
            }

            // When no channel passes, the saved list, memory and lanes are left alone, but the
            // result view is still published below.
            if (taken.Count > 0)
            {
                using (_namesGate.EnterScope())
                {
                    foreach (var channel in taken)
                    {
                        // _saved is keyed by frequency, so a channel at a frequency that is
                        // already saved replaces the old one. This also holds within one import:
                        // two rows at the same frequency on an empty list count as one added and
                        // one replaced, and the later row wins.
                        if (_saved.ContainsKey(channel.FrequencyHz))
                            replaced++;
                        else
                            added++;
                        _saved[channel.FrequencyHz] = channel;
                    }
                    // Runs while _namesGate is still held, so it sees the updated _saved.
                    RenewNames();
                }
                // The channels are written to memory and flushed straight away, so the import is
                // persisted before the lanes are touched.
                KeepSaved();
                _memory.Do(store => store.SaveAll(taken));
                _memory.Flush();
                // The action passed is empty, so this call is made only for what
                // WithEveryLaneStopped does around its action.
                WithEveryLaneStopped(() => { });
            }

            // Skips are sorted by line number, so the reader's rejections and the rules'
            // rejections appear together in file order.
            _channelImport = new ChannelImportView(added, replaced, [.. skipped.OrderBy(skip => skip.Line)]);
            PublishState();
        });
}
