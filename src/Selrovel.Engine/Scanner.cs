using System.Numerics;
using Selrovel.Devices;
using Selrovel.Dsp;

namespace Selrovel.Engine;

/// <summary>
/// Sweeps a plan of screens, finding activity and tuning audio to it.
/// </summary>
public sealed class Scanner : IDisposable
{
    /// <summary>
    /// Bands the usable fraction of a screen is split into for measuring what is
    /// behind a signal.
    /// </summary>
    private const int FloorBands = 64;

    /// <summary>
    /// Bands on each side of a band that sets the local noise floor.
    /// </summary>
    private const int FloorHalfWindow = 24;

    /// <summary>
    /// Stopband a channel's filter is designed for, relative to its passband.
    /// </summary>
    private const double ChannelAttenuationDb = 70;

    /// <summary>
    /// How rarely the noise alone may reach the level a channel opens at: once in
    /// this many measurements.
    /// </summary>
    private const double NoiseOdds = 1e9;

    /// <summary>How much stronger a set-aside channel has to come back to be let in again.</summary>
    private const float StrongerOverAsideDb = 6f;

    private readonly IReceiver _receiver;
    private readonly bool _ownsReceiver;
    private readonly ScannerSettings _settings;
    private TimeSpan? _autoSkip;
    private readonly IScannerSink _sink;
    private readonly ScreenContext[] _screens;
    private readonly TimeSpan[] _measuredAt;
    private readonly TimeSpan _measurementTime;
    private bool _cameLate;
    private readonly long[][][] _overlapsElsewhere;
    private readonly Channelizer _channelizer;
    private readonly ComplexF[] _hop;
    private readonly DcBlocker _dcBlocker;
    private readonly Selrovel.Dsp.NoiseBlanker _noiseBlanker;
    private readonly float[] _power;
    private readonly float[] _spectrumSum;
    private readonly double _minimumTransition;
    private readonly int _sampleRate;
    private readonly long _settleSamples;
    private int _screenIndex;
    private readonly bool[] _assigned;
    private bool _idle;
    private int _framesAccumulated;
    private float _peak;
    private long _samplesConsumed;
    private bool _completed;
    private readonly List<Vfo> _vfos = new();
    private readonly HashSet<long> _locked = new();
    private readonly Dictionary<long, TimeSpan> _skipped = new();
    private readonly Dictionary<long, (SetAsideReason Reason, float SnrDb)> _setAside = new();
    private readonly HashSet<long> _letIn = new();
    private IReadOnlySet<long> _kept = new HashSet<long>();
    private readonly HashSet<long> _muted = new();
    private bool _needsTune = true;

    public Scanner(IReceiver receiver, IReadOnlyList<Screen> plan, ScannerSettings settings, IScannerSink sink,
                   bool ownsReceiver = false)
    {
        ArgumentNullException.ThrowIfNull(receiver);
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(sink);
        if (plan.Count == 0)
            throw new ArgumentException("The scan plan has no screens.", nameof(plan));

        _receiver = receiver;
        _ownsReceiver = ownsReceiver;
        _settings = settings;
        _autoSkip = settings.AutoSkip;
        _sink = sink;
        _sampleRate = receiver.SampleRateHz;
        SquelchDb = settings.SquelchDb;
        CloseBelowDb = settings.CloseBelowDb;
        OneChannelPerTransmission = settings.OneChannelPerTransmission;
        Hysteresis = settings.Hysteresis;
        SidebandHysteresis = settings.SidebandHysteresis;
        DecodeMorse = settings.DecodeMorse;
        Digital = settings.Digital;
        RawAudio = settings.RawAudio;
        RawIq = settings.RawIq;

        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(settings.BinHz, nameof(settings));
        // The block is the next power of two giving bins no wider than the asked width, and never
        // fewer than 1024; at 2,048,000 Hz and 1000 Hz asked, 2048 bins of exactly 1000 Hz.
        int blockSize = (int)BitOperations.RoundUpToPowerOf2(
            (uint)Math.Max(1024d, Math.Ceiling(_sampleRate / settings.BinHz)));
        BinWidthHz = (double)_sampleRate / blockSize;

        // The overlap is a quarter block, so each block moves on by three quarters.
        _channelizer = new Channelizer(blockSize, blockSize / 4);
        _hop = new ComplexF[_channelizer.HopSize];
        _dcBlocker = new DcBlocker(_sampleRate, 0.05);
        _noiseBlanker = new Selrovel.Dsp.NoiseBlanker(_sampleRate, 15, 0.02);
        NoiseBlanker = settings.NoiseBlanker;
        _power = new float[blockSize];
        _spectrumSum = settings.SpectrumPointsPerChannel > 0 ? new float[blockSize] : [];
        // Rounded up so at least the full settle time is dropped after every tune.
        _settleSamples = (long)Math.Ceiling(receiver.Capabilities.RetuneSettleTime.TotalSeconds * _sampleRate);

        // Kaiser's estimate of the narrowest transition a filter as long as the
        // channelizer's overlap reaches at the designed stopband (2.285 · 2π).
        _minimumTransition = (ChannelAttenuationDb - 7.95) / (14.357078426905355 * (_channelizer.Overlap - 2));

        _screens = plan.Select(screen => new ScreenContext(screen, _sampleRate, blockSize,
            settings.DetectionFrames, settings.SpectrumPointsPerChannel, receiver.Capabilities.UsableFraction)).ToArray();
        _assigned = new bool[_screens.Length];
        // All screens start assigned, so a scanner sweeps the whole plan until AssignScreens
        // narrows it.
        Array.Fill(_assigned, true);
        _measuredAt = new TimeSpan[_screens.Length];
        // One measurement spans DetectionFrames hops of signal time; _cameLate compares gaps
        // between visits to 1.5 times this.
        _measurementTime = TimeSpan.FromSeconds((double)settings.DetectionFrames * _channelizer.HopSize / _sampleRate);
        _overlapsElsewhere = OverlapsElsewhere(plan);
    }

    public double SquelchDb { get; set; }

    public double CloseBelowDb { get; set; }

    public bool OneChannelPerTransmission { get; set; }

    public TimeSpan Hysteresis { get; set; }

    public bool NoiseBlanker { get; set; }

    public TimeSpan? SidebandHysteresis { get; set; }

    public bool DecodeMorse { get; set; }

    public bool Digital { get; set; }

    public bool RawAudio { get; set; }

    public bool RawIq { get; set; }

    public double BinWidthHz { get; }

    /// <summary>Time into the received signal, counted in samples read.</summary>
    public TimeSpan SignalTime => TimeSpan.FromSeconds((double)_samplesConsumed / _sampleRate);

    public IReadOnlyList<Vfo> ActiveVfos => _vfos;

    public bool IsCompleted => _completed;

    public void Lock(long frequencyHz)
    {
        _locked.Add(frequencyHz);
        Vfo? open = _vfos.Find(vfo => vfo.FrequencyHz == frequencyHz);
        if (open != null)
            Release(open, ReleaseReason.Locked);
        if (_setAside.Remove(frequencyHz, out var aside))
            _sink.OnSetAside(frequencyHz, false, aside.Reason, aside.SnrDb, SignalTime);
    }

    public string RangeNameOf(long frequencyHz)
    {
        foreach (ScreenContext screen in _screens)
        {
            foreach (ScanChannel channel in screen.Screen.Channels)
            {
                if (channel.FrequencyHz == frequencyHz)
                    return channel.RangeName;
            }
        }
        return string.Empty;
    }

    public void Unlock(long frequencyHz) => _locked.Remove(frequencyHz);

    public void SetAutoSkip(TimeSpan? limit) => _autoSkip = limit;

