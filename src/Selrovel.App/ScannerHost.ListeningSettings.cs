using System.Collections.Concurrent;
using System.Collections.Frozen;
using Selrovel.Audio;
using Selrovel.Data;
using Selrovel.Devices;
using Selrovel.Dsp;
using Selrovel.Engine;
using Selrovel.Licensing;
using Selrovel.Ui.Components;
using Selrovel.Ui.State;
using Microsoft.Extensions.Hosting;

namespace Selrovel.App;

/// <summary>
/// Selrovel's engine as a background service: it scans, gives what it hears to the screen, and remembers.
/// </summary>
public sealed partial class ScannerHost : IScannerControl, IHostedService, IDisposable
{
    /// <summary>Whether Selrovel could not reach the place it remembers things at startup.</summary>
    public bool StorageUnavailable { get; init { field = value; PublishState(); } }

    /// <summary>How long it has been since Selrovel heard a transmission on any radio.</summary>
    public TimeSpan SignalTime => _lanes.Select(lane => lane.SignalTime).DefaultIfEmpty().Max();

    /// <summary>Selrovel's voice and volume, and the places that sound may come from.</summary>
    internal AudioMixer Mixer { get; } = new(48000, 1.0);

    /// <summary>Who of Selrovel's callers has hold of the sound when several want it at the same time.</summary>
    internal OneAtATime Turns { get; } = new();

    /// <summary>Whether the sound card is open.</summary>
    internal bool IsAudioOpen => _output != null;

    /// <summary>Start scanning.</summary>
    public void Start() => Conduct(StartNow);

    /// <summary>What Start does, at a moment when nothing else changes the plan or the radios at the same time.</summary>
    private void StartNow()
    {
        // With no radios there is nothing to start, so scanning is not wanted and the sound card
        // stays closed.
        if (_lanes.Length == 0) return;
        // The wish to scan is recorded before the sound card opens, so CloseAudioIfIdle does not
        // close it while scanning is wanted.
        _wantScanning = true;
        OpenAudio();
        // Has any of the radios failed since it last scanned, or does one still hold a stand-in? Then those are
        // reopened first, with every radio stopped.
        if (_lanes.Any(lane => lane.HasFailed || lane.HoldsAStandIn)) WithEveryLaneStopped(() =>
        {
            ReopenFailedDevices();
            // Failures are forgotten on every lane, including lanes that were not reopened, so the
            // lanes that are left start clean.
            foreach (var lane in _lanes) lane.ForgetFailure();
        });
        // Starting comes after any reopening, so fresh lanes start together with the others.
        ToEveryLane(lane => lane.StartScanning());
    }

    /// <summary>
    /// Replaces every radio that failed for a reason other than refusing to start, or that still holds a stand-in, with a
    /// fresh lane on the same spec - for the kinds of radio that can be reopened. Called with every radio stopped.
    /// </summary>
    private void ReopenFailedDevices()
    {
        var stood = _lanes.Where(lane => lane.HasFailed && lane.FailureProblem != "startRefused" || lane.HoldsAStandIn)
            .Where(lane => lane.Spec.Kind is "airspy" or "hackrf" or "bladerf" or "sdrplay"
                or "fobos" or "airspyhf" or "hydrasdr")
            .ToArray();
        foreach (var old in stood)
        {
            // The index is taken before _lanes is replaced, so the fresh lane is built for the
            // same slot as the one it takes over.
            var index = Array.IndexOf(_lanes, old);
            // The retired lane joins _retired under _loopsGate, read together with _running.
            bool running;
            // _running is read in the same scope that adds the old lane to _retired, so the
            // decision to dispose it here agrees with what the loops will see.
            using (_loopsGate.EnterScope()) { running = _running; _retired.Add(old); }
            // The lane is retired before its receiver is closed, so nothing still working on it
            // takes it for a live lane.
            old.Retire();
            old.CloseReceiver();
            // When the host is not running, no loop will reach this lane any more, so it is disposed here.
            if (!running) old.Dispose();
            var fresh = MakeLane(index, old.Spec);
            // A new array is built and assigned rather than written into, so readers of the
            // volatile _lanes see either the whole old set or the whole new one.
            _lanes = [.. _lanes.Select(lane => lane == old ? fresh : lane)];
            // The realised specs are recorded again after each swap, since the lane set has
            // changed.
            RememberRealised();
            // Added under _loopsGate with a _running re-check, so a loop is only started while the host runs.
            using (_loopsGate.EnterScope())
                if (_running) _loops.Add(StartLoop(fresh));
        }
    }

