using Selrovel.App.Diagnostics;
using Selrovel.Audio;
using Selrovel.Data;
using Selrovel.Devices;
using Selrovel.Dsp;
using Selrovel.Engine;
using Selrovel.Recording;
using Selrovel.Simulation;
using Selrovel.Transcription;
using Selrovel.Ui.Frames;
using Selrovel.Ui.State;
using Microsoft.Extensions.Hosting;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Threading;

namespace Selrovel.App;

public sealed partial class ScannerHost : IScannerControl, IHostedService, IDisposable
{

/// <summary>one lane of the plan: one radio, however many of its tunings are scanned.</summary>
private sealed partial class Lane : IScannerSink, IDisposable
{
    /// <summary>hold the radio on one tuning and record its IQ until the recording is switched off.
    /// seconds, when above zero, ends the take after that much signal time, and roomBytes is the
    /// most a take holds before it is cut short.</summary>
    public void SetReceiverIqRecording(bool recording, int tuning = -1, int seconds = 0,
        long roomBytes = long.MaxValue)
    {
        if (!recording) { if (_iq is not null) StopIq(); return; }
        var scanner = _scanner;
        var recorder = _host._iqRecorder;
        // Only one IQ take at a time, and only while this lane is scanning with a scanner and a
        // recorder present; any other call is ignored.
        if (_iq is not null || scanner is null || !_scanning || recorder is null) return;
        if (tuning >= 0 && tuning < _screens.Length && tuning != scanner.CurrentScreen)
            scanner.GoToScreen(tuning);
        // The scanner is held on this tuning for as long as the take runs, and the held tuning is
        // shown on the display.
        scanner.StayOnScreen = true;
        _stays = true;
        _heldScreen = scanner.CurrentScreen;
        _iqScreen = scanner.CurrentScreen;
        _iq = recorder.Start(new IqRecordingInfo(_host._time.GetLocalNow(), _screens[scanner.CurrentScreen].CenterHz,
            _receiver.SampleRateHz));
        _iqFrequency = -1;
        // The end is measured in signal time, so time the radio spends away from samples does not
        // count toward the take's length.
        _iqEndsAt = seconds <= 0 ? null : scanner.SignalTime + TimeSpan.FromSeconds(seconds);
        _iqRoomBytes = roomBytes;
        Report(true);
    }

    /// <summary>the tuning this lane holds to, when the frequency is one it homes on.</summary>
    public int TuningHolding(long frequencyHz)
    {
        var screens = _screens;
        var home = _home;
        // Only tunings marked as home are searched, from the lower edge of the first channel to
        // the upper edge of the last; for channels at 100 and 200 kHz with 12 kHz bandwidth the
        // range is 94 to 206 kHz. The first match wins, and -1 means none holds it.
        for (var i = 0; i < screens.Length && i < home.Length; i++)
            if (home[i] && screens[i].Channels.Count > 0
                && screens[i].Channels[0].FrequencyHz - screens[i].Channels[0].BandwidthHz / 2 <= frequencyHz
                && frequencyHz <= screens[i].Channels[^1].FrequencyHz + screens[i].Channels[^1].BandwidthHz / 2)
                return i;
        return -1;
    }

    /// <summary>switch the IQ recording off.</summary>
    public void StopIqRecording() { if (_iq is not null) StopIq(); }

    void IScannerSink.OnSamples(ReadOnlySpan<ComplexF> samples, long centerHz)
    {
        var iq = _iq;
        if (iq is null) return;
        // A different center means the radio has retuned away from the held tuning, so the take
        // ends rather than mixing two tunings into one file.
        if (centerHz != iq.Info.CenterFrequencyHz) { StopIq(); return; }
        iq.Owner.Write(iq, samples);
        if (!_host._memory.IsRunning) iq.Owner.Flush();
        // SamplesWritten is counted as four bytes a sample against roomBytes; reaching the room
        // stops the take and tells the host, which happens before the time check below.
        if (iq.SamplesWritten * 4L >= _iqRoomBytes)
        {
            StopIq();
            _host.NoteIqFull();
            return;
        }
        if (_iqEndsAt is { } at && _scanner is { } scanner && scanner.SignalTime >= at)
            StopIq();
    }

    /// <summary>tell the channels everyone in the house agreed on names for.</summary>
    public void RefreshNames()
    {
        _named = NamedChannels();
        Report(true);
    }