    /// <summary>
    /// Moves to the screen holding a frequency and holds a VFO on it, opening one
    /// squelched when none is there yet.
    /// </summary>
    public bool GoTo(long frequencyHz)
    {
        int screenIndex = ScreenOf(frequencyHz);
        if (screenIndex < 0)
            return false;
        if (_idle || screenIndex != _screenIndex)
            GoToScreen(screenIndex);

        ScreenContext screen = _screens[screenIndex];
        // When the retune cannot finish reading, the stream has ended and nothing is opened.
        if (_needsTune && !Retune(screen))
            return false;

        int channelIndex = IndexOf(screen, frequencyHz);
        Vfo? target = null;
        foreach (Vfo vfo in _vfos)
        {
            if (vfo.ChannelIndex == channelIndex)
                target = vfo;
        }
        if (target == null)
        {
            Activate(screen, channelIndex, 0, SignalTime);
            target = _vfos[^1];
            // A VFO opened here is backdated by the hysteresis so it starts quiet and therefore
            // squelched until a measurement lifts it.
            TimeSpan hysteresis = target.Modulation is Modulation.Lsb or Modulation.Usb or Modulation.Cw
                ? SidebandHysteresis ?? Hysteresis
                : Hysteresis;
            target.LastAboveSquelch = SignalTime - hysteresis;
            target.IsSquelched = true;
        }
        target.IsHeld = true;
        return true;
    }

    public int ScreenOf(long frequencyHz)
    {
        for (int screen = 0; screen < _screens.Length; screen++)
        {
            if (IndexOf(_screens[screen], frequencyHz) >= 0)
                return screen;
        }
        return -1;
    }

    private static int IndexOf(ScreenContext screen, long frequencyHz)
    {
        IReadOnlyList<ScanChannel> channels = screen.Screen.Channels;
        for (int channel = 0; channel < channels.Count; channel++)
        {
            if (channels[channel].FrequencyHz == frequencyHz)
                return channel;
        }
        return -1;
    }

    public bool SetHeld(long frequencyHz, bool held)
    {
        foreach (Vfo vfo in _vfos)
        {
            if (vfo.FrequencyHz != frequencyHz)
                continue;
            // Releasing a hold restarts the auto-skip clock, so a channel just let go is not
            // skipped at once.
            if (vfo.IsHeld && !held)
                vfo.AutoSkipFrom = SignalTime;
            vfo.IsHeld = held;
            return true;
        }
        return false;
    }

    public bool IsHeld(long frequencyHz)
    {
        foreach (Vfo vfo in _vfos)
        {
            if (vfo.FrequencyHz == frequencyHz)
                return vfo.IsHeld;
        }
        return false;
    }

    public bool IsLocked(long frequencyHz) => _locked.Contains(frequencyHz);

    public IReadOnlyCollection<long> LockedFrequencies => _locked;

    public bool IsMuted(long frequencyHz) => _muted.Contains(frequencyHz);

    public bool IsAutoSkipped(long frequencyHz) => _skipped.ContainsKey(frequencyHz);

    /// <summary>Skips every VFO that is not held.</summary>
    public void MoveOn()
    {
        // Backwards because Release removes from the list.
        for (int index = _vfos.Count - 1; index >= 0; index--)
        {
            Vfo vfo = _vfos[index];
            if (vfo.IsHeld)
                continue;
            _skipped[vfo.FrequencyHz] = SignalTime;
            Release(vfo, ReleaseReason.AutoSkipped);
        }
    }

    public bool IsSetAside(long frequencyHz) => _setAside.ContainsKey(frequencyHz);

    /// <summary>Sets a frequency aside because another scanner did.</summary>
    public void SetAsideToo(long frequencyHz, SetAsideReason reason, float snrDb)
    {
        if (Exempt(frequencyHz) || _setAside.ContainsKey(frequencyHz))
            return;
        _setAside[frequencyHz] = (reason, snrDb);
        Vfo? open = _vfos.Find(vfo => vfo.FrequencyHz == frequencyHz);
        if (open != null)
        {
            Release(open, reason switch
            {
                SetAsideReason.NothingSaid => ReleaseReason.NothingSaid,
                SetAsideReason.NothingSent => ReleaseReason.NothingSent,
                _ => ReleaseReason.SteadyCarrier,
            });
        }
    }

    public void ReadmitToo(long frequencyHz) => _setAside.Remove(frequencyHz);

    public void LetIn(long frequencyHz)
    {
        _letIn.Add(frequencyHz);
        if (_setAside.Remove(frequencyHz, out var aside))
            _sink.OnSetAside(frequencyHz, false, aside.Reason, aside.SnrDb, SignalTime);
    }

    public void Keep(IReadOnlySet<long> frequencies)
    {
        ArgumentNullException.ThrowIfNull(frequencies);
        // The set is kept by reference, so later changes to it by the caller change which
        // frequencies are exempt.
        _kept = frequencies;
        foreach (long frequencyHz in frequencies)
        {
            if (_setAside.Remove(frequencyHz, out var aside))
                _sink.OnSetAside(frequencyHz, false, aside.Reason, aside.SnrDb, SignalTime);
        }
    }

    private bool Exempt(long frequencyHz) => _letIn.Contains(frequencyHz) || _kept.Contains(frequencyHz);

    public void Mute(long frequencyHz) => SetMuted(frequencyHz, true);

    public void Unmute(long frequencyHz) => SetMuted(frequencyHz, false);

    public void RunFor(TimeSpan signalTime)
    {
        TimeSpan until = SignalTime + signalTime;
        while (SignalTime < until && !_completed)
            Step();
    }

    /// <summary>Reads and processes one hop of samples.</summary>
    public void Step()
    {
        if (!_receiver.IsStreaming)
            _receiver.Start();
        if (_idle)
        {
            // While idle, samples are still read and dropped so the receiver keeps streaming and
            // SignalTime keeps moving.
            ReadExactly(_hop);
            return;
        }

        ScreenContext screen = _screens[_screenIndex];
        if (_needsTune && !Retune(screen))
            return;
        if (!ReadExactly(_hop))
            return;

        _peak = Math.Max(_peak, PeakLevel.Of(_hop));
        _sink.OnSamples(_hop, screen.Screen.CenterHz);
        _dcBlocker.Process(_hop);
        if (NoiseBlanker)
            _noiseBlanker.Process(_hop);
        _channelizer.Process(_hop);

        foreach (Vfo vfo in _vfos)
        {
            // Every VFO is demodulated each hop, squelched ones too, so their filters and
            // detectors stay current; only the sinks are skipped.
            ReadOnlySpan<float> audio = vfo.Demodulate();
            if (audio.IsEmpty || vfo.IsSquelched)
                continue;
            _sink.OnAudio(vfo, audio);
            ReadOnlySpan<float> rawAudio = vfo.RawAudio;
            if (!rawAudio.IsEmpty)
                _sink.OnRawAudio(vfo, rawAudio);
            ReadOnlySpan<ComplexF> rawIq = vfo.RawIq;
            if (!rawIq.IsEmpty)
                _sink.OnRawIq(vfo, rawIq);
        }

        PowerSpectrum.FromUnwindowed(_channelizer.Spectrum, _power);
        screen.Accumulate(_power);
        for (int bin = 0; bin < _spectrumSum.Length; bin++)
            _spectrumSum[bin] += _power[bin];

        // Nothing is decided until a full measurement's worth of frames has been gathered.
        if (++_framesAccumulated != _settings.DetectionFrames)
            return;

        _framesAccumulated = 0;
        screen.FinishMeasurement();
        int screenIndex = _screenIndex;
        TimeSpan now = SignalTime;
        // A screen revisited after more than one and a half measurement times may have missed a
        // channel closing in between, so above-squelch runs restart.
        _cameLate = now - _measuredAt[screenIndex] > 1.5 * _measurementTime;
        _measuredAt[screenIndex] = now;
        _sink.OnLevelMeasured(screenIndex, PeakLevel.ToDbfs(_peak));
        _peak = 0;
        // Decide may release VFOs and advance the screen, but screenIndex was captured before, so
        // the sinks below still report the screen just measured.
        Decide(screen);
        _sink.OnScreenMeasured(screenIndex, screen.SnrDb);
        if (_spectrumSum.Length != 0)
        {
            if (screen.WantsSpectrum(SignalTime, _settings.SpectrumInterval))
            {
                _sink.OnSpectrumMeasured(screenIndex,
                    screen.MeasureSpectrum(_spectrumSum, _settings.DetectionFrames, SignalTime));
            }
            Array.Clear(_spectrumSum);
        }
    }

