using Selrovel.Devices;
using Selrovel.Devices.Airspy;
using Selrovel.Engine;
using Selrovel.Ui.Frames;
using Selrovel.Ui.State;
using Selrovel.Recording;
using Microsoft.Extensions.Hosting;

namespace Selrovel.App;

public sealed partial class ScannerHost : IScannerControl, IHostedService, IDisposable
{
    // One receiver taking part in the scan. Each one has its own radio, and so
    // its own knowledge of what was already open and what was lost, and is
    // listened to on its own thread. The sweep, and which transmissions are
    // held, are decided here.
    private sealed partial class Lane : IScannerSink, IDisposable
    {
        private static string ProblemOf(Exception error)
        {
            // Either exception can arrive directly or wrapped one level deep. Airspy problems are
            // checked first, and any value with no mapping falls through to the receiver problems.
            var device = error as AirspyException ?? error.InnerException as AirspyException;
            var code = device?.Problem switch
            {
                AirspyProblem.NotFound => "notFound",
                AirspyProblem.InUse => "inUse",
                AirspyProblem.LibraryMissing => "libraryMissing",
                AirspyProblem.Unplugged => "unplugged",
                AirspyProblem.Other => "other",
                AirspyProblem.AnotherSerial => "anotherSerial",
                _ => null
            };
            // A null code means the error was not an Airspy one, or its problem has no mapping, so
            // the general receiver problems are tried next.
            if (code is not null) return code;
            var receiver = error as ReceiverException ?? error.InnerException as ReceiverException;
            // Returns null when neither kind of problem can be found, so the failure is kept
            // without a code.
            return receiver?.Problem switch
            {
                ReceiverProblem.NotFound => "notFound",
                ReceiverProblem.InUse => "inUse",
                ReceiverProblem.LibraryMissing => "libraryMissing",
                ReceiverProblem.Unplugged => "unplugged",
                ReceiverProblem.NeedsSetup => "needsSetup",
                ReceiverProblem.PortTaken => "portTaken",
                ReceiverProblem.CannotStart => "cannotStart",
                ReceiverProblem.ServiceNotRunning => "serviceNotRunning",
                ReceiverProblem.StartRefused => "startRefused",
                ReceiverProblem.BesideAnother => "besideAnother",
                ReceiverProblem.Other => "other",
                _ => null
            };
        }

        /// <summary>
        /// A receiver with no serial is keyed by its position instead, for example
        /// "receiver/Airspy:#2/label" for Index 2. Such a key moves with the position if the
        /// receivers are reordered.
        /// </summary>
        private string MemoryKey(string what) =>
            $"receiver/{_receiver.Info.Kind}:{(_receiver.Info.Serial.Length > 0 ? _receiver.Info.Serial : $"#{Index}")}/{what}";

        public string Label => _label;

        public void SetLabel(string label)
        {
            // The name is asked for constantly and often seen only in writing.
            _label = label;
            RememberLabel(label);
        }

        public void RememberLabel(string label)
        {
            var key = MemoryKey(LabelKey);
            _host._memory.Do(store => store.SetSetting(key, label));
        }

        public int Index { get; set; }
        public ReceiverSpec Spec { get; }
        public bool IsRetired => _retired;
        public int SampleRateHz => _receiver.SampleRateHz;
        public double UsableFraction => _receiver.Capabilities.UsableFraction;
        public FrequencyRange TuningRange => _receiver.Capabilities.TuningRange;
        // Some receivers are fixed to the frequency they are held to, and there is
        // nothing to retune them to.
        public bool CanRetune => TuningRange.MinHz < TuningRange.MaxHz;
        // A tray with nothing in it, or with no receiver able to read it. Either one
        // would be listening to whatever setting it was left on, and that is not
        // listening at all.
        public bool HasNothingToScan => _scanner is null && !_failed;

        // Whether it takes part at all, even when the tray leaves work for it to do.
        // Saved with the listener's own choices, like the sweep settings.
        public bool IsEnabled => _enabled;