    public void SetSetting(string id, double value)
    {
        if (double.IsNaN(value)) return;
        var setting = _receiver.Capabilities.Settings.FirstOrDefault(candidate => candidate.Id == id);
        // Overload protection is not one of the radio's own settings, so it is accepted by id only
        // when this lane has a protection controller.
        var isProtection = id == "overloadProtection" && _protection is not null;
        if (setting is null && !isProtection) return;
        try
        {
            if (setting is null) { _protectionOn = value != 0; _host._memory.Remember(MemoryKey(id), _protectionOn ? 1 : 0); }
            else
            {
                var accepted = setting.Nearest(value);
                _receiver.SetSetting(id, accepted);
                // Settings that need confirmation are applied but not remembered, and Restore
                // likewise skips them.
                if (!setting.NeedsConfirmation) _host._memory.Remember(MemoryKey(id), accepted);
                if (setting == _gain) _protection!.SetWanted(ToDb(accepted), SignalTime);
            }
            // leaving or taking up overload protection: start again from the gain
            // that was asked for, and give it back to the receiver.
            if (_protection is not null && (setting is null || id == _gain.DisabledBy))
            {
                _protection.Reset(SignalTime);
                _receiver.SetSetting(_gain.Id, FromDb(_protection.WantedDb));
                _overloadedAt = null;
            }
        }
        catch (Exception ex)
        {
            _host.LogReceiverFailed(ex, Index + 1);
            // the capability list above said this was acceptable, so the radio saying
            // no is a fault: name it, in the lane, and plan the others again
            var problem = ProblemOf(ex);
            var cause = ex;
            _failed = true;
            _problem = problem;
            _failure = cause;
            // The lane is marked failed and stopped before the replan, so the replan sees it out
            // of service.
            StopScanning(false);
            _host.Conduct(() => _host.ReplanAfterFailure(this));
        }
        DescribeSettings();
        Report(true);
    }

    /// <summary>switch overload protection on, first taking gain control from the setting
    /// that holds it.</summary>
    public void ProtectFromOverload()
    {
        if (_protection is null) return;
        // Gain must be in charge before protection can act, so the setting that disables it is
        // switched off first.
        if (!_gainInCharge) SetSetting(_gain.DisabledBy ?? "", 0);
        SetSetting("overloadProtection", 1);
    }

    public void SetSampleRate(int sampleRateHz)
    {
        if (!_receiver.Capabilities.SampleRatesHz.Contains(sampleRateHz)) return;
        _receiver.SetSampleRate(sampleRateHz);
        _host._memory.Remember(MemoryKey(SampleRateKey), sampleRateHz);
    }

    /// <summary>put remembered values back (before Start).</summary>
    private void Restore()
    {
        _label = _host._memory.GetText(MemoryKey(LabelKey)) ?? string.Empty;
        // A lane is enabled unless a nonzero off value was remembered.
        _enabled = _host._memory.GetNumber(MemoryKey(OffKey)) is not { } off || off == 0d;
        // A remembered rate is used only if this radio still offers it.
        if (_host._memory.GetNumber(MemoryKey(SampleRateKey)) is { } remembered
            && _receiver.Capabilities.SampleRatesHz.Contains((int)remembered))
            _receiver.SetSampleRate((int)remembered);
        foreach (var setting in _receiver.Capabilities.Settings)
            if (!setting.NeedsConfirmation && _host._memory.GetNumber(MemoryKey(setting.Id)) is { } value
                && setting.IsValid(value))
                _receiver.SetSetting(setting.Id, value);
    }

    /// <summary>which channels of this radio's every tuning have a name, as one board per tuning.</summary>
    private bool[][] NamedChannels()
    {
        var names = _host._names;
        return _screens.Select(screen =>
            screen.Channels.Select(channel => names.ContainsKey(channel.FrequencyHz)).ToArray()).ToArray();
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _scanner?.Dispose();
        _receiver.Dispose();
        _wake.Dispose();
    }

    bool IScannerSink.IsOpenElsewhere(long frequencyHz)
    {
        var lanes = _host._lanes;
        for (var i = 0; i < lanes.Length; i++)
            if (!ReferenceEquals(lanes[i], this) && Array.IndexOf(lanes[i]._openFrequencies, frequencyHz) >= 0)
                return true;
        return false;
    }