    public void Stop()
    {
        while (_vfos.Count > 0)
            Release(_vfos[^1], ReleaseReason.Stopped);
        _receiver.Stop();
        _needsTune = true;
    }

    public void Dispose()
    {
        if (_ownsReceiver)
            _receiver.Dispose();
    }

    private void SetMuted(long frequencyHz, bool muted)
    {
        if (muted)
            _muted.Add(frequencyHz);
        else
            _muted.Remove(frequencyHz);
        foreach (Vfo vfo in _vfos)
        {
            if (vfo.FrequencyHz == frequencyHz)
                vfo.IsMuted = muted;
        }
    }

    /// <summary>
    /// Tunes to a screen when the receiver is elsewhere, drops the samples read
    /// while it settles and primes the channelizer afresh.
    /// </summary>
    private bool Retune(ScreenContext screen)
    {
        // The first read always tunes, even if the receiver already reports this centre, so the
        // settle samples are dropped at least once.
        if (_receiver.CenterFrequencyHz != screen.Screen.CenterHz || _samplesConsumed == 0)
        {
            _receiver.Tune(screen.Screen.CenterHz);
            long toSettle = _settleSamples;
            while (toSettle > 0)
            {
                int count = (int)Math.Min(toSettle, _hop.Length);
                if (!ReadExactly(_hop.AsSpan(0, count)))
                    return false;
                toSettle -= count;
            }
        }

        // The channelizer is reset and primed with a fresh overlap every time, so no samples from
        // before a retune or a stop leak into the first block.
        _channelizer.Reset();
        Span<ComplexF> overlap = _hop.AsSpan(0, _channelizer.Overlap);
        if (!ReadExactly(overlap))
            return false;
        _dcBlocker.Process(overlap);
        if (NoiseBlanker)
            _noiseBlanker.Process(overlap);
        _channelizer.Prime(overlap);

        // Sums partly gathered before the retune are dropped so a measurement never mixes two
        // tunings.
        screen.ClearAccumulation();
        Array.Clear(_spectrumSum);
        _framesAccumulated = 0;
        _peak = 0;
        _needsTune = false;
        return true;
    }

    /// <summary>
    /// Updates the open VFOs from a finished measurement, closing or setting aside
    /// those that are done, then opens the strongest channels that qualify.
    /// </summary>
    private void Decide(ScreenContext screen)
    {
        TimeSpan now = SignalTime;
        ReadOnlySpan<float> snr = screen.SnrDb;
        // Carrier runs are updated before the VFO loop so IsSteadyCarrier sees this measurement.
        screen.NoteSteadyCarriers(snr, SquelchDb, (float)_settings.SteadyCarrierShare, now);

        // Walks backwards because Release removes the VFO from the list.
        for (int index = _vfos.Count - 1; index >= 0; index--)
        {
            Vfo vfo = _vfos[index];
            vfo.SnrDb = snr[vfo.ChannelIndex];
            vfo.PeakSnrDb = Math.Max(vfo.PeakSnrDb, vfo.SnrDb);
            vfo.LineShare = screen.LineShare(vfo.ChannelIndex);

            if (!vfo.IsHeld && !Exempt(vfo.FrequencyHz))
            {
                if (vfo.Modulation == Modulation.Cw)
                {
                    if (_settings.NoSpeechSkipAfter is TimeSpan silentFor && DecodeMorse
                        && !vfo.HeardMorse && now - vfo.ActivatedAt >= silentFor)
                    {
                        SetAside(vfo, SetAsideReason.NothingSent, ReleaseReason.NothingSent, now);
                        continue;
                    }
                }
                else if (vfo.Protocol is null)
                {
                    bool carrierCounts = _settings.VoiceDetector == null
                        || vfo.Modulation is Modulation.Nfm or Modulation.Wfm;
                    if (carrierCounts && IsSteadyCarrier(screen, vfo.ChannelIndex, now))
                    {
                        SetAside(vfo, SetAsideReason.SteadyCarrier, ReleaseReason.SteadyCarrier, now);
                        continue;
                    }
                    if (_settings.NoSpeechSkipAfter is TimeSpan quietFor && vfo.CanDetectVoice
                        && !vfo.HeardVoice && now - vfo.ActivatedAt >= quietFor)
                    {
                        SetAside(vfo, SetAsideReason.NothingSaid, ReleaseReason.NothingSaid, now);
                        continue;
                    }
                }
            }

            // An open VFO stays up down to the squelch less CloseBelowDb, but never below what the
            // noise alone reaches on that channel.
            if (vfo.SnrDb >= Math.Max(SquelchDb - CloseBelowDb, screen.NoiseReachesDb(vfo.ChannelIndex)))
                vfo.LastAboveSquelch = now;
            TimeSpan hysteresis = vfo.Modulation is Modulation.Lsb or Modulation.Usb or Modulation.Cw
                ? SidebandHysteresis ?? Hysteresis
                : Hysteresis;
            bool quiet = now - vfo.LastAboveSquelch >= hysteresis;
            // Only held VFOs are muted while quiet; unheld ones are released instead once quiet.
            vfo.IsSquelched = vfo.IsHeld && quiet;
            if (vfo.IsHeld)
                continue;

            // AutoSkipFrom is set when a hold is lifted in SetHeld, so the skip limit counts from
            // then; a held VFO never reaches here.
            if (_autoSkip is TimeSpan limit && now - vfo.AutoSkipFrom >= limit)
            {
                _skipped[vfo.FrequencyHz] = now;
                Release(vfo, ReleaseReason.AutoSkipped);
                continue;
            }
            if (!quiet)
                continue;

            if (SomethingSaidOn(vfo))
                screen.NoteTalk(vfo.ChannelIndex, now);
            // A closing counts towards keeps-opening only if it came soon after opening and
            // nothing was said; exempt channels are never set aside this way.
            bool keepsOpening = _settings.BriefOpeningsToSetAside is int openings
                && now - vfo.ActivatedAt <= _settings.BriefOpeningMax
                && NothingSaidOn(vfo) && !Exempt(vfo.FrequencyHz)
                && screen.NoteBriefClosing(vfo.ChannelIndex, now, openings, _settings.BriefOpeningsWithin);
            // Read before Release, since Release closes the VFO.
            float peakSnrDb = (float)vfo.PeakSnrDb;
            Release(vfo, ReleaseReason.SignalLost);
            if (keepsOpening)
            {
                _setAside[vfo.FrequencyHz] = (SetAsideReason.KeepsOpening, peakSnrDb);
                _sink.OnSetAside(vfo.FrequencyHz, true, SetAsideReason.KeepsOpening, peakSnrDb, now);
            }
        }

        // Runs after the VFO loop but before opening, so AboveSquelchSince below already includes
        // this measurement.
        screen.NoteAboveSquelch(snr, SquelchDb, now, _cameLate);

        bool waiting = false;
        ReadOnlySpan<int> order = screen.ChannelsByDescendingSnr();
        foreach (int channel in order)
        {
            long frequencyHz = screen.Screen.Channels[channel].FrequencyHz;
            // The order is strongest first, so the first channel below the squelch ends the
            // search; skipped channels are rearmed only on that path.
            if (snr[channel] < SquelchDb)
            {
                RearmQuietChannels(screen, snr);
                break;
            }

            if (_setAside.TryGetValue(frequencyHz, out var aside))
            {
                // A set-aside channel is let back in when it comes back StrongerOverAsideDb above
                // the level it was set aside at, or, for a steady carrier, once the carrier run
                // has ended.
                bool stronger = snr[channel] >= aside.SnrDb + StrongerOverAsideDb;
                bool carrierGone = aside.Reason == SetAsideReason.SteadyCarrier
                    && screen.SteadyCarrierSince(channel) == TimeSpan.MinValue;
                if (!stronger && !carrierGone)
                    continue;
                _setAside.Remove(frequencyHz);
                _sink.OnSetAside(frequencyHz, false, aside.Reason, aside.SnrDb, now);
            }

            if (_vfos.Count >= _settings.MaxVfos || _locked.Contains(frequencyHz) || _skipped.ContainsKey(frequencyHz)
                || IsOpen(channel) || snr[channel] < screen.NoiseReachesDb(channel) || screen.Yields(channel)
                || OverlapsSomethingOpenOrStronger(screen, channel) || OverlapsSomethingStrongerElsewhere(channel)
                || _sink.IsOpenElsewhere(frequencyHz))
                continue;
            if (_settings.AdjacentRejectionDb is double adjacentDb
                && screen.IsBesideSomethingStronger(channel, (float)adjacentDb))
                continue;
            if (screen.Screen.Channels[channel].BandwidthHz < _settings.NarrowChannelHz
                && BesideItsOwnTransmission(screen, channel))
                continue;
            // Measured against the strongest channel of the screen, so weak channels far below the
            // loudest signal are taken for its spurious products.
            if (_settings.GhostRejectionDb is double ghostDb && snr[order[0]] - snr[channel] >= ghostDb)
                continue;
            if (_settings.HalfRateImageRejectionDb is double halfRateDb
                && screen.IsHalfTheRateAwayFromSomethingStronger(channel, (float)halfRateDb))
                continue;
            if (_settings.MirrorImageRejectionDb is double mirrorDb
                && screen.IsAcrossTheCentreFromSomethingStronger(channel, (float)mirrorDb))
                continue;

            // Anything but Morse has to stay above the squelch for a while before it opens.
            if (screen.Screen.Channels[channel].Modulation != Modulation.Cw
                && now - screen.AboveSquelchSince(channel) < _settings.OpenAfter)
                waiting = true;
            else
                Activate(screen, channel, snr[channel], now);
        }

        // The scanner moves on only with nothing open, nothing waiting and StayOnScreen off.
        if (_vfos.Count == 0 && !waiting && !StayOnScreen)
            Advance();
    }