        // What actually takes part. One that failed stays enabled, waiting for a
        // retry to fall to pieces, which would otherwise put its work on the ones
        // still listening.
        public bool TakesPart => _enabled && !_failed;

        public void SetEnabled(bool enabled)
        {
            _enabled = enabled;
            // The value is stored inverted, 1 meaning off, so a receiver with nothing stored reads
            // as enabled.
            _host._memory.Remember(MemoryKey(OffKey), enabled ? 0 : 1);
            // Turning it off counts as putting it right, so a later re-enable starts without the
            // old failure.
            if (!enabled) ForgetFailure();
            Report(force: false);
        }

        // Clears the record of it failing, when something has been done to put it
        // right: turned off and on again, or a screen of work put back on it.
        public void ForgetFailure()
        {
            _failed = false;
            _problem = null;
            _failure = null;
        }

        public bool Offers(int sampleRateHz) =>
            _receiver.Capabilities.SampleRatesHz.Contains(sampleRateHz);

        public void Retire()
        {
            _retired = true;
            // Wakes the thread so that it sees _retired and returns from Pump instead of waiting
            // on the handle.
            Wake();
        }
        public bool IsScanning => _scanning;

        public LaneView View => _view;

        /// <summary>How far this receiver has listened, including anything before it was last rebuilt.</summary>
        public TimeSpan SignalTime => _signalTimeBefore + (_scanner?.SignalTime ?? TimeSpan.Zero);

        /// <summary>Work left for this receiver to do on its own thread.</summary>
        public void Enqueue(Action command)
        {
            _commands.Enqueue(command);
            Wake();
        }

        /// <summary>Wakes the receiver when it has plainly other work waiting.</summary>
        public void Wake()
        {
            // The handle only goes once the receiver has let go of what it was
            // listening to, which is what the last thing it does.
            try { _wake.Set(); }
            catch (ObjectDisposedException) { }
        }

        // Blocks until there is something to react to, for the receiver's own
        // thread, which has nothing else to do while it is not listening.
        public void WaitForCommand() => _wake.WaitOne();

        public void RunCommands()
        {
            // Against a sweep being replanned between these, which reads every
            // receiver's frequency in turn.
            _host._planLock.EnterReadLock();
            try
            {
                while (_commands.TryDequeue(out var command))
                    command();
            }
            finally { _host._planLock.ExitReadLock(); }
        }

        public bool IsPumping => _pumping;

        /// <summary>
        /// Listens for a little and decides what to do, for the length of one of
        /// its windows. Everything done about a receiver happens on the one thread
        /// that listens to it, because the tuner behind it cannot be shared.
        /// </summary>
        public bool Pump(TimeSpan? until = null)
        {
            // Set before the lock is taken and cleared after it is released, so IsPumping covers
            // the whole window, including any wait for the lock.
            _pumping = true;
            _host._planLock.EnterReadLock();
            try
            {
                // A retired receiver drops out before running any queued commands. Those commands
                // stay in the queue.
                if (_retired) return false;
                while (_commands.TryDequeue(out var command))
                    command();
                // Queued commands still run while the scan is stopped. The return value tells the
                // caller whether a step was taken or a failure was handled.
                if (!_scanning || _scanner is null || (until is { } limit && SignalTime >= limit))
                    return false;
                try
                {
                    // Step is the only call that talks to the tuner. Any exception from it is
                    // treated as a failure of this receiver alone.
                    _scanner.Step();
                    // A finished sweep stops without carrying over any broadband recording.
                    if (_scanner.IsCompleted) StopScanning(keepIq: false);
                }
                catch (Exception error)
                {
                    // One receiver failing ends its own part of the sweep, not the
                    // others', since that is the whole point of there being more
                    // than one.
                    var receiver = Index + 1;
                    _host.LogReceiverFailed(error, receiver);
                    var problem = ProblemOf(error);
                    var failure = error;
                    // _failed keeps TakesPart false while the lane stays enabled, so the replan
                    // moves this receiver's work to the others.
                    _failed = true;
                    _problem = problem;
                    _failure = failure;
                    StopScanning(keepIq: false);
                    // The replan is handed to the host rather than run here, because this thread
                    // still holds the read lock and the replan has to change the plan.
                    _host.Conduct(() => _host.ReplanAfterFailure(this));
                }
                // A failure still counts as a step taken, so the caller goes on pumping and will
                // run commands that arrive later.
                return true;
            }
            finally
            {
                _host._planLock.ExitReadLock();
                _pumping = false;
            }
        }