    // samples lost on either side of the driver: the receiver overran its own
    // buffer, or our reads fell behind and it overwrote itself.
    private long SamplesLost => _receiver.SamplesLostByDevice + _receiver.SamplesLostInBuffer;

    private bool LostSince(int slot) => SamplesLost > _lostAtOpen[slot];

    private bool LostSince(Vfo vfo)
    {
        var slot = Array.IndexOf(_envelopeOf, vfo, 0, _open);
        return slot >= 0 && LostSince(slot);
    }

    void IScannerSink.OnActivated(Vfo vfo)
    {
        // the tuning the squelch opened on, so the display keeps showing the one
        // that heard it
        _heldScreen = _scanner?.CurrentScreen ?? -1;
        // The open-frequency list is replaced by a new array, never changed in place, so
        // IsOpenElsewhere on another lane reads a whole array, either the old one or the new one.
        var opened = new long[_openFrequencies.Length + 1];
        _openFrequencies.CopyTo(opened, 0);
        opened[^1] = vfo.FrequencyHz;
        _openFrequencies = opened;
        // When every envelope slot is taken, the call still counts as open and reaches the mixer,
        // but it gets no envelope and no recording.
        if (_open < _envelopes.Length)
        {
            _envelopeOf[_open] = vfo;
            var info = !_host._recordingOn || _host._recorder is null ? null : new RecordingInfo(
                _host._time.GetLocalNow(), vfo.FrequencyHz, _host._names.GetValueOrDefault(vfo.FrequencyHz),
                vfo.RangeName)
                {
                    Modulation = ModulationName(vfo.Modulation),
                    BandwidthHz = vfo.BandwidthHz,
                    Receiver = Index,
                    ReceiverName = _label,
                    CtcssHz = vfo.CtcssHz,
                    DcsCode = vfo.DcsCode,
                };
            _recordings[_open] = info is null ? null : _host._recorder!.Start(info);
            // a digital call keeps its raw audio and its IQ beside the recording,
            // each only when it was asked for
            var digital = info is not null && vfo.Modulation == Modulation.Nfm && _scanner is { Digital: true };
            _rawRecordings[_open] = digital && _scanner!.RawAudio
                ? _host._recorder!.StartRaw(info!, RecordingKind.Discriminator) : null;
            _iqRecordings[_open] = digital && _scanner!.RawIq
                ? _host._recorder!.StartRaw(info!, RecordingKind.ChannelIq) : null;
            _recorded[_open] = _recordings[_open] is { } handle ? Path.Combine(handle.Owner.Folder, handle.RelativePath) : null;
            _speechLength[_open] = 0;
            _speechSum[_open] = 0;
            _speechCount[_open] = 0;
            _startedAt[_open] = _host._time.GetLocalNow();
            // The lost-sample total at the start of the call, so LostSince tells whether anything
            // was dropped while this call was heard.
            _lostAtOpen[_open] = SamplesLost;
            _envelopes[_open++].Reset(vfo.FrequencyHz);
        }
        _mixerSink.OnActivated(vfo);
        Report(true);
    }