    private bool BesideItsOwnTransmission(ScreenContext screen, int channelIndex)
    {
        if (OneChannelPerTransmission && screen.Screen.Channels[channelIndex].Modulation == Modulation.Am)
        {
            // In one-channel-per-transmission AM, a channel that is not mostly carrier and sits
            // beside any stronger channel is taken for a sideband of it.
            return screen.LineShare(channelIndex) < _settings.CarrierShare
                && screen.IsBesideSomethingStronger(channelIndex, 0f);
        }
        return _settings.NarrowAdjacentRejectionDb is double narrowDb
            && screen.IsBesideSomethingStronger(channelIndex, (float)narrowDb);
    }

    private bool OverlapsSomethingOpenOrStronger(ScreenContext screen, int index)
    {
        foreach (int other in screen.Overlapping(index))
        {
            if (IsOpen(other))
                return true;
        }
        return screen.OverlapsSomethingStronger(index);
    }

    /// <summary>
    /// Whether a channel of another screen that overlaps this one is unmeasured,
    /// belongs to another signal or holds a stronger signal of its own.
    /// </summary>
    private bool OverlapsSomethingStrongerElsewhere(int channelIndex)
    {
        float level = _screens[_screenIndex].SnrDb[channelIndex];
        foreach (long entry in _overlapsElsewhere[_screenIndex][channelIndex])
        {
            // Entries pack screen index above 16 bits over channel index, so a screen may hold at
            // most 65536 channels.
            ScreenContext other = _screens[(int)(entry >> 16)];
            int channel = (int)(entry & 0xFFFF);
            // An unmeasured overlapping screen blocks opening, so a channel shared by two screens
            // is not opened before both have been looked at.
            if (!other.HasBeenMeasured || other.YieldsToAnother(channel))
                return true;
            if (!other.HoldsNothingOfItsOwn(channel) && other.SnrDb[channel] > level)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Per screen and channel, the channels of other screens it overlaps, each
    /// packed as screen index shifted 16 bits up over the channel index.
    /// </summary>
    private static long[][][] OverlapsElsewhere(IReadOnlyList<Screen> plan)
    {
        (double CenterHz, int ScreenIndex, int ChannelIndex)[] byFrequency = plan
            .SelectMany((screen, s) => screen.Channels.Select((channel, c) => (channel.OccupiedCenterHz, s, c)))
            .OrderBy(entry => entry.Item1)
            .ToArray();
        double widest = plan.SelectMany(screen => screen.Channels)
            .Select(channel => (double)channel.BandwidthHz)
            .DefaultIfEmpty(0.0)
            .Max();
        List<long>[][] found = plan
            .Select(screen => screen.Channels.Select(_ => new List<long>()).ToArray())
            .ToArray();

        // Sorted by frequency, only entries closer than the widest channel can overlap.
        for (int first = 0; first < byFrequency.Length; first++)
        {
            for (int second = first + 1;
                 second < byFrequency.Length && byFrequency[second].CenterHz - byFrequency[first].CenterHz < widest;
                 second++)
            {
                var (_, screenA, channelA) = byFrequency[first];
                var (_, screenB, channelB) = byFrequency[second];
                if (screenA == screenB || !Overlap(plan[screenA].Channels[channelA], plan[screenB].Channels[channelB]))
                    continue;
                // Both directions are recorded, since each pair is visited only once.
                found[screenA][channelA].Add(((long)screenB << 16) | (uint)channelB);
                found[screenB][channelB].Add(((long)screenA << 16) | (uint)channelA);
            }
        }
        return found.Select(screen => screen.Select(list => list.ToArray()).ToArray()).ToArray();
    }

    private static bool Overlap(ScanChannel one, ScanChannel other) =>
        one.FrequencyHz != other.FrequencyHz
        && Math.Abs(one.OccupiedCenterHz - other.OccupiedCenterHz) < (one.BandwidthHz + other.BandwidthHz) / 2.0;

    private bool IsOpen(int channelIndex)
    {
        foreach (Vfo vfo in _vfos)
        {
            if (vfo.ChannelIndex == channelIndex)
                return true;
        }
        return false;
    }

    /// <summary>Lets skipped channels back in once they go quiet or have been skipped long enough.</summary>
    private void RearmQuietChannels(ScreenContext screen, ReadOnlySpan<float> snr)
    {
        if (_skipped.Count == 0)
            return;
        IReadOnlyList<ScanChannel> channels = screen.Screen.Channels;
        for (int channel = 0; channel < snr.Length; channel++)
        {
            long frequencyHz = channels[channel].FrequencyHz;
            if (_skipped.TryGetValue(frequencyHz, out TimeSpan skippedAt)
                && (snr[channel] < SquelchDb || SignalTime - skippedAt >= _settings.SkippedFor))
                _skipped.Remove(frequencyHz);
        }
    }

    private void Activate(ScreenContext screen, int channelIndex, double snrDb, TimeSpan now)
    {
        ScanChannel channel = screen.Screen.Channels[channelIndex];
        // Frequencies and widths go to the channelizer as fractions of the sample rate; the
        // transition is half the width, but never narrower than the overlap allows.
        double width = (double)channel.BandwidthHz / _sampleRate;
        var spec = new ChannelSpec((channel.OccupiedCenterHz - screen.Screen.CenterHz) / _sampleRate, width,
            Math.Max(width / 2, _minimumTransition), ChannelAttenuationDb)
        {
            MinimumOutputRate = VfoAudioChain.MinimumChannelRateHz(channel.Modulation) / _sampleRate,
        };
        var vfo = new Vfo(channel, channelIndex, _channelizer.AddChannel(spec), _sampleRate, now,
            _settings.VoiceDetector, DecodeMorse, _cameLate, Digital, RawAudio, RawIq)
        {
            SnrDb = snrDb,
            PeakSnrDb = snrDb,
            IsMuted = _muted.Contains(channel.FrequencyHz),
        };
        _vfos.Add(vfo);
        _sink.OnActivated(vfo);
    }

    private bool IsSteadyCarrier(ScreenContext screen, int channelIndex, TimeSpan now)
    {
        if (_settings.SteadyCarrierSkipAfter is not TimeSpan after)
            return false;
        TimeSpan since = screen.SteadyCarrierSince(channelIndex);
        return since != TimeSpan.MinValue && now - since >= after;
    }

    private bool NothingSaidOn(Vfo vfo)
    {
        if (vfo.Protocol is not null)
            return false;
        if (vfo.Modulation == Modulation.Cw)
            return DecodeMorse && !vfo.HeardMorse;
        return vfo.CanDetectVoice && !vfo.HeardVoice;
    }

    private static bool SomethingSaidOn(Vfo vfo)
    {
        if (vfo.Protocol is not null)
            return true;
        return vfo.Modulation == Modulation.Cw ? vfo.HeardMorse : vfo.HeardVoice;
    }

    private void SetAside(Vfo vfo, SetAsideReason why, ReleaseReason release, TimeSpan now)
    {
        float snrDb = (float)Math.Max(vfo.PeakSnrDb, vfo.SnrDb);
        _setAside[vfo.FrequencyHz] = (why, snrDb);
        _sink.OnSetAside(vfo.FrequencyHz, true, why, snrDb, now);
        Release(vfo, release);
    }

    private void Release(Vfo vfo, ReleaseReason reason)
    {
        // The tap is removed first so the channelizer stops feeding this VFO before it is closed.
        _channelizer.RemoveChannel(vfo.Tap);
        _vfos.Remove(vfo);
        vfo.EndTransmission();
        _sink.OnReleased(vfo, reason, SignalTime);
        vfo.Close();
    }

    public int ScreenCount => _screens.Length;

    public int CurrentScreen => _screenIndex;

    public bool StayOnScreen { get; set; }

    public void GoToScreen(int index)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(index);
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(index, _screens.Length);
        // Every VFO is released before leaving, since taps belong to the current screen's tuning.
        while (_vfos.Count > 0)
            Release(_vfos[^1], ReleaseReason.MovedOn);
        _framesAccumulated = 0;
        // Clears the screen being left, so a partial measurement is not resumed on return.
        _screens[_screenIndex].ClearAccumulation();
        _screenIndex = index;
        _needsTune = true;
        _idle = false;
    }

    /// <summary>Sets which screens of the plan this scanner sweeps.</summary>
    public void AssignScreens(ReadOnlySpan<bool> assigned)
    {
        if (assigned.Length != _screens.Length)
            throw new ArgumentException("One flag per screen of the plan.", nameof(assigned));
        assigned.CopyTo(_assigned);

        if (_idle && assigned.Contains(true))
        {
            _idle = false;
            // Resumes at the first assigned screen, not where the scanner idled.
            _screenIndex = Array.IndexOf(_assigned, true);
            _needsTune = true;
            return;
        }
        if (!_idle && !_assigned[_screenIndex] && _vfos.Count == 0 && !StayOnScreen)
        {
            _framesAccumulated = 0;
            _screens[_screenIndex].ClearAccumulation();
            Advance();
        }
    }

    /// <summary>Moves to the next assigned screen, or idles when none is.</summary>
    private void Advance()
    {
        for (int step = 1; step <= _screens.Length; step++)
        {
            // Starts one past the current screen and wraps, so the current one is tried last;
            // wrapping to it or below counts as a finished sweep.
            int next = (_screenIndex + step) % _screens.Length;
            if (!_assigned[next])
                continue;
            if (next <= _screenIndex)
                _sink.OnSweepCompleted(SignalTime);
            _screenIndex = next;
            _needsTune = true;
            return;
        }
        // With no screen assigned, the scanner idles and only reads samples until AssignScreens
        // gives it one.
        _idle = true;
    }

    private bool ReadExactly(Span<ComplexF> destination)
    {
        int filled = 0;
        while (filled < destination.Length)
        {
            int read = _receiver.Read(destination[filled..]);
            // A read of zero is taken as the end of the stream; the scanner is marked completed
            // and the partly filled span is not counted.
            if (read == 0)
            {
                _completed = true;
                return false;
            }
            filled += read;
        }
        // Counted only on a full read, so SignalTime moves in whole spans.
        _samplesConsumed += destination.Length;
        return true;
    }

    /// <summary>
    /// Measurement state of one screen: channel levels against the local noise
    /// floor and which channel each signal belongs to.
    /// </summary>
    private sealed class ScreenContext
    {
        /// <summary>Closings remembered per channel for telling a channel that keeps opening.</summary>
        private const int MaxBriefOpenings = 8;

        /// <summary>Claimant of a channel whose signal belongs to no channel.</summary>
        private const int Beyond = -1;

        /// <summary>
        /// The fewest bins a channel needs for its signal extent to be measured.
        /// </summary>
        private const int FewestBinsToMeasure = 8;

        /// <summary>
        /// How far above the noise a bin has to be to count as part of a signal.
        /// </summary>
        private const float SignalBinAboveNoise = 4f;

        public ScreenContext(Screen screen, int sampleRate, int blockSize,
                             int detectionFrames, int spectrumPoints = 0, double usableFraction = 0.8)
        {
            _spectrumPoints = spectrumPoints;
            _peaks = new float[spectrumPoints * screen.Channels.Count];
            _spectrumDb = new float[spectrumPoints * screen.Channels.Count];
            Screen = screen;
            int count = screen.Channels.Count;

            _channelMeter = new ChannelPowerMeter(blockSize,
                [.. screen.Channels.Select(channel => new ChannelBand(
                    (channel.OccupiedCenterHz - screen.CenterHz) / sampleRate,
                    (double)channel.BandwidthHz / sampleRate))]);

            // The bands a screen's usable fraction is split into, for the floor
            // behind each channel.
            double bandWidth = usableFraction / FloorBands;
            _floorMeter = new ChannelPowerMeter(blockSize,
                [.. Enumerable.Range(0, FloorBands).Select(band =>
                    new ChannelBand(-usableFraction / 2 + (band + 0.5) * bandWidth, bandWidth))]);

            // How many bins go into a floor band's estimate over a measurement.
            double binsPerFloorBand = bandWidth * blockSize;
            _floorEstimator = new NoiseFloorEstimator(
                FloorBands, FloorHalfWindow, Math.Max(1, binsPerFloorBand * detectionFrames / 1.5));

            // Each channel is measured against the floor band it lies in, scaled by
            // its bin count over the band's.
            _floorBandOfChannel = new int[count];
            _floorScale = new float[count];
            _noiseReachesDb = new float[count];
            _aboveSince = new TimeSpan[count];
            Array.Fill(_aboveSince, TimeSpan.MinValue);
            _lineFrame = new float[count];
            _lineSum = new float[count];
            _lineShare = new float[count];
            _carrierSince = new TimeSpan[count];
            Array.Fill(_carrierSince, TimeSpan.MinValue);
            // Channels of the same width share a noise level, so it is worked out
            // once per width.
            Dictionary<int, float> levelOfWidth = [];
            for (int i = 0; i < count; i++)
            {
                // A channel centre outside the usable fraction is clamped to the first or last
                // floor band rather than indexing past the band array.
                int band = Math.Clamp(
                    (int)((((screen.Channels[i].OccupiedCenterHz - screen.CenterHz) / sampleRate)
                        + (usableFraction / 2)) / bandWidth), 0, FloorBands - 1);
                _floorBandOfChannel[i] = band;
                // Scales the band's noise by the ratio of bin counts; a channel of 40 bins in a
                // band of 80 gets half the band's noise.
                _floorScale[i] = (float)_channelMeter.BinCount(i) / _floorMeter.BinCount(band);
                // The level the noise alone reaches once in NoiseOdds over the
                // bins of a whole measurement.
                int detectionBins = (int)(_channelMeter.BinCount(i) * detectionFrames / 1.5f);
                // Keyed by the effective bin count, which equal-width channels share, so the
                // costly level is worked out once per width.
                if (!levelOfWidth.TryGetValue(detectionBins, out float reaches))
                    levelOfWidth[detectionBins] = reaches = (float)
                        NoiseLevel.ReachedOnceInDb(detectionBins, NoiseOdds);
                _noiseReachesDb[i] = reaches;
            }

            _channelFrame = new float[count];
            _channelSum = new float[count];
            _snrDb = new float[count];
            _order = new int[count];
            // Channels close enough to count as beside one another: no further apart
            // than a quarter more than half their widths together.
            _beside = Enumerable.Range(0, count).Select(i =>
                Enumerable.Range(0, count).Where(j =>
                    j != i && Math.Abs(screen.Channels[j].OccupiedCenterHz - screen.Channels[i].OccupiedCenterHz)
                        <= 1.25 * (screen.Channels[i].BandwidthHz + screen.Channels[j].BandwidthHz) / 2).ToArray()).ToArray();
            _overlapping = Enumerable.Range(0, count).Select(i =>
                Enumerable.Range(0, count).Where(j => j != i && Scanner.Overlap(screen.Channels[i], screen.Channels[j]))
                    .ToArray()).ToArray();
            _binHz = (double)sampleRate / blockSize;
            // Bins are accumulated only where two channels the screen serves overlap;
            // elsewhere there is nothing to judge between.
            bool anyOverlap = _overlapping.Any(others => others.Length != 0);
            // A screen with no overlapping channels never runs ClaimSignals, so it skips the
            // per-bin sum altogether.
            _binSum = anyOverlap ? new float[blockSize] : [];
            _windowFirst = new int[count];
            _windowCount = new int[count];
            _windowMiddle = new int[count];
            _apart = new int[count];
            _nearestHz = new double[count];
            _signalMiddleHz = new float[count];
            Array.Fill(_signalMiddleHz, float.NaN);
            _valley = new bool[count];
            // Each channel starts as its own claimant, so screens with no overlaps always read as
            // holding their own signals.
            _claimedBy = [.. Enumerable.Range(0, count)];
            for (int i = 0; i < count; i++)
            {
                if (_overlapping[i].Length == 0)
                    continue;
                ScanChannel channel = screen.Channels[i];
                double farthest = _overlapping[i].Max(j =>
                    Math.Abs(screen.Channels[j].OccupiedCenterHz - channel.OccupiedCenterHz));
                double nearest = _overlapping[i].Min(j =>
                    Math.Abs(screen.Channels[j].OccupiedCenterHz - channel.OccupiedCenterHz));
                // The window a channel's signal is looked for in: its own width and
                // three times its farthest overlapping neighbour on either side,
                // kept within the screen.
                double windowHalf = channel.BandwidthHz + 3 * farthest;
                int middle = (int)Math.Round((channel.OccupiedCenterHz - screen.CenterHz) / _binHz);
                int first = Math.Max(-blockSize / 2,
                    (int)Math.Round((channel.OccupiedCenterHz - windowHalf - screen.CenterHz) / _binHz));
                int last = Math.Min(blockSize / 2 - 1,
                    (int)Math.Round((channel.OccupiedCenterHz + windowHalf - screen.CenterHz) / _binHz));
                _windowFirst[i] = first;
                _windowCount[i] = last - first + 1;
                _windowMiddle[i] = middle - first;
                // How far the nearest overlapping channel is, in bins and in hertz.
                _apart[i] = Math.Max(1, (int)Math.Round(nearest / _binHz));
                _nearestHz[i] = nearest;
            }
            // Channels half the sample rate away from one another.
            _halfRateAway = Enumerable.Range(0, count).Select(i =>
                Enumerable.Range(0, count).Where(j => j != i
                    && Math.Abs(Math.Abs(screen.Channels[j].OccupiedCenterHz - screen.Channels[i].OccupiedCenterHz)
                        - sampleRate / 2.0) <= (screen.Channels[i].BandwidthHz + screen.Channels[j].BandwidthHz) / 4.0)
                    .ToArray()).ToArray();
            // Channels mirrored across the centre of the screen.
            _mirrorOf = Enumerable.Range(0, count).Select(i =>
                Enumerable.Range(0, count).Where(j => j != i
                    && Math.Abs((2 * screen.CenterHz) - screen.Channels[i].OccupiedCenterHz
                        - screen.Channels[j].OccupiedCenterHz) <= (screen.Channels[i].BandwidthHz + screen.Channels[j].BandwidthHz) / 4.0)
                    .ToArray()).ToArray();
            _floorFrame = new float[FloorBands];
            // One ring of closing times per channel.
            _briefClosings = new TimeSpan[count * MaxBriefOpenings];
            _briefClosingCount = new int[count];
            _talkedAt = new TimeSpan[count];
            Array.Fill(_talkedAt, TimeSpan.MinValue);
            _floorSum = new float[FloorBands];
            _floor = new float[FloorBands];
        }

        /// <summary>
        /// Whether this screen has finished a measurement of its own, so
        /// neighbouring screens can rely on its levels.
        /// </summary>
        public bool HasBeenMeasured { get; private set; }

        /// <summary>
        /// Whether an overlapping channel that holds its own signal is stronger than
        /// this one, or as strong and earlier in the screen.
        /// </summary>
        public bool OverlapsSomethingStronger(int channel)
        {
            foreach (int other in _overlapping[channel])
            {
                // A neighbour whose signal was claimed by this channel, or that sits at a valley,
                // holds nothing of its own and cannot outrank this one.
                if (_claimedBy[other] == channel || _valley[other])
                    continue;
                // Ties go to the lower index, so of two overlapping channels at the same level
                // exactly one gives way and one can open.
                if (_snrDb[other] > _snrDb[channel] || (_snrDb[other] == _snrDb[channel] && other < channel))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Whether a channel gives way: its signal belongs to another channel or to
        /// none, or it sits at a valley between signals.
        /// </summary>
        public bool Yields(int channel)
        {
            return _claimedBy[channel] != channel || _valley[channel];
        }

        /// <summary>
        /// Whether this channel's signal belongs to another channel.
        /// </summary>
        public bool YieldsToAnother(int channel) =>
            _claimedBy[channel] != channel && !(_claimedBy[channel] == Beyond);

        /// <summary>
        /// Whether this channel sits at a valley or its signal belongs to no channel.
        /// </summary>
        public bool HoldsNothingOfItsOwn(int channel) =>
            _valley[channel] || _claimedBy[channel] == Beyond;

        /// <summary>The channels whose bins are measured together with this one's.</summary>
        public int[] Overlapping(int channel) => _overlapping[channel];

        public Screen Screen { get; }

        /// <summary>
        /// Measured level above the screen's noise floor, in dB, per channel,
        /// from the frame the screen's last measurement was made.
        /// </summary>
        public ReadOnlySpan<float> SnrDb => _snrDb;

        /// <summary>
        /// How far below a channel's signal level its noise can still sit, at the
        /// stated odds.
        /// </summary>
        public float NoiseReachesDb(int channel) => _noiseReachesDb[channel];

        /// <summary>
        /// Fraction of a channel's excess power that is its own line — near 1 for
        /// a continuous carrier, near 0 for noise or speech.
        /// </summary>
        public float LineShare(int channel) => _lineShare[channel];

        /// <summary>
        /// When a channel's carrier-shaped signal began, or <see cref="TimeSpan.MinValue"/>
        /// when it is not one now.
        /// </summary>
        public TimeSpan SteadyCarrierSince(int channel) => _carrierSince[channel];

        /// <summary>
        /// Records which channels have a carrier-shaped signal across their passband
        /// right now, so <see cref="SteadyCarrierSince"/> reflects the whole stretch a
        /// measurement is made over.
        /// </summary>
        public void NoteSteadyCarriers(ReadOnlySpan<float> snr, double squelchDb, float share, TimeSpan now)
        {
            for (int channel = 0; channel < _carrierSince.Length; channel++)
            {
                if (snr[channel] < squelchDb || _lineShare[channel] < share)
                    _carrierSince[channel] = TimeSpan.MinValue;
                else if (_carrierSince[channel] == TimeSpan.MinValue)
                    _carrierSince[channel] = now;
            }
        }

        /// <summary>
        /// When a channel's above-squelch run of measurements began, or
        /// <see cref="TimeSpan.MinValue"/> when its last measurement did not
        /// reach the level.
        /// </summary>
        /// <remarks>
        /// A continuing run keeps its original beginning.
        /// </remarks>
        public TimeSpan AboveSquelchSince(int channel) => _aboveSince[channel];

        /// <summary>Records which channels' new measurements are above the squelch.</summary>
        /// <remarks>
        /// <paramref name="cameLate"/> starts every run again: a measurement that
        /// came late may have missed a channel dropping below the squelch in between.
        /// </remarks>
        public void NoteAboveSquelch(ReadOnlySpan<float> snr, double squelchDb, TimeSpan now, bool cameLate)
        {
            for (int channel = 0; channel < _aboveSince.Length; channel++)
            {
                if (snr[channel] < squelchDb)
                    _aboveSince[channel] = TimeSpan.MinValue;
                else if (cameLate || _aboveSince[channel] == TimeSpan.MinValue)
                    _aboveSince[channel] = now;
            }
        }

        public void ClearAccumulation()
        {
            Array.Clear(_channelSum);
            Array.Clear(_floorSum);
            Array.Clear(_lineSum);
            Array.Clear(_binSum);
            _frames = 0;
        }

        /// <summary>
        /// Adds one frame's bin powers to the measurement under way.
        /// </summary>
        public void Accumulate(ReadOnlySpan<float> power)
        {
            _channelMeter.Measure(power, _channelFrame);
            _channelMeter.MeasureLine(power, _lineFrame);
            _floorMeter.Measure(power, _floorFrame);

            for (int bin = 0; bin < _binSum.Length; bin++)
                _binSum[bin] += power[bin];
            for (int channel = 0; channel < _channelSum.Length; channel++)
            {
                _channelSum[channel] += _channelFrame[channel];
                _lineSum[channel] += _lineFrame[channel];
            }
            for (int band = 0; band < _floorSum.Length; band++)
                _floorSum[band] += _floorFrame[band];
            _frames++;
        }

        /// <summary>
        /// Closes the measurement under way, turning the accumulated sums into
        /// per-channel levels and judging whether anything stands where two
        /// channels overlap.
        /// </summary>
        public void FinishMeasurement()
        {
            // Divides by the frame count; FinishMeasurement runs only after Accumulate has been
            // called DetectionFrames times, so _frames is not zero there.
            for (int band = 0; band < _floorSum.Length; band++)
                _floorSum[band] /= _frames;
            _floorEstimator.Estimate(_floorSum, _floor);

            for (int channel = 0; channel < _channelSum.Length; channel++)
            {
                float noise = _floor[_floorBandOfChannel[channel]] * _floorScale[channel];
                float measuredPower = _channelSum[channel] / _frames;
                // Both sides are kept above 1e-20 so an empty channel or a zero floor gives a
                // large negative or finite level rather than an infinity or NaN from the
                // logarithm.
                _snrDb[channel] = 10 * MathF.Log10(
                    Math.Max(measuredPower, 1e-20f) / Math.Max(noise, 1e-20f));

                // The noise the line measurement picks up: at most four bins' worth
                // of the channel's floor.
                float lineNoise = noise
                    * Math.Min(4, _channelMeter.BinCount(channel)) / _channelMeter.BinCount(channel);
                float excess = measuredPower - noise;
                float lines = _lineSum[channel] / _frames - lineNoise;
                // With no excess over the noise the share is 0, so a channel at or below its floor
                // never reads as a carrier.
                _lineShare[channel] = excess > 0 ? Math.Clamp(lines / excess, 0f, 1f) : 0f;
            }

            if (_binSum.Length != 0)
                ClaimSignals();
            HasBeenMeasured = true;
            // Clearing here means the next Accumulate starts a fresh measurement; the finished
            // levels stay in _snrDb, _lineShare and the claim arrays.
            ClearAccumulation();
        }

        /// <summary>
        /// Decides, for each channel that overlaps another, where the signal in its
        /// window has its middle and which channel that signal belongs to.
        /// </summary>
        private void ClaimSignals()
        {
            // First find where each overlapping channel's signal has its middle.
            for (int claimant = 0; claimant < _claimedBy.Length; claimant++)
            {
                _claimedBy[claimant] = claimant;
                _valley[claimant] = false;
                _signalMiddleHz[claimant] = float.NaN;
                int claimantBins = _channelMeter.BinCount(claimant);
                if (_overlapping[claimant].Length == 0 || claimantBins < FewestBinsToMeasure)
                    continue;
                // The floor is per measurement-averaged channel, so it is turned into a per-bin
                // level over the summed frames, with the same 1.5 factor used for the detection
                // bin count, to compare against the raw bin sums.
                float noise = _floor[_floorBandOfChannel[claimant]] * _floorScale[claimant]
                    * 1.5f / claimantBins
                    * _frames;
                if (SignalExtent.Find(_binSum, _windowFirst[claimant], _windowCount[claimant],
                        _windowMiddle[claimant], SignalBinAboveNoise * noise, claimantBins / 2,
                        claimantBins / 4, _apart[claimant], out float middle, out bool atValley))
                {
                    _signalMiddleHz[claimant] = (float)(Screen.Channels[claimant].OccupiedCenterHz
                        + middle * _binHz);
                    _valley[claimant] = atValley;
                }
            }
            for (int claimant = 0; claimant < _claimedBy.Length; claimant++)
            {
                if (float.IsNaN(_signalMiddleHz[claimant]) || _valley[claimant])
                    continue;
                double distance = Math.Abs(_signalMiddleHz[claimant]
                    - Screen.Channels[claimant].OccupiedCenterHz);
                double nearer = distance;
                bool underAnotherPeak = false;
                foreach (int other in _overlapping[claimant])
                {
                    double channelApart = Math.Abs(
                        Screen.Channels[other].OccupiedCenterHz - Screen.Channels[claimant].OccupiedCenterHz);

                    // A signal whose middle is not clearly nearer the other channel
                    // stays with this one.
                    double apart = Math.Abs(_signalMiddleHz[claimant]
                        - Screen.Channels[other].OccupiedCenterHz);
                    // The quarter of the channel spacing is a margin: with channels 10 kHz apart,
                    // a middle 3 kHz from this one and 1 kHz from the other stays here, since 1 +
                    // 2.5 is not below 3.
                    if (apart + (channelApart / 4) >= distance)
                        continue;

                    if (_valley[other])
                    {
                        // The other channel sits at a valley between signals.
                        underAnotherPeak = true;
                    }
                    else if (apart < nearer)
                    {
                        // The signal goes to the channel its middle lies nearest.
                        nearer = apart;
                        _claimedBy[claimant] = other;
                    }
                }
                // A signal whose middle lies far from this channel and that no other
                // channel takes belongs to none.
                if (_claimedBy[claimant] == claimant && !underAnotherPeak
                    && distance > 0.75 * _nearestHz[claimant])
                    _claimedBy[claimant] = Beyond;
            }
        }

        /// <summary>
        /// Whether the per-channel spectrum is due for a refresh.
        /// </summary>
        public bool WantsSpectrum(TimeSpan now, TimeSpan interval) =>
            _spectrumAt == TimeSpan.MinValue || now - _spectrumAt >= interval;

        /// <summary>
        /// Takes the screen's spectra, <see cref="ScannerSettings.SpectrumPointsPerChannel"/>
        /// peaks per channel, in dB above the channel's estimated noise floor.
        /// </summary>
        public ReadOnlySpan<float> MeasureSpectrum(ReadOnlySpan<float> spectrumSum, int frames, TimeSpan now)
        {
            _channelMeter.MeasurePeaks(spectrumSum, _spectrumPoints, _peaks);

            for (int i = 0; i < _channelSum.Length; i++)
            {
                float noise = _floor[_floorBandOfChannel[i]] * _floorScale[i] * 1.5f / _channelMeter.BinCount(i);
                for (int p = 0; p < _spectrumPoints; p++)
                {
                    int k = i * _spectrumPoints + p;
                    _spectrumDb[k] = 10 * MathF.Log10(Math.Max(_peaks[k] / frames, 1e-20f) / Math.Max(noise, 1e-20f));
                }
            }

            _spectrumAt = now;
            return _spectrumDb;
        }

        /// <summary>
        /// Notes a brief closing, unless the channel talked within <paramref name="within"/>,
        /// and reports whether the last <paramref name="count"/> of them all came within
        /// <paramref name="within"/>.
        /// </summary>
        public bool NoteBriefClosing(int channel, TimeSpan now, int count, TimeSpan within)
        {
            if (_talkedAt[channel] != TimeSpan.MinValue && now - _talkedAt[channel] <= within)
                return false;
            // Clamped so a count of zero or below still keeps one slot, and a count above the ring
            // size cannot write into the next channel's slots.
            int keep = Math.Clamp(count, 1, MaxBriefOpenings);
            int slot = channel * MaxBriefOpenings + (_briefClosingCount[channel] % keep);
            _briefClosings[slot] = now;
            _briefClosingCount[channel]++;
            // Fewer closings than that many, since whatever talked last, cannot be busy.
            if (_briefClosingCount[channel] < keep)
                return false;
            // After the increment this index points at the oldest of the last keep closings in the
            // ring, so the check is whether all keep of them fell within the window.
            int fromBack = channel * MaxBriefOpenings + (_briefClosingCount[channel] % keep);
            return now - _briefClosings[fromBack] <= within;
        }

        /// <summary>Notes that something was said on a channel, so brief closings before it no longer count.</summary>
        public void NoteTalk(int channel, TimeSpan now)
        {
            _talkedAt[channel] = now;
            // Resetting the count means only brief closings after this talk can make the channel
            // count as one that keeps opening.
            _briefClosingCount[channel] = 0;
        }

        /// <summary>Whether any of this one's side channels stands at least this many decibels above it.</summary>
        public bool IsBesideSomethingStronger(int channel, float byDb)
        {
            foreach (int other in _beside[channel])
            {
                if (_snrDb[other] - _snrDb[channel] >= byDb)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Whether any channel half the sample rate away from this one stands at
        /// least <paramref name="byDb"/> above it.
        /// </summary>
        public bool IsHalfTheRateAwayFromSomethingStronger(int channel, float byDb)
        {
            foreach (int other in _halfRateAway[channel])
            {
                if (_snrDb[other] - _snrDb[channel] >= byDb)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Whether any channel whose frequency sits as far above the screen's centre as this one's does below it
        /// stands at least <paramref name="byDb"/> above it.
        /// </summary>
        public bool IsAcrossTheCentreFromSomethingStronger(int channel, float byDb)
        {
            foreach (int other in _mirrorOf[channel])
            {
                if (_snrDb[other] - _snrDb[channel] >= byDb)
                    return true;
            }
            return false;
        }

        /// <summary>The screen's channels, strongest first; equal levels keep their order.</summary>
        public ReadOnlySpan<int> ChannelsByDescendingSnr()
        {
            for (int i = 0; i < _order.Length; i++)
                _order[i] = i;
            for (int i = 1; i < _order.Length; i++)
            {
                int channel = _order[i];
                int place = i;
                // Strictly less keeps equal levels in channel order, which the ghost check relies
                // on for order[0] and OverlapsSomethingStronger mirrors by preferring the earlier
                // channel on ties.
                while (place > 0 && _snrDb[_order[place - 1]] < _snrDb[channel])
                {
                    _order[place] = _order[place - 1];
                    place--;
                }
                _order[place] = channel;
            }
            return _order;
        }

        private readonly ChannelPowerMeter _channelMeter;
        private readonly ChannelPowerMeter _floorMeter;
        private readonly NoiseFloorEstimator _floorEstimator;
        private readonly int[] _floorBandOfChannel;
        private readonly float[] _floorScale;
        private readonly TimeSpan[] _briefClosings;
        private readonly int[] _briefClosingCount;
        private readonly TimeSpan[] _talkedAt;
        private readonly float[] _channelFrame, _floorFrame;
        private readonly float[] _channelSum, _floorSum;
        private readonly float[] _floor;
        private readonly float[] _snrDb;
        private readonly float[] _noiseReachesDb;
        private readonly TimeSpan[] _aboveSince;
        private readonly float[] _lineFrame, _lineSum, _lineShare;
        private readonly TimeSpan[] _carrierSince;
        private readonly int[][] _beside;
        private readonly int[][] _halfRateAway;
        private readonly int[][] _mirrorOf;
        private readonly int[][] _overlapping;
        private readonly float[] _binSum;
        private readonly int[] _windowFirst, _windowCount, _windowMiddle, _apart;
        private readonly double[] _nearestHz;
        private readonly float[] _signalMiddleHz;
        private readonly bool[] _valley;
        private readonly int[] _claimedBy;
        private readonly double _binHz;
        private readonly int[] _order;
        private readonly int _spectrumPoints;
        private readonly float[] _peaks;
        private readonly float[] _spectrumDb;
        private int _frames;
        private TimeSpan _spectrumAt = TimeSpan.MinValue;
    }
}