        /// <param name="home">The tray's part this one covers; all of it by default.</param>
        public void Rebuild(IReadOnlyList<Screen> screens, int firstScreen, bool[] home = null)
        {
            // What it has listened to before is carried over, so the tray's
            // running total does not restart with every change to the frequencies.
            _signalTimeBefore = SignalTime;
            // The old scanner's time has already been folded into _signalTimeBefore above, so
            // SignalTime does not drop when it goes.
            _scanner?.Dispose();
            _scanner = null;
            // The plan in force is a snapshot. The tray's own list can change while
            // this receiver is still listening to what it was given.
            _screens = screens.ToArray();
            // With no home given, the receiver covers every screen. _assigned starts as a copy, so
            // later calls to Assign never change _home.
            _home = home ?? _screens.Select(_ => true).ToArray();
            _assigned = _home.ToArray();
            _tuningsNow = _assigned.Count(assigned => assigned);
            // The sweep is new, so no screen can be held yet.
            _heldScreen = -1;
            var mine = _screens.Where((_, i) => _home[i]).ToArray();
            // There is one flag array per screen, sized to its channels, for neighbours' screens
            // as well, so the indexes match the tray's.
            _flags = _screens.Select(screen => new ChannelFlags[screen.Channels.Count]).ToArray();
            _named = NamedChannels();
            _firstScreen = firstScreen;
            _channelCount = mine.Sum(screen => screen.Channels.Count);
            // What this one is working out, for the people looking at the screen.
            _bands = Engine.BandShare.Of(mine)
                .Select(share => new ReceiverBandView(share.BandName, share.StartHz, share.EndHz, share.TuningCount))
                .ToArray();
            _tunings = _screens
                .Select((screen, i) => (screen, i))
                .Where(it => _home[it.i] && it.screen.Channels.Count > 0)
                .Select(it => new ReceiverTuningView(
                    it.i,
                    it.screen.Channels[0].FrequencyHz - it.screen.Channels[0].BandwidthHz / 2,
                    it.screen.Channels[^1].FrequencyHz + it.screen.Channels[^1].BandwidthHz / 2,
                    it.screen.Channels
                        .Select(channel => channel.RangeName)
                        .Distinct().ToArray()))
                .OrderBy(tuning => tuning.StartHz)
                .ToArray();
            // The span counts half a bandwidth beyond each end channel, so a single channel adds
            // exactly its own bandwidth. Screens with no channels add nothing.
            _sweepSpanHz = mine.Sum(screen => screen.Channels.Count == 0 ? 0
                : screen.Channels[^1].FrequencyHz - screen.Channels[0].FrequencyHz
                  + (screen.Channels[0].BandwidthHz + screen.Channels[^1].BandwidthHz) / 2d);
            _lastTick = TimeSpan.Zero;
            _lastRateTick = TimeSpan.Zero;
            _lastRow = TimeSpan.Zero;
            _rateMarked = false;
            // With no screens there is no scanner, and HasNothingToScan becomes true unless the
            // receiver has failed.
            if (_screens.Length > 0)
            {
                // The new scanner takes the host's current squelch, decoding and recording
                // settings, so a replan never goes back to the starting options.
                _scanner = new Scanner(_receiver, _screens, _host._options.Settings with
                {
                    NoiseBlanker = _host._noiseBlanker,
                    SquelchDb = _host._squelchDb,
                    Hysteresis = TimeSpan.FromSeconds(_host._squelchHoldSeconds),
                    SidebandHysteresis = _host.SidebandHoldFor(_host._squelchHoldSeconds),
                    CloseBelowDb = _host._squelchCloseBelowDb,
                    OneChannelPerTransmission = _host._oneChannelPerTransmission,
                    DecodeMorse = _host._decodeMorse,
                    Digital = _host.DigitalNow,
                    RawAudio = _host.RawAudioNow,
                    RawIq = _host.RawIqNow,
                    VoiceDetector = _host._voiceDetector,
                    SpectrumPointsPerChannel = _host._spectrumDetail.Points,
                    BinHz = _host._spectrumDetail.BinHz,
                    DetectionFrames = _host._scanCheck.Frames
                }, this);
                // Host-wide locks, mutes and set-aside frequencies are applied again, because the
                // earlier scanner held its own copies.
                _scanner.AssignScreens(_assigned);
                foreach (var frequencyHz in _host._locked)
                    _scanner.Lock(frequencyHz);
                foreach (var frequencyHz in _host._muted)
                    _scanner.Mute(frequencyHz);
                var (aside, letIn) = _host.ForANewScanner();
                foreach (var (frequencyHz, reason, atDb) in aside)
                    _scanner.SetAsideToo(frequencyHz, reason, atDb);
                foreach (var frequencyHz in letIn)
                    _scanner.LetIn(frequencyHz);
                // A change of plan keeps what is saved, like one of settings.
                _scanner.Keep(_host._savedFrequencies);
                // The auto-skip limit last asked for carries over to the new scanner.
                _scanner.SetAutoSkip(_autoSkipGiven);
            }
            Report(force: false);
        }