    void IScannerSink.OnReleased(Vfo vfo, ReleaseReason reason, TimeSpan signalTime)
    {
        _host._hub.SetProtocol(vfo.FrequencyHz, null);
        var opened = _openFrequencies;
        var index = Array.IndexOf(opened, vfo.FrequencyHz);
        if (index >= 0)
        {
            var remaining = new long[opened.Length - 1];
            Array.Copy(opened, 0, remaining, 0, index);
            Array.Copy(opened, index + 1, remaining, index, opened.Length - index - 1);
            _openFrequencies = remaining;
        }
        // the last call over: show where the search head is going again
        if (_scanner is { ActiveVfos.Count: <= 1 } && !_stays)
            _heldScreen = -1;
        var slot = Array.IndexOf(_envelopeOf, vfo, 0, _open);
        string? stored = null;
        float[]? heardSpeech = null;
        DateTimeOffset? storedAt = null;
        // anything the receiver dropped from this call while it was heard means
        // the stored file does not carry the whole of it: say so, on the row
        var dropped = slot >= 0 && LostSince(slot);
        // A steady carrier, known not to be a call, carries no Morse; with those and idle-only calls, all three
        // takes are discarded and nothing is noted as heard.
        var morseParts = reason == ReleaseReason.SteadyCarrier ? Array.Empty<MorseSpan>() : vfo.MorseParts;
        var morseStretches = (List<SpeechStretch>?)null;
        if (slot >= 0)
        {
            var keep = reason != ReleaseReason.SteadyCarrier && !vfo.HeardOnlyIdle;
            _recordings[slot]?.Owner.Stop(_recordings[slot]!, !keep);
            _rawRecordings[slot]?.Owner.Stop(_rawRecordings[slot]!, !keep);
            _iqRecordings[slot]?.Owner.Stop(_iqRecordings[slot]!, !keep);
            stored = keep ? _recorded[slot] : null;
            storedAt = _startedAt[slot];
            var saidIt = vfo.HeardVoice || !_host.CanTellSpeech;
            if (keep && morseParts.Count > 0)
            {
                var heard = _host._transcription is not null && _speech[slot] is { } spoken
                    ? spoken.AsSpan(0, _speechLength[slot]) : default;
                // When the call is not taken as voice, no Morse stretches are kept; otherwise,
                // when speech can be told, a stretch is kept only if talk was heard within it,
                // with the end extended by the speech detector's lag.
                morseStretches = !saidIt ? [] : [.. AroundMorse(morseParts, signalTime - vfo.ActivatedAt, heard)
                    .Where(stretch => !_host.CanTellSpeech || vfo.TalkedBetween(stretch.Start,
                        stretch.End + SpeechDetectorLag))];
            }
            else if (keep && saidIt && _host._transcription is not null && _speech[slot] is { } kept
                && _speechLength[slot] >= MinSpeechSamples)
                heardSpeech = kept.AsSpan(0, _speechLength[slot]).ToArray();
            // The released slot takes the contents of the last open slot, so slots 0.._open-1 stay
            // packed; the speech buffer is swapped rather than cleared so both buffers are reused.
            _open--;
            (_envelopes[slot], _envelopes[_open]) = (_envelopes[_open], _envelopes[slot]);
            (_envelopeOf[slot], _envelopeOf[_open]) = (_envelopeOf[_open], null);
            (_recordings[slot], _recordings[_open]) = (_recordings[_open], null);
            (_rawRecordings[slot], _rawRecordings[_open]) = (_rawRecordings[_open], null);
            (_iqRecordings[slot], _iqRecordings[_open]) = (_iqRecordings[_open], null);
            (_recorded[slot], _recorded[_open]) = (_recorded[_open], null);
            _startedAt[slot] = _startedAt[_open];
            _lostAtOpen[slot] = _lostAtOpen[_open];
            (_speech[slot], _speech[_open]) = (_speech[_open], _speech[slot]);
            _speechLength[slot] = _speechLength[_open];
            _speechLength[_open] = 0;
            _speechSum[slot] = _speechSum[_open];
            _speechSum[_open] = 0;
            _speechCount[slot] = _speechCount[_open];
            _speechCount[_open] = 0;
        }
        _mixerSink.OnReleased(vfo, reason, signalTime);
        if (reason != ReleaseReason.SteadyCarrier && !vfo.HeardOnlyIdle)
            _host.NoteHeard(vfo, Index, signalTime - vfo.ActivatedAt, stored, heardSpeech, storedAt,
                morseParts, morseStretches, dropped);
        Report(true);
    }

    private void KeepSpeech(int slot, ReadOnlySpan<float> audio)
    {
        float[] buffer = _speech[slot] ??= new float[MaxSpeechSamples];
        // kept at a lower rate: the mean of every _speechStep samples
        var length = _speechLength[slot];
        var count = _speechCount[slot];
        var sum = _speechSum[slot];
        // Samples past the buffer's end are dropped; a partial sum carries over to the next block
        // so averages span block edges. With a step of 4, samples 1,2,3,6 become one kept value of
        // 3.
        for (var i = 0; i < audio.Length && length < buffer.Length; i++)
        {
            sum += audio[i];
            if (++count != _speechStep) continue;
            buffer[length++] = sum / _speechStep;
            sum = 0;
            count = 0;
        }
        _speechLength[slot] = length;
        _speechSum[slot] = sum;
        _speechCount[slot] = count;
    }