    /// <summary>
    /// Looks again at what is left when a radio of the plan has stopped for good, so the share going spare is shared out
    /// among those still scanning. Nothing is done when that lane has since been retired or put back up.
    /// </summary>
    private void ReplanAfterFailure(ScannerHost.Lane lane)
    {
        // The lane may have been retired, restarted or swapped out between its failure and this
        // call; replanning then would act on a lane that is no longer in the plan.
        if (lane.IsRetired || !lane.HasFailed || Array.IndexOf(_lanes, lane) < 0) return;
        // An empty action is enough: stopping and restarting every lane is what makes the plan be
        // worked out again, so the failed lane's share goes to the others.
        WithEveryLaneStopped(() => { });
    }

    /// <summary>Stop scanning, and close the sound card when nothing else uses it.</summary>
    public void Stop() => Conduct(() =>
    {
        _wantScanning = false;
        ToEveryLane(lane => lane.StopScanning(false));
        CloseAudioIfIdle();
        PublishState();
    });

    /// <summary>Close Selrovel's own speaker, unless it is scanning or someone is hearing a recording on it at the time.</summary>
    private void CloseAudioIfIdle()
    {
        // A recording being heard keeps the speaker open after scanning stops; it closes only when
        // neither is the case.
        if (!_wantScanning && _replay.FrequencyHz == null) CloseAudio();
    }

    /// <summary>Set the squelch level (dB), remember it, and tell the scanning radio.</summary>
    public void SetSquelch(double squelchDb)
    {
        // NaN would pass through Math.Clamp as NaN, so it is turned away before anything is
        // queued.
        if (double.IsNaN(squelchDb)) return;
        // The clamp is done on the calling thread, and the queued work uses only the clamped
        // value.
        var clamped = Math.Clamp(squelchDb, MinSquelchDb, MaxSquelchDb);
        Conduct(() =>
        {
            _squelchDb = clamped;
            _memory.Remember(SquelchKey, clamped);
            ToEveryLane(lane => lane.SetSquelch(clamped));
            PublishState();
        });
    }

    /// <summary>Set the audio volume (0 to <c>1</c>), remember it, and have it heard now.</summary>
    public void SetVolume(double volume)
    {
        if (double.IsNaN(volume)) return;
        Conduct(() => SetVolumeNow(volume));
    }

    /// <summary>What SetVolume does, after the call on the work of the listening.</summary>
    private void SetVolumeNow(double volume)
    {
        // NaN is already turned away in SetVolume, so the clamp only has to bring the value into 0
        // to 1.
        _volume = Math.Clamp(volume, 0.0, 1.0);
        // The slider value is squared, so the gain follows a curve: a setting of 0.5 gives a gain
        // of 0.25, and 1.0 gives 1.0.
        Mixer.Volume = (float)(_volume * _volume);
        _memory.Remember(VolumeKey, _volume);
        PublishState();
    }

    /// <summary>Stop scanning a single frequency, until the program is restarted.</summary>
    public void LockUntilRestart(long frequencyHz) => Conduct(() =>
    {
        // If the frequency is already locked, whether for now or for good, nothing changes, so a
        // lasting lock is never turned into one for now.
        if (!_locked.Add(frequencyHz)) return;
        // Frequencies locked for now are never written to the store, so they are scanned again
        // after a restart.
        _lockedForNow.Add(frequencyHz);
        _lockedView = [.. _locked.Order()];
        ShowLockedForNow();
        ToEveryLane(lane => lane.SetLocked(frequencyHz, true));
        PublishState();
    });

    /// <summary>Refresh the sorted list of the frequencies that have been locked for now.</summary>
    private void ShowLockedForNow()
    {
        var forNow = _lockedForNow.Order().ToArray();
        _lockedForNowSorted = forNow;
        _lockedForNowView = forNow;
    }

    /// <summary>Stop scanning a single frequency, or resume scanning it.</summary>
    public void SetLocked(long frequencyHz, bool locked) => Conduct(() =>
    {
        // Setting or clearing a lasting lock ends any lock for now on the same frequency.
        if (locked) _locked.Add(frequencyHz);
        else _locked.Remove(frequencyHz);
        _lockedForNow.Remove(frequencyHz);
        _lockedView = [.. _locked.Order()];
        ShowLockedForNow();
        _memory.Do(store =>
        {
            // Adding runs through Run while removing is done directly on the store.
            if (locked) Run(() => store.AddLock(frequencyHz));
            else store.RemoveLock(frequencyHz);
        });
        ToEveryLane(lane => lane.SetLocked(frequencyHz, locked));
        PublishState();
    });