        /// <summary>The screen of the tray this one stopped on, when it paused for a channel's own sake.</summary>
        public int HeldScreen => _heldScreen;

        /// <summary>How long the radio is to be held where it is, told by its response. Null imposes nothing.</summary>
        public TimeSpan HeldFor => TimeSpan.FromTicks(Volatile.Read(in _heldForTicks));

        public void SetAutoSkip(TimeSpan? limit)
        {
            // Asked of the scan mode on every window, with what it was given last
            // time as often as not.
            if (limit == _autoSkipGiven) return;
            _autoSkipGiven = limit;
            Enqueue(() => _scanner?.SetAutoSkip(limit));
        }

        /// <summary>How many tunings this one is currently to sweep.</summary>
        public int TuningsNow => _tuningsNow;

        /// <summary>Which tunings it is working at the moment, in the tray's order.</summary>
        public IReadOnlyList<int> TuningsSwept
        {
            get
            {
                // A local copy is taken because Assign can swap in a new array while this runs.
                var assigned = _assigned;
                return Enumerable.Range(0, assigned.Length).Where(screen => assigned[screen]).ToArray();
            }
        }

        public bool IsStarted => _scanning && !_failed;

        /// <summary>Changes which tunings this one is working at, applied between windows. Returns whether it changed.</summary>
        public bool Assign(bool[] mask)
        {
            // The caller's array is kept as it is, so it must not be changed after it is handed
            // over.
            if (mask.AsSpan().SequenceEqual(_assigned)) return false;
            _assigned = mask;
            _tuningsNow = mask.Count(assigned => assigned);
            Enqueue(() =>
            {
                var scanner = _scanner;
                // The mask is dropped if a rebuild since then has changed how many screens there
                // are, because its length would no longer match.
                if (scanner is not null && mask.Length == scanner.ScreenCount)
                {
                    scanner.AssignScreens(mask);
                    Report(force: true);
                }
            });
            return true;
        }