    void IScannerSink.OnAudio(Vfo vfo, ReadOnlySpan<float> audio)
    {
        for (var i = 0; i < _open; i++)
        {
            if (!ReferenceEquals(_envelopeOf[i], vfo)) continue;
            _envelopes[i].Add(audio);
            if (_host._transcription is not null) KeepSpeech(i, audio);
            // A vfo has at most one slot, so the search stops at the first match.
            if (_recordings[i] is not { } channel) break;
            if (_host._recordingOn) channel.Owner.Write(channel, audio);
            else
            {
                // the switch went off mid-call: this take is kept as far as it
                // was taken
                channel.Owner.Stop(channel, false);
                _recordings[i] = null;
            }
            break;
        }
        _mixerSink.OnAudio(vfo, audio);
    }

    void IScannerSink.OnRawAudio(Vfo vfo, ReadOnlySpan<float> audio)
    {
        var stream = _host._rawStream;
        var chosen = stream is not null && stream.Lane == Index && stream.FrequencyHz == vfo.FrequencyHz;
        if (chosen) _host._rawSound?.OnMixed(audio);
        // and to its own speaker, when every receiver has one
        var shares = _host._rawShares;
        // With a speaker per receiver, each lane plays its own chosen frequency; otherwise only
        // the shared stream's choice goes to the first speaker.
        if (_host._rawPerReceiver)
        {
            var choices = _host._rawChoices;
            if (Index < choices.Length && Index < shares.Length && choices[Index] is { } own
                && own.FrequencyHz == vfo.FrequencyHz)
                shares[Index]?.OnMixed(audio);
        }
        else if (chosen && shares.Length > 0)
            shares[0]?.OnMixed(audio);
        for (var i = 0; i < _open; i++)
        {
            if (!ReferenceEquals(_envelopeOf[i], vfo)) continue;
            if (_rawRecordings[i] is not { } raw) break;
            // The take is written once more even when Keep has just stopped it, before the slot
            // drops it.
            _rawRecordings[i] = Keep(raw, vfo) ? raw : null;
            raw.Owner.Write(raw, audio);
            break;
        }
    }

    void IScannerSink.OnRawIq(Vfo vfo, ReadOnlySpan<ComplexF> samples)
    {
        for (var i = 0; i < _open; i++)
        {
            if (!ReferenceEquals(_envelopeOf[i], vfo)) continue;
            if (_iqRecordings[i] is not { } raw) break;
            _iqRecordings[i] = Keep(raw, vfo) ? raw : null;
            raw.Owner.Write(raw, samples);
            break;
        }
    }

    /// <summary>keep a take that is still rolling, or put it away.</summary>
    private bool Keep(RecordingHandle raw, Vfo vfo)
    {
        if (!_host._recordingOn)
        {
            raw.Owner.Stop(raw, false);
            return false;
        }
        // A raw take is confirmed once, as soon as the call's protocol has a name.
        if (!raw.IsConfirmed && ProtocolName(vfo.Protocol) is { } protocol)
            raw.Owner.Confirm(raw, raw.Info with { Protocol = protocol });
        return true;
    }

    public void SetRaw(bool audio, bool iq)
    {
        if (_scanner is null) return;
        _scanner.RawAudio = audio;
        _scanner.RawIq = iq;
    }

    public void SetSpeechOnly(bool on) => _mixerSink.SpeechOnly = on;

    /// <summary>tell the screen what a call turned out to be, and hand the name on.</summary>
    private string? TellProtocol(Vfo vfo)
    {
        var name = ProtocolName(vfo.Protocol);
        _host._hub.SetProtocol(vfo.FrequencyHz, name);
        return name;
    }

    public void SetDigital(bool on)
    {
        if (_scanner is not null)
            _scanner.Digital = on;
    }

    public void SetDecodeMorse(bool on)
    {
        if (_scanner is not null)
            _scanner.DecodeMorse = on;
    }

    void IScannerSink.OnSweepCompleted(TimeSpan signalTime)
    {
        // The sweep times form a ring: the count modulo its length picks the oldest entry to
        // overwrite.
        _sweepTimes[_sweepCount % _sweepTimes.Length] = signalTime;
        _sweepCount++;
        _protection?.SweepCompleted();
    }

