using System.Buffers;
using System.Collections.Concurrent;
using Selrovel.Audio;
using Selrovel.Data;
using Selrovel.Devices;
using Selrovel.Dsp;
using Selrovel.Engine;
using Selrovel.Recording;
using Selrovel.Ui;
using Selrovel.Ui.Frames;
using Selrovel.Ui.State;
using Selrovel.Voice;
using Microsoft.Extensions.Hosting;

namespace Selrovel.App;

/// <summary>
/// The radio desk put in the hands of the page. The desk owns its receivers, its mixer and its audio
/// output; the page reads it through a published view and acts on it through the commands it sends.
/// </summary>
public sealed partial class ScannerHost : IScannerControl, IHostedService, IDisposable
{
    // The whole read state in one immutable value, so a reader on another thread takes either the old one or the
    // new one, never one torn between them: one assignment replaces all of it. `ProblemSaid` is the problem already
    // put in words, so reading the desk never builds a message.
    private sealed partial record LaneView
    {
        public string? Problem { get; init; }
        public string? Name { get; init; }
        public string? Address { get; init; }
        public bool IsSimulated { get; init; }
        public bool IsDigitalDemo { get; init; }
        public int SampleRateHz { get; init; }
        public int UsableHz { get; init; }
        public IReadOnlyList<ReceiverTuningView>? Tunings { get; init; }
        public int TuningNow { get; init; }
        public int IqTuning { get; init; }
        public int? IqSecondsLeft { get; init; }
        public double IqMegabytes { get; init; }
        public IReadOnlyList<int>? SampleRatesHz { get; init; }
        public IReadOnlyList<ReceiverSettingView>? Settings { get; init; }
        public IReadOnlyList<ReceiverBandView>? Bands { get; init; }
        public double? PeakDbfs { get; init; }
        public int? DataRatePercent { get; init; }
        public int? BusyPercent { get; init; }
        public long SamplesLostByDevice { get; init; }
        public long SamplesLostInBuffer { get; init; }
        public long LastSecondLostByDevice { get; init; }
        public long LastSecondLostInBuffer { get; init; }
        public double ScanSpeedMhzPerSecond { get; init; }
        public double? GainReducedToDb { get; init; }
        public bool IsOverloaded { get; init; }
        public bool CanFixOverload { get; init; }

        public static LaneView Idle { get; } = new(false, false, 0, Array.Empty<VfoView>());
    }

    // One receiver of the desk: the receiver, its screens, and the scanner sweeping them. A receiver that would
    // not open is held as a stand-in, and `HoldsAStandIn` names it to the page.
    private sealed partial class Lane : IScannerSink, IDisposable
    {
        private readonly ScannerHost _host;
        private readonly IReceiver _receiver;
        private string? _problem;
        private Exception? _failure;
        private readonly MixerSink _mixerSink;
        private readonly AudioEnvelope[] _envelopes;
        private readonly Vfo?[] _envelopeOf;
        private readonly RecordingHandle[] _recordings;
        private readonly RecordingHandle[] _rawRecordings;
        private readonly RecordingHandle[] _iqRecordings;
        private readonly string[] _recorded;
        private readonly DateTimeOffset[] _startedAt;
        private readonly long[] _lostAtOpen;
        // The open channel's speech as it arrives.
        private readonly float[][] _speech;
        private readonly int[] _speechLength;
        private readonly float[] _speechSum;
        private readonly int[] _speechCount;
        private readonly int _speechStep;
        private IqRecordingHandle? _iq;
        private long _iqFrequency;
        private bool _stays;
        private (long FromFrequency, int SampleRate, long Shift)? _iqCarry;
        private TimeSpan? _iqEndsAt;
        private int _open;
        /// <summary>
        /// -1 means no screen is recording IQ.
        /// </summary>
        private int _iqScreen = -1;
        /// <summary>
        /// Starts with no limit until the free room for IQ recording is known.
        /// </summary>
        private long _iqRoomBytes = long.MaxValue;
        private bool _envelopesShown;
        private Scanner? _scanner;
        private int _firstScreen;
        private int _channelCount;
        private IReadOnlyList<ReceiverTuningView> _tunings = Array.Empty<ReceiverTuningView>();
        private TimeSpan _signalTimeBefore;
        private volatile bool _scanning;
        private volatile bool _retired;
        private int _disposed;
        /// <summary>
        /// Commands wait in this queue until the lane's own thread runs them. `_wake` is signalled
        /// after the enqueue so the sleeping thread picks them up.
        /// </summary>
        private readonly ConcurrentQueue<Action> _commands = new();
        private readonly AutoResetEvent _wake = new(false);
        private bool _failed;
        private int _sweepCount;
        /// <summary>
        /// The times of the last 8 sweeps, from which the scan speed is worked out.
        /// </summary>
        private readonly TimeSpan[] _sweepTimes = new TimeSpan[8];
        private TimeSpan _lastRateTick;
        private TimeSpan _lastTick;
        private TimeSpan _lastRow;

        // The last thing the page put in front of the user — the screens, the channels on them, and where
        // each one prints.
        private Screen[] _screens = Array.Empty<Screen>();
        private ChannelFlags[][] _flags = Array.Empty<ChannelFlags[]>();
        private bool[][] _named = Array.Empty<bool[]>();

        private readonly ReceiverSetting? _gain;
        private readonly OverloadProtection? _protection;
        private bool _gainInCharge;
        // The levels of the frame now on screen — what the panel's level line reads — compared to what the
        // last view published held, so a level that moved on its own still reaches the page.
        private double? _shownPeakDbfs;
        private int? _dataRatePercent;
        private int? _busyPercent;
        private IReadOnlyList<ReceiverSettingView> _settings = Array.Empty<ReceiverSettingView>();
        private IReadOnlyList<ReceiverBandView> _bands = Array.Empty<ReceiverBandView>();