    /// <summary>Mute a single frequency so Selrovel does not hold on it, or stop muting it.</summary>
    public void SetMuted(long frequencyHz, bool muted) => Conduct(() =>
    {
        if (muted) _muted.Add(frequencyHz);
        else _muted.Remove(frequencyHz);
        _mutedView = [.. _muted.Order()];
        _memory.Do(store =>
        {
            if (muted) Run(() => store.AddMute(frequencyHz));
            else store.RemoveMute(frequencyHz);
        });
        ToEveryLane(lane => lane.SetMuted(frequencyHz, muted));
        PublishState();
    });

    /// <summary>Scan every locked channel again.</summary>
    public void UnlockAll() => Conduct(() =>
    {
        // The frequencies are copied before the set is cleared, so the store and the lanes can
        // still be told which ones to free.
        var stillLocked = _locked.ToArray();
        _locked.Clear();
        _lockedForNow.Clear();
        _lockedView = [];
        ShowLockedForNow();
        _memory.Do(store => { foreach (var frequencyHz in stillLocked) store.RemoveLock(frequencyHz); });
        ToEveryLane(lane => { foreach (var frequencyHz in stillLocked) lane.SetLocked(frequencyHz, false); });
        PublishState();
    });

    /// <summary>Stop muting every muted channel.</summary>
    public void UnmuteAll() => Conduct(() =>
    {
        var muted = _muted.ToArray();
        _muted.Clear();
        _mutedView = [];
        _memory.Do(store => { foreach (var frequencyHz in muted) store.RemoveMute(frequencyHz); });
        ToEveryLane(lane => { foreach (var frequencyHz in muted) lane.SetMuted(frequencyHz, false); });
        PublishState();
    });

    /// <summary>Show or hide the waterfall, and remember it.</summary>
    public void SetWaterfallShown(bool shown) => Conduct(() => SetWaterfallShownNow(shown));

    /// <summary>What SetWaterfallShown does, after the call on the work of the plan.</summary>
    private void SetWaterfallShownNow(bool shown)
    {
        // Asking for the state it is already in writes nothing and publishes nothing.
        if (_showWaterfall == shown) return;
        _showWaterfall = shown;
        _memory.Remember(WaterfallShownKey, shown ? 1 : 0);
        PublishState();
    }

    /// <summary>Which of the settings pages Selrovel shows, and remember it.</summary>
    public void SetSettingsPage(string id) => Conduct(() =>
    {
        // Unknown page ids are ignored, so only a page the settings know is ever remembered.
        if (!SettingsPages.IsKnown(id) || _settingsPage == id) return;
        _settingsPage = id;
        _memory.Do(store => store.SetSetting(SettingsPageKey, id));
        PublishState();
    });

    /// <summary>Ask for a spectrum of more, fewer, or different points - they take effect at the scanning radio's next pass.</summary>
    public void SetSpectrumDetail(string id) => Conduct(() => SetSpectrumDetailNow(id));

    /// <summary>What SetSpectrumDetail does, after the call on the work of the listening.</summary>
    private void SetSpectrumDetailNow(string id)
    {
        // Ignore anything that is not one of the ways of looking at the spectrum Selrovel stands behind.
        if (SpectrumDetails.FirstOrDefault(detail => detail.Id == id) is not { } chosen || chosen == _spectrumDetail) return;
        _spectrumDetail = chosen;
        _memory.Do(store => store.SetSetting(SpectrumDetailKey, chosen.Id));
        // The points per channel change only with every lane stopped, since a lane mid-pass works
        // with the old count.
        WithEveryLaneStopped(() => _hub.SetPointsPerChannel(chosen.Points));
        PublishState();
    }

    /// <summary>Ask for one of the ways of noticing something on the spectrum, and remember it.</summary>
    public void SetScanCheck(string id) => Conduct(() => SetScanCheckNow(id));

    /// <summary>What SetScanCheck does, after the call on the work of the listening.</summary>
    private void SetScanCheckNow(string id)
    {
        // Ignore anything that is not one of the ways of noticing something Selrovel stands behind.
        if (ScanChecks.FirstOrDefault(check => check.Id == id) is not { } chosen || chosen == _scanCheck) return;
        _scanCheck = chosen;
        _memory.Do(store => store.SetSetting(ScanCheckKey, chosen.Id));
        // Restarting every lane makes them take up the new check on their next pass.
        WithEveryLaneStopped(() => { });
        PublishState();
    }