    void IScannerSink.OnSetAside(long frequencyHz, bool setAside, SetAsideReason reason, float snrDb, TimeSpan signalTime)
    {
        if (setAside)
            _host.NoteSetAside(new SetAsideView(frequencyHz, _host._names.GetValueOrDefault(frequencyHz),
                    _scanner?.RangeNameOf(frequencyHz) ?? string.Empty, Index,
                    _host._time.GetLocalNow(), reason switch
                    {
                        SetAsideReason.NothingSaid => "nothingSaid",
                        SetAsideReason.NothingSent => "nothingSent",
                        SetAsideReason.KeepsOpening => "keepsOpening",
                        SetAsideReason.Comb => "comb",
                        _ => "steadyCarrier",
                    }), reason, snrDb, this);
        else
            _host.NoteLetIn(frequencyHz, this);
        Report(true);
    }

    public void SetAsideToo(long frequencyHz, SetAsideReason reason, float snrDb)
        => Enqueue(() => _scanner?.SetAsideToo(frequencyHz, reason, snrDb));

    public void ReadmitToo(long frequencyHz) => Enqueue(() => _scanner?.ReadmitToo(frequencyHz));

    void IScannerSink.OnLevelMeasured(int screenIndex, double peakDbfs)
    {
        _peakDbfs = Math.Max(_peakDbfs, peakDbfs);
        var gainSettling = false;
        if (_protection is not null && _protectionOn && _gainInCharge)
        {
            var now = SignalTime;  // one time for both readings
            gainSettling = _protection.IsSettling(now);
            // When the controller changes gain, the level is treated as settling so that the
            // change itself is not taken as overload.
            if (_protection.Measure(peakDbfs, now))
            {
                _receiver.SetSetting(_gain.Id, FromDb(_protection.AppliedDb));
                gainSettling = true;  // the change takes a moment to move the level
            }
        }
        var threshold = _host._options.OverloadProtection.ClippingDbfs;
        if (peakDbfs >= threshold && !gainSettling)
            _overloadedAt = SignalTime;
    }

    void IScannerSink.OnSpectrumMeasured(int screenIndex, ReadOnlySpan<float> snrDb)
        => _host._hub.PublishSpectrum(_firstScreen + screenIndex, snrDb);

    void IScannerSink.OnScreenMeasured(int screenIndex, ReadOnlySpan<float> snrDb)
    {
        if (_scanner is not { } scanner || screenIndex >= _flags.Length) return;
        // What is true of each channel, beside its level, for the chart: the flag board of the
        // screen is filled in place and handed to the frame with the levels.
        var flags = _flags[screenIndex];
        var channels = _screens[screenIndex].Channels;
        var named = screenIndex < _named.Length ? _named[screenIndex] : [];
        var forNow = _host._lockedForNowSorted;
        var open = _openFrequencies;
        for (var i = 0; i < flags.Length; i++)
        {
            var hz = channels[i].FrequencyHz;
            flags[i] = (scanner.IsLocked(hz)
                    ? Array.BinarySearch(forNow, hz) >= 0 ? ChannelFlags.LockedUntilRestart : ChannelFlags.Locked
                    : ChannelFlags.None)
                | (i < named.Length && named[i] ? ChannelFlags.Named : ChannelFlags.None)
                | (Array.IndexOf(open, hz) >= 0 ? ChannelFlags.Open : ChannelFlags.None)
                | (scanner.IsMuted(hz) ? ChannelFlags.Muted : ChannelFlags.None)
                | (scanner.IsAutoSkipped(hz) ? ChannelFlags.AutoSkipped : ChannelFlags.None)
                | (scanner.IsSetAside(hz) ? ChannelFlags.SetAside : ChannelFlags.None);
        }
        _host._hub.Publish(_firstScreen + screenIndex, (float)scanner.SquelchDb, snrDb, flags,
            staying: _heldScreen == screenIndex);
        _host.NoteMeasured(_firstScreen + screenIndex, this);
        Tick(SignalTime);
    }