        public void StartScanning()
        {
            // A failed lane can start again. Here only being disabled or having no scanner blocks
            // a start.
            if (_scanning || _scanner is null || !_enabled) return;
            // The failure is asked about again: a cable may have been plugged in
            // since, and the rest of the sweep is not supposed to stop for good.
            _failed = false;
            _problem = null;
            _scanning = true;
            _host.MarkAllMeasured(this);
            if (_iqCarry is { } carry)
            {
                // The carry is cleared before it is queued, so two starts in a row cannot resume
                // the same recording twice.
                _iqCarry = null;
                // On its own thread.
                Enqueue(() => ResumeIq(carry));
            }
            Report(force: true);
            Wake();
        }

        /// <summary>
        /// Puts broadband recording back where it was, on its own thread so that it
        /// is not in the way of a replanning, and on the screen it was on and only
        /// so long as it was going to be on.
        /// </summary>
        private void ResumeIq((long centerFrequencyHz, int secondsLeft, long roomBytes) carry)
        {
            if (_iq is null) return;
            // The recording is found again by centre frequency, because screen indexes can shift
            // when the plan is rebuilt.
            var screen = Array.FindIndex(_screens, candidate => candidate.CenterHz == carry.centerFrequencyHz);
            if (screen < 0 || _scanner is not { } scanner || !_scanning)
            {
                // Nothing to record, or nothing left to record it on.
                StopIq();
                return;
            }
            if (screen != scanner.CurrentScreen) scanner.GoToScreen(screen);
            // The scanner stays on this screen for as long as the recording lasts, and StopIq
            // releases it.
            scanner.StayOnScreen = true;
            _stays = true;
            _heldScreen = screen;
            _iqScreen = screen;
            // A secondsLeft of zero or less means the recording had no end time, so it goes on
            // until it is stopped.
            _iqEndsAt = carry.secondsLeft <= 0
                ? null
                : scanner.SignalTime + TimeSpan.FromSeconds(carry.secondsLeft);
            _iqRoomBytes = carry.roomBytes;
            Report(force: true);
        }

        /// <summary>Which screen of its own one of them is, or -1 for one of the screens a neighbour covers.</summary>
        public int ScreenHolding(long frequencyHz)
        {
            var screens = _screens;
            for (var i = 0; i < screens.Length; i++)
            {
                var channels = screens[i].Channels;
                // The first screen whose edges include the frequency wins, and both edges count as
                // inside.
                if (channels.Count > 0 && channels[0].FrequencyHz - channels[0].BandwidthHz / 2 <= frequencyHz
                    && frequencyHz <= channels[^1].FrequencyHz + channels[^1].BandwidthHz / 2)
                    return i;
            }
            return -1;
        }

        /// <summary>The tuning a screen of its own puts where, in listening frequencies; zero for somebody else's screen.</summary>
        public (long Low, long High) SpanOf(int screen)
        {
            var screens = _screens;
            // Out-of-range screens and empty screens give (0, 0) rather than throwing.
            if (screen < 0 || screen >= screens.Length || screens[screen].Channels.Count == 0)
                return (0L, 0L);
            var channels = screens[screen].Channels;
            return (channels[0].FrequencyHz - channels[0].BandwidthHz / 2,
                channels[^1].FrequencyHz + channels[^1].BandwidthHz / 2);
        }

        /// <summary>And the one broadband recording stopped where it did, for as long as that was going to continue.</summary>
        public (long Low, long High)? IqSpan =>
            _iq is null || _iqScreen < 0 ? null : SpanOf(_iqScreen);