        /// <summary>
        /// Replaced whole, never changed in place. The volatile write publishes a complete view to
        /// page threads, and `Idle` is what they read before the first one.
        /// </summary>
        private volatile LaneView _view = LaneView.Idle;
        private volatile string _label = string.Empty;
        private bool _enabled = true;
        private bool _protectionOn = true;
        private double _peakDbfs = double.NegativeInfinity;
        private long _playingLogged;

        private long _rateWaitedMark;
        private long _lostByDeviceMark;
        private long _lostInBufferMark;
        private long _lostByDeviceSecond;
        private long _lostInBufferSecond;
        /// <summary>
        /// Room for 600 one-second entries. `_secondsGate` guards them because they are written and
        /// read from different threads.
        /// </summary>
        private readonly Second[] _seconds = new Second[HistorySeconds];
        private readonly Lock _secondsGate = new();
        private int _secondsWritten;
        private double _sweepSpanHz;
        private TimeSpan _rateSignalMark;
        private long _rateWallMark;
        private long _rateSkippedMark;
        private bool _rateMarked;
        private TimeSpan? _overloadedAt;

        private bool[] _home = Array.Empty<bool>();
        private bool[] _assigned = Array.Empty<bool>();
        /// <summary>
        /// -1 means no screen is held.
        /// </summary>
        private volatile int _heldScreen = -1;
        private volatile int _tuningsNow;
        // The frequency each open channel holds, published for the page's signal information to read from its
        // own thread.
        private volatile long[] _openFrequencies = Array.Empty<long>();
        private volatile bool _pumping;
        private long _heldForTicks;
        private TimeSpan? _autoSkipGiven;

        private const string SampleRateKey = "sampleRate";
        private const string LabelKey = "label";
        private const string OffKey = "off";

        public Lane(ScannerHost host, int index, IReceiver receiver, ReceiverSpec spec)
        {
            _host = host;
            _receiver = receiver;
            Spec = spec;
            Index = index;
            _mixerSink = new MixerSink(host.Mixer) { SpeechOnly = host._speechOnly, Turns = host.Turns };
            // At least one envelope exists even when MaxVfos is zero or negative. Every
            // per-channel array below is sized from this one, so a channel index is valid in all
            // of them at once.
            _envelopes = Enumerable.Range(0, Math.Max(1, host._options.Settings.MaxVfos))
                .Select(_ => new AudioEnvelope(host.Mixer.SampleRate)).ToArray();
            _envelopeOf = new Vfo?[_envelopes.Length];
            _recordings = new RecordingHandle[_envelopes.Length];
            _rawRecordings = new RecordingHandle[_envelopes.Length];
            _iqRecordings = new RecordingHandle[_envelopes.Length];
            _recorded = new string[_envelopes.Length];
            _startedAt = new DateTimeOffset[_envelopes.Length];
            _lostAtOpen = new long[_envelopes.Length];
            _speech = new float[_envelopes.Length][];
            _speechLength = new int[_envelopes.Length];
            _speechSum = new float[_envelopes.Length];
            _speechCount = new int[_envelopes.Length];
            // One speech point for every this many samples of the desk's rate.
            _speechStep = Math.Max(1, host.Mixer.SampleRate / SpeechSampleRate);
            Restore();

            // Only a numeric setting with the id "gain" gets overload protection. Without one,
            // `_gain` and `_protection` stay null and the gain paths are not used.
            _gain = receiver.Capabilities.Settings.FirstOrDefault(setting =>
                setting is not null && setting.Id == "gain" && setting.Kind != ReceiverSettingKind.Switch);
            if (_gain is not null)
            {
                // The protection works in dB. On a stage-table receiver it is given the dB steps,
                // and the current setting is converted with `ToDb` first.
                _protection = new OverloadProtection(_gain.StepsDb ?? _gain.Values,
                    ToDb(receiver.GetSetting(_gain.Id)), host._options.OverloadProtection,
                    receiver.Capabilities.RetuneSettleTime);
                // Protection is off only when the stored number is exactly zero. Any other stored
                // value leaves it on.
                _protectionOn = host._memory.GetNumber(MemoryKey("overloadProtection")) != 0;
            }
            DescribeSettings();
        }

        // The gain's value and the values it may hold are the same thing on a block-gain receiver, but not on
        // one whose gain is a stage table.
        private double ToDb(double value) => _gain!.StepsDb is { } steps ? steps[IndexOf(_gain.Values, value)] : value;

        // A gain in dB back to the value the receiver takes for it.
        private double FromDb(double gainDb) => _gain!.StepsDb is { } steps ? _gain.Values[IndexOf(steps, gainDb)] : gainDb;

        /// <summary>
        /// Picks the entry closest to `value`, so a reading between two steps still maps to a real
        /// index. On a tie the earlier entry wins, because only a strictly smaller distance
        /// replaces it. An empty table or a one-entry table gives 0.
        /// </summary>
        private static int IndexOf(IReadOnlyList<double> table, double value)
        {
            int nearest = 0;
            for (int index = 1; index < table.Count; index++)
                if (Math.Abs(table[index] - value) < Math.Abs(table[nearest] - value)) nearest = index;
            return nearest;
        }

        public bool HasFailed => _failed;
        public string? FailureProblem => _problem;
        /// <summary>
        /// True when the receiver failed to open and an `UnavailableReceiver` stands in its place.
        /// </summary>
        public bool HoldsAStandIn => _receiver is UnavailableReceiver;
        public Exception? Failure => _failure;
        /// <summary>
        /// Disposes the receiver directly, apart from the rest of the lane.
        /// </summary>
        public void CloseReceiver() => _receiver.Dispose();
    }
}