    /// <summary>
    /// What runs on the signal's clock as the screens are measured: each second the data rate
    /// and the level shown; at the chart's pace how long a screen has been held, the open
    /// channels' envelopes and, on the lane that keeps the tick, the sharing of the screens,
    /// which of them nobody watches, and the waterfall's next row.
    /// </summary>
    private void Tick(TimeSpan now)
    {
        if (now - _lastRateTick >= TimeSpan.FromSeconds(1))
        {
            _lastRateTick = now;
            MeasureDataRate(now);
            _shownPeakDbfs = double.IsNegativeInfinity(_peakDbfs) ? null : Math.Round(_peakDbfs, 1);
            _peakDbfs = double.NegativeInfinity;
            Report(force: true);
        }
        var frame = TimeSpan.FromSeconds(1.0 / Math.Max(1, _host._chartFramesPerSecond));
        if (now - _lastTick < frame) return;
        var elapsed = _lastTick == TimeSpan.Zero ? TimeSpan.Zero : now - _lastTick;
        _lastTick = now;
        Volatile.Write(ref _heldForTicks, _heldScreen >= 0 ? _heldForTicks + elapsed.Ticks : 0);
        // Once more after the last channel closed, so the page clears its envelopes.
        if (_open > 0 || _envelopesShown)
        {
            _host._hub.PublishEnvelopes(Index, _envelopes, _open);
            _envelopesShown = _open > 0;
        }
        if (!_host.KeepsTheTick(this)) return;
        _host.Schedule();
        _host.SayWhatIsWatched();
        if (now - _lastRow < frame) return;
        _lastRow = now;
        _host._hub.PublishRow();
    }

    private void MeasureDataRate(TimeSpan signalTime)
    {
        var wall = _host._time.GetTimestamp();
        var elapsed = _host._time.GetElapsedTime(_rateWallMark, wall);
        var skipped = _receiver.SamplesSkipped;
        // Samples the receiver skipped count as covered time at the current rate, so skipping is
        // not read as falling behind; the rate is capped at 100.
        var covered = signalTime - _rateSignalMark
            + TimeSpan.FromSeconds((double)(skipped - _rateSkippedMark) / Math.Max(1, _receiver.SampleRateHz));
        if (_rateMarked && elapsed > TimeSpan.Zero && covered > TimeSpan.Zero)
            _dataRatePercent = (int)Math.Min(100, Math.Round(100d * covered / elapsed));
        if (_receiver.TimeWaitedForSamples is { } waited)
        {
            if (_rateMarked && elapsed > TimeSpan.Zero)
                _busyPercent = (int)Math.Clamp(Math.Round(
                    100d * (1 - (double)(waited.Ticks - _rateWaitedMark) / elapsed.Ticks)), 0, 100);
            _rateWaitedMark = waited.Ticks;
        }
        // the samples lost in this second, kept with the rest of the second
        // for the history
        var lostByDevice = _receiver.SamplesLostByDevice;
        var lostInBuffer = _receiver.SamplesLostInBuffer;
        // The first call only sets the marks; a second is recorded from the next call on.
        if (_rateMarked && elapsed > TimeSpan.Zero)
        {
            _lostByDeviceSecond = lostByDevice - _lostByDeviceMark;
            _lostInBufferSecond = lostInBuffer - _lostInBufferMark;
            lock (_secondsGate)
            {
                // A ring of seconds under the lock, read by CollectHistory from another thread.
                _seconds[_secondsWritten % _seconds.Length] = new Second(_host._time.GetLocalNow(),
                    _dataRatePercent, _busyPercent, _lostByDeviceSecond, _lostInBufferSecond, _open);
                _secondsWritten++;
            }
        }
        (_lostByDeviceMark, _lostInBufferMark) = (lostByDevice, lostInBuffer);
        (_rateSignalMark, _rateWallMark, _rateSkippedMark, _rateMarked) = (signalTime, wall, skipped, true);
    }

    /// <summary>the seconds of the last ten minutes, in order (the copy takes the lock).</summary>
    public void CollectHistory(List<ReceiverSecondView> into, DateTimeOffset now)
    {
        lock (_secondsGate)
        {
            var count = Math.Min(_secondsWritten, _seconds.Length);
            // Walked from the oldest still held to the newest; entries older than 600 seconds are
            // skipped.
            for (var i = _secondsWritten - count; i < _secondsWritten; i++)
            {
                var second = _seconds[i % _seconds.Length];
                if (now - second.At > TimeSpan.FromSeconds(HistorySeconds)) continue;
                into.Add(new ReceiverSecondView(Index, second.At, second.DataRatePercent, second.BusyPercent,
                    second.LostByDevice, second.LostInBuffer, second.OpenChannels));
            }
        }
    }
}
}