    /// <summary>Set the waterfall's height, and remember it.</summary>
    public void SetWaterfallHeight(int height) => Conduct(() => SetWaterfallHeightNow(height));

    /// <summary>What SetWaterfallHeight does, after the call on the work of the plan.</summary>
    private void SetWaterfallHeightNow(int height)
    {
        var clamped = ScanChartWaterfall.ClampHeight(height);
        if (_waterfallHeight == clamped) return;
        _waterfallHeight = clamped;
        _memory.Remember(WaterfallHeightKey, clamped);
        PublishState();
    }

    /// <summary>The fewest frames a second the screen can be asked for.</summary>
    private const int MinChartFrames = 10;

    /// <summary>The most frames a second the screen can be asked for.</summary>
    private const int MaxChartFrames = 60;

    /// <summary>Say how many frames a second the screen is asked for - one every so often for a slower machine, more for one that keeps up.</summary>
    public void SetChartFramesPerSecond(int framesPerSecond) => Conduct(() => SetChartFramesPerSecondNow(framesPerSecond));

    /// <summary>What SetChartFramesPerSecond does, after the call on the work of the listening.</summary>
    private void SetChartFramesPerSecondNow(int framesPerSecond)
    {
        // Only the values the settings page offers.
        if (framesPerSecond is not (MinChartFrames or 30 or MaxChartFrames) || _chartFramesPerSecond == framesPerSecond) return;
        _chartFramesPerSecond = framesPerSecond;
        _memory.Remember(ChartFramesKey, framesPerSecond);
        PublishState();
    }

    /// <summary>Listen to calls through voice as much as it can, or only to tones, and remember it.</summary>
    public void SetSpeechOnly(bool on) => Conduct(() => SetSpeechOnlyNow(on));

    /// <summary>Listen to one transmission after another, or on a few together, and remember it.</summary>
    public void SetOneAtATime(bool on) => Conduct(() => SetOneAtATimeNow(on));

    /// <summary>What SetOneAtATime does, after the call on the work of the listening.</summary>
    private void SetOneAtATimeNow(bool on)
    {
        if (_oneAtATime == on) return;
        _oneAtATime = on;
        _memory.Remember(OneAtATimeKey, on ? 1 : 0);
        // Turns is updated together with the remembered setting, so what is heard agrees with what
        // is stored.
        Turns.On = on;    // Selrovel gives the sound to one of its callers at a time, or to all of them together.
        PublishState();
    }

    /// <summary>Give the sound to this transmission, instead of the one that had it. (One at a time only.)</summary>
    public void Listen(long frequencyHz) => Conduct(() => { Turns.Take(frequencyHz); PublishState(); });

    /// <summary>Give the sound to the next transmission. (One at a time only.)</summary>
    public void ListenNext() => Conduct(() => { Turns.Step(1); PublishState(); });

    /// <summary>Move on from the transmission being caught.</summary>
    public void MoveOn() => Conduct(() => ToEveryLane(lane => lane.MoveOn()));

    /// <summary>Give the sound back to the last transmission before this. (One at a time only.)</summary>
    public void ListenPrevious() => Conduct(() => { Turns.Step(-1); PublishState(); });

    /// <summary>How long Selrovel holds on to a transmission once it stops, to catch the gaps between words.</summary>
    public void SetSquelchHold(double seconds)
    {
        if (double.IsNaN(seconds)) return;
        Conduct(() => SetSquelchHoldNow(seconds));
    }

    /// <summary>What SetSquelchHold does, after the call on the work of the listening.</summary>
    private void SetSquelchHoldNow(double seconds)
    {
        var clamped = Math.Clamp(seconds, MinSquelchHoldSeconds, MaxSquelchHoldSeconds);
        if (clamped == _squelchHoldSeconds) return;
        _squelchHoldSeconds = clamped;
        _memory.Remember(SquelchHoldKey, clamped);
        ToEveryLane(lane => lane.SetSquelchHold(clamped));
        PublishState();
    }