        /// <summary>
        /// Whatever is being listened to, or the window given. For the last way out,
        /// which has to be given a moment: some of what it records is what was just
        /// heard, and some of it is still to come over the air with nothing to hear
        /// it, and throwing the last away with the transmission that was left open
        /// the first time was discarding the point of leaving it on.
        /// </summary>
        public void StopScanning(bool keepIq = false)
        {
            // Stopping twice does nothing the second time. A stop with no scanner is ignored,
            // which also means no recording is carried over.
            if (!_scanning || _scanner is null) return;
            _scanning = false;
            _heldScreen = -1;
            _host.SayWhatIsWatched(true);
            if (_iq is not null)
            {
                if (keepIq && _iqScreen >= 0 && _iqScreen < _screens.Length)
                {
                    // The time left is rounded up and never goes below one second. For example,
                    // 2.3 seconds left becomes 3, so a resumed recording keeps its time limit.
                    // Zero stands for a recording with no end.
                    var secondsLeft = _iqEndsAt is { } endsAt
                        ? Math.Max(1, (int)Math.Ceiling((endsAt - _scanner.SignalTime).TotalSeconds))
                        : 0;
                    _iqCarry = (_screens[_iqScreen].CenterHz, secondsLeft, _iqRoomBytes);
                }
                else
                {
                    StopIq();
                }
            }
            // A failure to stop is only logged, so the readings below are still reset and
            // reported.
            try { _scanner.Stop(); }
            catch (Exception error) { _host.LogStopFailed(error, Index + 1); }
            _sweepCount = 0;
            _peakDbfs = double.NegativeInfinity;
            // The reading this screen was showing is for a sweep no one is
            // listening to any more, so it does not carry over to the next one.
            _shownPeakDbfs = null;
            _dataRatePercent = null;
            _busyPercent = null;
            _lostByDeviceSecond = 0;
            _lostInBufferSecond = 0;
            _overloadedAt = null;
            Report(force: true);
        }

        public void SetSquelch(double squelchDb)
        {
            // The report is sent even with no scanner, so the screen shows the new squelch level.
            if (_scanner is { } scanner) scanner.SquelchDb = squelchDb;
            Report(force: true);
        }

        public void SetSquelchHold(double seconds)
        {
            if (_scanner is not { } scanner) return;
            scanner.Hysteresis = TimeSpan.FromSeconds(seconds);
            scanner.SidebandHysteresis = _host.SidebandHoldFor(seconds);
        }

        public void SetSquelchCloseBelow(double db)
        {
            if (_scanner is not { } scanner) return;
            scanner.CloseBelowDb = db;
        }

        public void SetOneChannelPerTransmission(bool on) =>
            Enqueue(() => { if (_scanner is { } scanner) scanner.OneChannelPerTransmission = on; });

        public void SetNoiseBlanker(bool on)
        {
            if (_scanner is not { } scanner) return;
            scanner.NoiseBlanker = on;
        }

        public void SetLocked(long frequencyHz, bool locked)
        {
            // The report is sent whether or not there is a scanner to change.
            if (locked) _scanner?.Lock(frequencyHz); else _scanner?.Unlock(frequencyHz);
            Report(force: true);
        }

        public void SetMuted(long frequencyHz, bool muted)
        {
            if (muted) _scanner?.Mute(frequencyHz); else _scanner?.Unmute(frequencyHz);
            Report(force: true);
        }

        // Asked of one receiver when something outside the scan turned its speaker
        // back on, which has to be undone wherever its own thread is at the time.
        public void LetIn(long frequencyHz)
        {
            _scanner?.LetIn(frequencyHz);
            Report(force: true);
        }

        // What the tray's Saved tab has become, set from the window's own thread
        // while this one is listening.
        public void KeepSaved(IReadOnlySet<long> frequencies) =>
            Enqueue(() => _scanner?.Keep(frequencies));

        public void MoveOn()
        {
            if (_scanner is null || !_scanning) return;
            var leftBehind = 0;
            // Only transmissions that are not held are counted as left behind, since held ones
            // stay open after the move.
            foreach (var vfo in _scanner.ActiveVfos)
                if (!vfo.IsHeld) leftBehind++;
            _scanner.MoveOn();
            _host.LogMovedOn(Index + 1, leftBehind);
            Report(force: true);
        }

        // The transmission beginning at the frequency given, if its speaker is
        // open, or null.
        private Vfo OpenVfo(long frequencyHz)
        {
            if (_scanner is not null)
                foreach (var vfo in _scanner.ActiveVfos)
                    if (vfo.FrequencyHz == frequencyHz) return vfo;
            return null;
        }

        /// <summary>Whether this one is sweeping the channel's screen itself.</summary>
        public bool HasChannel(long frequencyHz) => _scanner?.ScreenOf(frequencyHz) >= 0;

        public void GoTo(long frequencyHz)
        {
            if (_scanner is null || !_scanning) return;
            // Any other held transmission is let go first, so only the target can stay held.
            foreach (var vfo in _scanner.ActiveVfos)
                if (vfo.IsHeld && vfo.FrequencyHz != frequencyHz) SetHeld(vfo.FrequencyHz, false);
            if (_scanner.GoTo(frequencyHz))
            {
                _host.Turns.SetQuiet(frequencyHz, true);
                _host.Turns.Take(frequencyHz);
                _host.LogWentTo(Index + 1, OpenVfo(frequencyHz)?.RangeName ?? "");
                Report(force: true);
            }
        }

        public void SetHeld(long frequencyHz, bool held)
        {
            // The recording is stopped before the release, since letting go of a transmission
            // waits on it.
            if (!held && _iq is not null && _iqFrequency == frequencyHz) StopIq();
            if (_scanner?.SetHeld(frequencyHz, held) == true)
            {
                // The speaker goes quiet at once when it is let go, so the line says
                // which of the two happened, and whether anything was still left
                // playing afterwards.
                var vfo = OpenVfo(frequencyHz);
                if (held) _host.LogHeld(Index + 1, vfo?.RangeName ?? "");
                else _host.LogLetGo(Index + 1, vfo?.RangeName ?? "",
                    vfo is null ? "gone" : vfo.IsSquelched ? "quiet, so it closes" : "still open");
                Report(force: true);
            }
        }

        public void SetIqRecording(long frequencyHz, bool recording)
        {
            if (!recording)
            {
                if (_iq is not null && _iqFrequency == frequencyHz) StopIq();
                return;
            }

            // Only a transmission held by the scanner has fixed edges for a
            // recording to cover.
            var heldOnMyOwn = _scanner is not null
                && _scanner.ActiveVfos.Any(vfo => vfo.FrequencyHz == frequencyHz && vfo.IsHeld);
            // Only one broadband recording runs per receiver at a time. A second request while one
            // is going is ignored.
            if (_iq is null && heldOnMyOwn && _host._iqRecorder is { } recorder)
            {
                _iq = recorder.Start(new IqRecordingInfo(_host._time.GetLocalNow(),
                    _receiver.CenterFrequencyHz, _receiver.SampleRateHz));
                _iqFrequency = frequencyHz;
                Report(force: true);
            }
        }

        /// <remarks>
        /// Only ever called from this receiver's own windows of listening, which are
        /// the only place that knows _scanner has finished with _iq: a command is of
        /// no use here, because Stop and the release of an open transmission are
        /// what wait for it, and a queued command is not run until one of those has
        /// already gone.
        /// </remarks>
        private void StopIq()
        {
            _iq.Owner.Stop(_iq);
            _iq = null;
            _iqScreen = -1;
            _iqCarry = null;
            _iqEndsAt = null;
            // long.MaxValue stands for no room limit on the next recording.
            _iqRoomBytes = long.MaxValue;
            _host.IqEnded(this);
            if (_stays)
            {
                _stays = false;
                if (_scanner is { } scanner)
                {
                    scanner.StayOnScreen = false;
                    // The screen counts as held only while some transmission is still open on it.
                    _heldScreen = scanner.ActiveVfos.Count > 0 ? scanner.CurrentScreen : -1;
                }
            }
            Report(force: true);
        }

        public bool IsIqRecording => _iq is not null;
    }
}