    /// <summary>
    /// Take an impulse that reaches far across the bandwidth out of Selrovel's ear once it is
    /// seen, so that the sounds around it are heard and not lost - switched on or off.
    /// </summary>
    public void SetNoiseBlanker(bool on) => Conduct(() =>
    {
        if (on == _noiseBlanker) return;
        _noiseBlanker = on;
        _memory.Remember(NoiseBlankerKey, on ? 1 : 0);
        ToEveryLane(lane => lane.SetNoiseBlanker(on));
        PublishState();
    });

    /// <summary>Set how far below the squelch level (dB) a transmission has to fall before it closes, remember it, and tell the radios.</summary>
    public void SetSquelchCloseBelow(double db)
    {
        if (double.IsNaN(db)) return;
        Conduct(() => SetSquelchCloseBelowNow(db));
    }

    /// <summary>What SetSquelchCloseBelow does, after the call on the work of the listening.</summary>
    private void SetSquelchCloseBelowNow(double db)
    {
        var clamped = Math.Clamp(db, MinSquelchCloseBelowDb, MaxSquelchCloseBelowDb);
        if (clamped == _squelchCloseBelowDb) return;
        _squelchCloseBelowDb = clamped;
        _memory.Remember(SquelchCloseBelowKey, clamped);
        ToEveryLane(lane => lane.SetSquelchCloseBelow(clamped));
        PublishState();
    }

    /// <summary>
    /// How long a transmission is held once it stops: the hold given, but never less than the sideband
    /// hysteresis, or the general hysteresis when no sideband one is set.
    /// </summary>
    private TimeSpan SidebandHoldFor(double holdSeconds)
        => TimeSpan.FromSeconds(Math.Max(holdSeconds, (_options.Settings.SidebandHysteresis
            ?? _options.Settings.Hysteresis).TotalSeconds));

    /// <summary>
    /// Skip on when every listener has been held for a while - <paramref name="seconds"/> is how long, from 1 to 600 - and remember it.
    /// </summary>
    public void SetAllHeldSkip(bool on, int seconds) => Conduct(() => SetAllHeldSkipNow(on, seconds));

    /// <summary>What SetAllHeldSkip does, after the call on the work of the listening.</summary>
    private void SetAllHeldSkipNow(bool on, int seconds)
    {
        // Out-of-range seconds are ignored rather than clamped, so a bad value leaves the old
        // setting as it was.
        if (seconds is < AllHeldSkipMinSeconds or > AllHeldSkipMaxSeconds) return;
        if (on == _allHeldSkipOn && seconds == _allHeldSkipSeconds) return;
        _allHeldSkipOn = on;
        _allHeldSkipSeconds = seconds;
        _memory.Remember(AllHeldSkipOnKey, on ? 1 : 0);
        _memory.Remember(AllHeldSkipSecondsKey, seconds);
        // Turned off: every radio stops skipping on its own.
        if (!on)
            ToEveryLane(lane => lane.SetAutoSkip(null));
        PublishState();
    }

    /// <summary>Whether Selrovel shows the morse it hears written out as text, and remembers it.</summary>
    public void SetDecodeMorse(bool on) => Conduct(() => SetDecodeMorseNow(on));

    /// <summary>What SetDecodeMorse does, after the call on the work of the plan.</summary>
    private void SetDecodeMorseNow(bool on)
    {
        if (_decodeMorse == on) return;
        _decodeMorse = on;
        _memory.Remember(DecodeMorseKey, on ? 1 : 0);
        ToEveryLane(lane => lane.SetDecodeMorse(on));
        PublishState();
    }

    /// <summary>What SetSpeechOnly does, after the call on the work of the listening.</summary>
    private void SetSpeechOnlyNow(bool on)
    {
        if (_speechOnly == on) return;
        _speechOnly = on;
        _memory.Remember(SpeechOnlyKey, on ? 1 : 0);
        ToEveryLane(lane => lane.SetSpeechOnly(on));
        PublishState();
    }

    /// <summary>Keep just the strongest of what is heard from the same direction at the same time, instead of all of it.</summary>
    public void SetOneChannelPerTransmission(bool on) => Conduct(() => SetOneChannelPerTransmissionNow(on));

    /// <summary>What SetOneChannelPerTransmission does, after the call on the work of the listening.</summary>
    private void SetOneChannelPerTransmissionNow(bool on)
    {
        if (_oneChannelPerTransmission == on) return;
        _oneChannelPerTransmission = on;
        _memory.Remember(OneChannelKey, on ? 1 : 0);
        ToEveryLane(lane => lane.SetOneChannelPerTransmission(on));
        PublishState();
    }

    /// <summary>Finish the guide, wherever it was reached from, and remember that it should not open again on its own.</summary>
    public void FinishGuide() => Conduct(() =>
    {
        _showGuide = false;
        _memory.Remember(GuideDoneKey, 1.0);
        PublishState();
    });

    /// <summary>Open the guide at the first page, whether it was already finished or not.</summary>
    public void ShowGuide() => Conduct(() => { _showGuide = true; PublishState(); });

    /// <summary>Change the region of frequencies bands are scoped to, and remember it.</summary>
    public void SetRegion(string regionId) => Conduct(() => SetRegionNow(regionId));

    /// <summary>What SetRegion does, after the call on the work of the listening.</summary>
    private void SetRegionNow(string regionId)
    {
        // Ignore anything that is not one of the regions Selrovel stands behind.
        if (Regions.Find(regionId) is not { } region || region == _region) return;
        _region = region;
        _memory.Do(store => store.SetSetting(RegionKey, region.Id));
        // A new region changes which bands are in the plan, so every lane is stopped and restarted
        // to pick it up.
        WithEveryLaneStopped(() => { });
    }

    /// <summary>Set up recording, or change where what it records goes and how much it keeps - it picks up with the next
    /// recording. Changing where it goes opens the recorders at the new place with every radio stopped and gives up the old
    /// ones. <paramref name="settings"/> is ignored when <see cref="RecordingRules.Problem"/> finds something wrong with it.</summary>
    public void SetUpRecording(RecordingSettingsView settings) => Conduct(() => SetUpRecordingNow(settings));

    /// <summary>What SetUpRecording does, after the call on the work of the listening.</summary>
    private void SetUpRecordingNow(RecordingSettingsView settings)
    {
        // Before recording has been given its first settings, no change is taken; a settings value
        // with a problem is dropped whole.
        if (_recordingSettings == null || settings == null || RecordingRules.Problem(settings) != null) return;
        // The folder is trimmed before it is compared, so surrounding spaces alone never count as
        // a new place.
        var chosen = settings with { Folder = settings.Folder.Trim() };
        if (chosen.Folder != _recordingSettings.Folder)
        {
            // Open the new place with every radio stopped, since each has been sending what it heard to the old
            // recorders, then give those up - a recording not yet finished on them is abandoned.
            var old = _recorder;
            var oldIq = _iqRecorder;
            WithEveryLaneStopped(() => OpenRecorders(chosen.Folder));
            // They are disposed only after the lanes run again, so no lane is still writing to
            // them.
            old?.Dispose();
            oldIq?.Dispose();
        }
        _recordingSettings = chosen;
        _recordingSetUp = true;
        // New settings may give more room or a working folder, so the full and failed marks are
        // cleared.
        _recordingFull = false;
        _recordingFailed = false;
        // The new limit takes effect on the recorder now in use, whether or not the folder
        // changed.
        _recorder.Limit = LimitOf(chosen);
        _memory.Remember(RecordingSetUpKey, 1.0);
        _memory.Do(store => store.SetSetting(RecordingFolderKey, chosen.Folder));
        _memory.Remember(RecordingLimitKey, chosen.LimitMb);
        _memory.Remember(RecordingDeleteOldestKey, chosen.DeleteOldest ? 1 : 0);
        _memory.Remember(RecordingDigitalWavKey, chosen.DigitalWav ? 1 : 0);
        _memory.Remember(RecordingDigitalIqKey, chosen.DigitalIq ? 1 : 0);
        RefreshRaw();
        PublishState();
    }

    /// <summary>
    /// Record what is heard, or stop recording - what happens to each transmission
    /// is what the settings say.
    /// </summary>
    public void SetRecording(bool recording) => Conduct(() => SetRecordingNow(recording));

    /// <summary>What SetRecording does, after the call on the work of the listening.</summary>
    private void SetRecordingNow(bool recording)
    {
        // Asking to record again starts again with whatever room there is.
        _recordingFull = false;
        // Both marks are cleared even when the call changes nothing else.
        _recordingFailed = false;
        // Recording is only turned on once it has been set up; turning it off always goes through.
        if (_recorder != null && _recordingOn != recording)
        {
            // Recording can be turned off at any time, but turned on only after it has been set
            // up.
            if (_recordingSetUp || !recording)
            {
                _recordingOn = recording;
                _memory.Remember(RecordingKey, recording ? 1 : 0);
                RefreshRaw();
                PublishState();
            }
        }
    }
}
