/*
 * Synthesizes complex IQ samples for an RfScene as a software receiver would deliver them. The
 * constructor turns each emitter into parallel per-emitter arrays of amplitude, phase step and
 * modulation parameters. Read sums every in-band, on-air emitter at each sample's signal time,
 * then layers impulses, noise, settle garbage, a half-rate image, IQ imbalance, DC offset,
 * clipping and quantization. Tune, SetSampleRate and SetSetting share that state with Read through
 * UpdateEmitterGeometry and UpdateFrontEnd. Scheduled faults fire from inside Read when signal
 * time reaches them. Start must come before Read, and the sample rate can only change while
 * stopped.
 */
using System.Numerics;
using Selrovel.Devices;
using Selrovel.Dsp;

namespace Selrovel.Simulation;

/// <summary>
/// A receiver with no hardware behind it.
///
/// It is a tuner and an ADC rather than a waveform generator: it computes its input on a fixed grid in
/// <i>signal time</i> — one that only moves with the samples it produces — so whether the consumer pulls
/// blocks early, late, in small bites, or not at all, the data is identical.
/// </summary>
public sealed class SimulatedReceiver : IReceiver
{
    /// <summary>
    /// Seeded from the capability defaults; UpdateFrontEnd reads "tunerAgc" and "gain" from it, and
    /// UpdateEmitterGeometry reads "ppm".
    /// </summary>
    private readonly Dictionary<string, double> _settings = new(StringComparer.Ordinal);
    /// <summary>
    /// Every per-emitter array below is indexed in step with this one; a zero or null entry
    /// switches that modulation off in Read.
    /// </summary>
    private readonly Emitter[] _emitters;
    private readonly double[] _amplitudes;
    /// <summary>
    /// Carrier phase per emitter, advanced by _phaseSteps on every sample, even when the emitter is
    /// off air or out of band, so its carrier stays continuous.
    /// </summary>
    private readonly double[] _phases;
    private readonly double[] _phaseSteps;
    private readonly bool[] _inBand;
    private readonly double[] _modulationIndex;
    private readonly double[] _toneRadiansPerSecond;
    private readonly double[] _subToneIndex;
    private readonly double[] _subToneRadiansPerSecond;
    private readonly ClipPhase?[] _clips;
    private readonly FskPhase?[] _fsk;
    private readonly double[] _dcsRadiansPerBit;
    /// <summary>
    /// A 24-entry running-phase table for each emitter with a DCS code, and an empty array for all
    /// others.
    /// </summary>
    private readonly double[][] _dcsPhase;
    private readonly double[] _amDepth;
    private readonly double[] _fadeDepthDb;
    private readonly double[] _fadeRadiansPerSecond;
    private readonly ImpulseNoise? _impulses;
    /// <summary>
    /// Per-axis sigma of the impulse bursts; it stays 0 when there are no impulses, which switches
    /// them off in Read.
    /// </summary>
    private readonly double _impulseSigma;
    /// <summary>
    /// Per-millisecond on/off gate for CW emitters, and null for all other emitters.
    /// </summary>
    private readonly float[]?[] _keying;
    private readonly ClipPhase?[] _amClips;
    private readonly RfScene _scene;
    private readonly ReceiverPersonality _personality;
    private readonly double _crystalErrorPpm;
    private readonly bool _hasFrontEnd;
    private readonly double _dcRe, _dcIm, _qFromI, _qFromQ;
    private readonly bool _imbalanced;
    private readonly double _adcHalfSteps;   // 0 when the personality has no ADC resolution: no quantization
    /// <summary>
    /// Relative amplitude of the half-rate image; _halfRateSign flips on every sample to produce
    /// it.
    /// </summary>
    private readonly double _halfRateGain;
    private double _internalSigma;
    private int _halfRateSign = 1;
    private double _gainFactor = 1.0;
    private readonly TimeSpan _settleTime;
    private double _noiseSigma;
    private double _totalNoiseSigma;     // what is actually added: the scene's plus the dongle's own
    /// <summary>
    /// Counts down the samples that are replaced with garbage after a retune.
    /// </summary>
    private long _settleSamplesLeft;
    private readonly bool _realTime;
    private readonly List<ReceiverFault> _faults;
    /// <summary>
    /// Signal time of the earliest pending fault in the sorted _faults list, or +∞ when none is
    /// left.
    /// </summary>
    private double _nextFaultAt = double.PositiveInfinity;
    private double _dropUntil = double.NegativeInfinity;
    private readonly TimeSpan _readTimeout;
    private readonly Action<TimeSpan> _wait;
    /// <summary>
    /// Current drop pattern: keep _dropKeep samples, then skip _dropLose samples; _dropCount counts
    /// the kept samples.
    /// </summary>
    private int _dropKeep;
    private int _dropLose;
    private int _dropCount;
    private long _lostByDevice;
    /// <summary>
    /// Number of Start calls that will still fail after an unplug fault.
    /// </summary>
    private int _failedRestartsLeft;

    /// <summary>Samples the stream dropped on purpose — simulated device loss, which a consumer's count of samples received cannot see.</summary>
    public long SamplesLostByDevice => Interlocked.Read(ref _lostByDevice);
    private readonly System.TimeProvider _time;
    /// <summary>
    /// Wall-clock start and signal seconds delivered since Start; real-time pacing compares the
    /// two.
    /// </summary>
    private long _startedAt;
    private double _pacedSeconds;
    private DeterministicRandom _random;
    private bool _disposed;
    /// <summary>
    /// Signal time is _timeBaseSeconds plus _samplesAtCurrentRate / SampleRateHz. Rate changes and
    /// drops fold time into the base so that the sum never jumps backward.
    /// </summary>
    private double _timeBaseSeconds;
    private long _samplesAtCurrentRate;

    public SimulatedReceiver(RfScene scene, SimulatedReceiverOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(scene);
        options ??= new SimulatedReceiverOptions();
        // Values from the personality take precedence over those in options, wherever the
        // personality supplies them.
        _personality = options.Personality ?? ReceiverPersonality.Ideal;
        _crystalErrorPpm = options.CrystalErrorPpm;
        Info = _personality.Info ?? options.Info;
        Capabilities = options.Capabilities with
        {
            TuningRange = _personality.TuningRange ?? options.Capabilities.TuningRange,
            SampleRatesHz = _personality.SampleRatesHz ?? options.Capabilities.SampleRatesHz,
            RetuneSettleTime = options.ReportedRetuneSettleTime ?? options.RetuneSettleTime,
            Settings = _personality.CreateSettings(),
            UsableFraction = _personality.UsableFraction
        };
        // Only settings the personality declares exist, and each one starts at its default.
        foreach (var setting in Capabilities.Settings) _settings[setting.Id] = setting.Default;
        // Without gain steps or internal noise, UpdateFrontEnd leaves the gain at 1 and adds no
        // noise of its own.
        _hasFrontEnd = _personality.GainStepsDb.Count > 0 || !double.IsNegativeInfinity(_personality.InternalNoiseDbfs);
        // A level in dBFS becomes an amplitude: -40 dBFS gives 0.01, placed at a fixed angle of
        // 0.7 rad.
        var offset = double.IsNegativeInfinity(_personality.DcOffsetDbfs) ? 0 : Math.Pow(10, _personality.DcOffsetDbfs / 20.0);
        (_dcRe, _dcIm) = (offset * Math.Cos(0.7), offset * Math.Sin(0.7));
        var gain = Math.Pow(10, _personality.IqGainImbalanceDb / 20.0);
        var phase = _personality.IqPhaseErrorDegrees * Math.PI / 180.0;
        (_qFromI, _qFromQ) = (gain * Math.Sin(phase), gain * Math.Cos(phase));
        _imbalanced = _personality.IqGainImbalanceDb != 0 || _personality.IqPhaseErrorDegrees != 0;
        // 8 bits gives (256 − 1) / 2 = 127.5 half steps on each side of zero.
        _adcHalfSteps = _personality.AdcBits > 0 ? (Math.Pow(2, _personality.AdcBits) - 1) / 2 : 0;
        _halfRateGain = double.IsNegativeInfinity(_personality.HalfRateImageDb) ? 0 : Math.Pow(10, _personality.HalfRateImageDb / 20);
        _scene = scene;
        _settleTime = options.RetuneSettleTime;
        _realTime = options.RealTime;
        // Sorted so that Read only ever needs to look at the head of the list.
        _faults = options.Faults.OrderBy(fault => fault.AtSeconds).ToList();
        _nextFaultAt = _faults.Count > 0 ? _faults[0].AtSeconds : double.PositiveInfinity;
        _readTimeout = options.ReadTimeout;
        _wait = options.Wait;
        _time = options.Time;
        // Validation uses Capabilities, which already carries the personality's ranges.
        ValidateFrequency(options.InitialCenterFrequencyHz, nameof(options));
        ValidateSampleRate(options.InitialSampleRateHz, nameof(options));
        CenterFrequencyHz = options.InitialCenterFrequencyHz;
        SampleRateHz = options.InitialSampleRateHz;

        _emitters = scene.Emitters.ToArray();
        // -20 dBFS gives an amplitude of 0.1.
        _amplitudes = _emitters.Select(emitter => Math.Pow(10, emitter.LevelDbfs / 20.0)).ToArray();
        _phases = new double[_emitters.Length];
        _phaseSteps = new double[_emitters.Length];
        _inBand = new bool[_emitters.Length];
        // The tone-FM index is deviation / tone: 2500 Hz over 1000 Hz swings the phase by ±2.5
        // rad.
        _modulationIndex = _emitters.Select(emitter => emitter is NfmEmitter { Audio: null } fm ? fm.DeviationHz / fm.ToneHz : 0).ToArray();
        _clips = _emitters.Select(emitter => emitter is NfmEmitter { Audio: { } clip } fm ? new ClipPhase(clip, fm.DeviationHz, fm.PreEmphasis) : null).ToArray();
        _amClips = _emitters.Select(emitter => emitter is AmEmitter { Audio: { } clip } ? new ClipPhase(clip, 0, false) : null).ToArray();
        _toneRadiansPerSecond = _emitters.Select(emitter => emitter is NfmEmitter fm ? 2 * Math.PI * fm.ToneHz : emitter is AmEmitter am ? 2 * Math.PI * am.ToneHz : 0).ToArray();
        // The subtone deviates by 0.15 of the main deviation, so its index is that fraction over
        // the tone frequency.
        _subToneIndex = _emitters.Select(emitter => emitter is NfmEmitter { CtcssHz: { } tone } fm ? 0.15 * fm.DeviationHz / tone : 0).ToArray();
        _subToneRadiansPerSecond = _emitters.Select(emitter => emitter is NfmEmitter { CtcssHz: { } tone } ? 2 * Math.PI * tone : 0).ToArray();
        _amDepth = _emitters.Select(emitter => emitter is AmEmitter am ? am.Depth : 0).ToArray();
        _fadeDepthDb = _emitters.Select(emitter => emitter.Fade?.DepthDb ?? 0).ToArray();
        // A fade with a period of 0 or less keeps a rate of 0, which switches the fade off.
        _fadeRadiansPerSecond = _emitters.Select(emitter => emitter.Fade is { PeriodSeconds: > 0 } fade ? 2 * Math.PI / fade.PeriodSeconds : 0).ToArray();
        _impulses = scene.Impulses;
        _impulseSigma = _impulses is { PerSecond: > 0, Samples: > 0 } impulses ? Math.Sqrt(Math.Pow(10, impulses.LevelDbfs / 10.0) / 2) : 0;
        _keying = _emitters.Select(emitter => emitter is CwEmitter cw ? Keying(cw) : null).ToArray();
        if (_emitters.Any(emitter => emitter is NfmEmitter fm && fm.CtcssHz.HasValue && fm.DcsCode.HasValue))
            throw new ArgumentException("An emitter carries a CTCSS tone or a DCS code, not both.", nameof(scene));
        _fsk = _emitters.Select<Emitter, FskPhase?>(emitter => emitter switch
        {
            FourLevelFskEmitter fsk => new FskPhase(fsk),
            TetraEmitter tetra => new FskPhase(tetra),
            _ => null
        }).ToArray();
        // Radians contributed per unit of the DCS table, with 134.4 used as the bit rate, as Read
        // does.
        _dcsRadiansPerBit = _emitters.Select(emitter => emitter is NfmEmitter { DcsCode: not null } fm ? 2 * Math.PI * 0.15 * fm.DeviationHz / 134.4 : 0).ToArray();
        _dcsPhase = _emitters.Select(emitter => emitter is NfmEmitter { DcsCode: { } code } fm ? DcsPhaseTable(code, fm.DcsInverted) : Array.Empty<double>()).ToArray();
        // A scene-seeded generator makes noise, impulses and settle garbage repeat exactly from
        // run to run.
        _random = new DeterministicRandom(scene.Seed);
        // Geometry goes first, to set the scene's noise sigma; UpdateFrontEnd then folds in the
        // gain and the internal noise.
        UpdateEmitterGeometry();
        UpdateFrontEnd();
    }

    public ReceiverInfo Info { get; }
    public ReceiverCapabilities Capabilities { get; }
    public bool IsStreaming { get; private set; }
    public long CenterFrequencyHz { get; private set; }
    public int SampleRateHz { get; private set; }
    public long SamplesRead { get; private set; }

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (IsStreaming) throw new InvalidOperationException("The receiver is already streaming.");
        // After an unplug, each Start throws until the configured number of failures is used up.
        if (_failedRestartsLeft > 0)
        {
            _failedRestartsLeft--;
            throw new IOException("The simulated receiver is unplugged: no such device.");
        }

        IsStreaming = true;
        // Only the pacing is reset; signal time, phases and noise state carry on from before.
        _pacedSeconds = 0;
        _startedAt = _time.GetTimestamp();
    }

    /// <summary>
    /// Clears only the flag, so a later Start resumes the same signal clock.
    /// </summary>
    public void Stop() => IsStreaming = false;

    /// <summary>Where the dongle's signal clock is — the time a read would be computed at.</summary>
    public double SignalSeconds => _timeBaseSeconds + _samplesAtCurrentRate / (double)SampleRateHz;

    /// <summary>
    /// Runs in the middle of a Read. A throw leaves the counters of that block unadvanced, and the
    /// fault is already removed from the list, so it never fires again.
    /// </summary>
    private void Happen(ReceiverFault fault)
    {
        switch (fault)
        {
            case UnplugFault unplug:
                _failedRestartsLeft = unplug.FailedRestarts;
                IsStreaming = false;
                throw new IOException("The simulated receiver has been unplugged.");

            // A stall at least as long as the read timeout behaves like a lost device: it waits
            // out the timeout, stops, and throws.
            case StallFault stall when TimeSpan.FromSeconds(stall.ForSeconds) >= _readTimeout:
                _wait(_readTimeout);
                IsStreaming = false;
                throw new IOException($"The simulated receiver sent no samples for {_readTimeout.TotalSeconds:0} seconds.");

            // A shorter stall only delays the caller; the samples are unchanged.
            case StallFault stall:
                _wait(TimeSpan.FromSeconds(stall.ForSeconds));
                return;

            case DropFault drop:
                // At 2.4 MHz with a period of 0.001 s, everyN is 2400; a fraction of 0.1 loses 240
                // and keeps 2160. The clamp always keeps at least one sample.
                var everyN = Math.Max(2, (int)Math.Round(SampleRateHz * drop.PeriodSeconds));
                _dropLose = Math.Clamp((int)Math.Round(everyN * drop.Fraction), 0, everyN - 1);
                _dropKeep = everyN - _dropLose;
                _dropCount = 0;
                _dropUntil = drop.AtSeconds + drop.ForSeconds;
                return;
        }
    }

    public void Tune(long centerFrequencyHz)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ValidateFrequency(centerFrequencyHz, nameof(centerFrequencyHz));
        CenterFrequencyHz = centerFrequencyHz;
        UpdateEmitterGeometry();
        // Settling starts only while streaming: 1 ms at 2.4 MHz gives 2400 garbage samples.
        if (IsStreaming) _settleSamplesLeft = (long)Math.Ceiling(_settleTime.TotalSeconds * SampleRateHz);
    }

    public void SetSampleRate(int sampleRateHz)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (IsStreaming) throw new InvalidOperationException("The sample rate can only be changed while the receiver is stopped.");
        ValidateSampleRate(sampleRateHz, nameof(sampleRateHz));
        // Banks the time already played at the old rate so signal time stays continuous: 2,400,000
        // samples at 2.4 MHz adds 1 s.
        _timeBaseSeconds += _samplesAtCurrentRate / (double)SampleRateHz;
        _samplesAtCurrentRate = 0;
        SampleRateHz = sampleRateHz;
        UpdateEmitterGeometry();
    }

    public int Read(Span<ComplexF> destination)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!IsStreaming) throw new InvalidOperationException("The receiver is not streaming.");

        for (var index = 0; index < destination.Length; index++)
        {
            double re = 0, im = 0;
            // Time comes from sample counts alone, never from the wall clock, so data does not
            // depend on when reads happen.
            var time = _timeBaseSeconds + (_samplesAtCurrentRate + index) / (double)SampleRateHz;

            // At most one fault fires per sample; a second fault at the same time fires on the
            // next sample.
            if (time >= _nextFaultAt)
            {
                var fault = _faults[0];
                _faults.RemoveAt(0);
                _nextFaultAt = _faults.Count > 0 ? _faults[0].AtSeconds : double.PositiveInfinity;
                Happen(fault);
            }

            // A congested link: keep everyN-_dropLose samples out of every everyN, and let the signal clock,
            // the phases, and the pacing debt all run past the lost ones.
            if (time < _dropUntil && _dropLose > 0 && ++_dropCount > _dropKeep)
            {
                _dropCount = 0;
                Interlocked.Add(ref _lostByDevice, _dropLose);
                _timeBaseSeconds += _dropLose / (double)SampleRateHz;
                _pacedSeconds += _dropLose / (double)SampleRateHz;
                for (var i = 0; i < _emitters.Length; i++) _phases[i] = WrapPhase(_phases[i] + _phaseSteps[i] * _dropLose);
                time = _timeBaseSeconds + (_samplesAtCurrentRate + index) / (double)SampleRateHz;
            }

            for (var i = 0; i < _emitters.Length; i++)
            {
                var phase = _phases[i];
                // The phase advances before the skip checks, so an emitter that comes back on air
                // resumes at the right carrier phase.
                _phases[i] = WrapPhase(phase + _phaseSteps[i]);
                if (!_inBand[i] || !IsOnAir(_emitters[i], time)) continue;
                if (_modulationIndex[i] != 0) phase += _modulationIndex[i] * Math.Sin(_toneRadiansPerSecond[i] * time);
                if (_clips[i] is { } clip) phase += clip.At(time);
                if (_fsk[i] is { } fsk) phase += fsk.At(time);
                if (_subToneIndex[i] != 0) phase += _subToneIndex[i] * Math.Sin(_subToneRadiansPerSecond[i] * time);
                if (_dcsRadiansPerBit[i] != 0)
                {
                    // At t = 0.1 s, bits = 13.44, so slot 13 is interpolated 0.44 of the way
                    // toward slot 14; the slot repeats every 23 bits.
                    var bits = time * 134.4;
                    var whole = Math.Floor(bits);
                    var table = _dcsPhase[i];
                    var slot = (int)(whole % 23);
                    phase += _dcsRadiansPerBit[i] * (table[slot] + (bits - whole) * (table[slot + 1] - table[slot]));
                }

                var amplitude = _amplitudes[i];
                if (_keying[i] is { } gate)
                {
                    // Time in milliseconds, taken modulo the gate length, is interpolated between
                    // entries; the last entry interpolates toward the first.
                    var position = time * 1000 % gate.Length;
                    var where = (int)position;
                    amplitude *= gate[where] + (position - where) * (gate[where + 1 == gate.Length ? 0 : where + 1] - gate[where]);
                }

                // A speech clip replaces the tone as the AM modulating signal.
                if (_amClips[i] is { } speech) amplitude *= 1 + _amDepth[i] * speech.LevelAt(time);
                else if (_amDepth[i] != 0) amplitude *= 1 + _amDepth[i] * Math.Cos(_toneRadiansPerSecond[i] * time);
                if (_fadeRadiansPerSecond[i] != 0)
                    amplitude *= Math.Pow(10, -_fadeDepthDb[i] * (1 - Math.Cos(_fadeRadiansPerSecond[i] * time)) / 40.0);
                var (sin, cos) = Math.SinCos(phase);
                re += amplitude * cos;
                im += amplitude * sin;
            }

            if (_impulseSigma > 0)
            {
                var position = time * _impulses!.PerSecond;
                // The fractional position over PerSecond is the time elapsed in the current
                // interval, and times the rate it becomes samples. The first Samples samples of
                // every interval carry a burst.
                if ((position - Math.Floor(position)) / _impulses.PerSecond * SampleRateHz < _impulses.Samples)
                {
                    var (a, b) = _random.NextGaussianPairFast();
                    re += _impulseSigma * a;
                    im += _impulseSigma * b;
                }
            }

            if (_settleSamplesLeft > 0)
            {
                _settleSamplesLeft--;
                // While settling, signal and noise are replaced by uniform values in [-0.9, 0.9]
                // on each axis, and the gain is ignored.
                re = _random.NextUnitInterval() * 1.8 - 0.9;
                im = _random.NextUnitInterval() * 1.8 - 0.9;
            }
            else
            {
                // The gain scales signal and impulses here; _totalNoiseSigma already includes the
                // gain.
                re *= _gainFactor;
                im *= _gainFactor;
                if (_totalNoiseSigma > 0)
                {
                    var (a, b) = _random.NextGaussianPairFast();
                    re += _totalNoiseSigma * a;
                    im += _totalNoiseSigma * b;
                }
            }

            if (_halfRateGain > 0)
            {
                // Alternately scaling by 1 + g and 1 − g adds g times the signal shifted by half
                // the sample rate.
                var scale = 1 + _halfRateGain * _halfRateSign;
                re *= scale;
                im *= scale;
                _halfRateSign = -_halfRateSign;
            }

            if (_imbalanced) im = _qFromI * re + _qFromQ * im;
            re += _dcRe;
            im += _dcIm;
            // Clamped to full scale before quantization, so the rounding stays within its grid.
            re = Math.Clamp(re, -1, 1);
            im = Math.Clamp(im, -1, 1);
            if (_adcHalfSteps > 0)
            {
                // With 127.5 half steps, 0.5 maps to 191.25, rounds to 191, and reads back as (191
                // − 127.5) / 127.5 ≈ 0.498.
                re = (Math.Round(re * _adcHalfSteps + _adcHalfSteps) - _adcHalfSteps) / _adcHalfSteps;
                im = (Math.Round(im * _adcHalfSteps + _adcHalfSteps) - _adcHalfSteps) / _adcHalfSteps;
            }
            destination[index] = new ComplexF((float)re, (float)im);
        }

        // The counters advance only after the whole block has been written.
        _samplesAtCurrentRate += destination.Length;
        SamplesRead += destination.Length;
        if (_realTime)
        {
            _pacedSeconds += destination.Length / (double)SampleRateHz;
            // Waits only while signal time is more than 1 ms ahead of the wall clock; a consumer
            // that falls behind is never slowed further.
            var wait = TimeSpan.FromSeconds(_pacedSeconds) - _time.GetElapsedTime(_startedAt);
            if (wait > TimeSpan.FromMilliseconds(1)) _wait(wait);
        }
        return destination.Length;
    }

    /// <summary>A CW emitter's gate, one entry per millisecond of a period, the way a real dongle's timer sees it.</summary>
    private static float[] Keying(CwEmitter cw)
    {
        // A period of 1.2 s gives 1200 entries, and never fewer than 1.
        var milliseconds = Math.Max(1, (int)Math.Round(cw.PeriodSeconds * 1000));
        var gate = new float[milliseconds];
        for (var index = 0; index < milliseconds; index++)
            gate[index] = (float)cw.KeyAt(index / 1000.0);
        return gate;
    }

    /// <summary>A DCS code's own phase: the running sum of its 23 bits at ±1, less their mean, so that a whole word adds no drift.</summary>
    private static double[] DcsPhaseTable(int code, bool inverted)
    {
        var word = DcsCode.Word(code);
        var ones = System.Numerics.BitOperations.PopCount(word);
        var sign = inverted ? -1 : +1;
        // The sum of the ±1 bits is sign·(2·ones − 23); subtracting its mean per bit makes
        // table[23] return to 0. For example, 12 ones gives a mean of 1/23.
        var mean = sign * (2.0 * ones - 23) / 23;
        var table = new double[24];
        for (var bit = 0; bit < 23; bit++) table[bit + 1] = table[bit] + sign * (((word >> bit) & 1) != 0 ? 1 : -1) - mean;
        return table;
    }

    public double GetSetting(string id)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Reads the stored value, which starts at the default for each declared setting.
        if (!_settings.TryGetValue(id, out var value))
            throw new ArgumentException($"This receiver has no setting '{id}'.", nameof(id));
        return value;
    }

    public void SetSetting(string id, double value)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        var setting = Capabilities.Settings.FirstOrDefault(candidate => candidate.Id == id)
            ?? throw new ArgumentException($"This receiver has no setting '{id}'.", nameof(id));
        // The value must pass the setting's own validity check before it is stored.
        if (!setting.IsValid(value)) throw new ArgumentOutOfRangeException(nameof(value), value, $"Not a value that '{id}' allows.");
        _settings[id] = value;
        // The front end goes first for the gain; geometry follows so that a new "ppm" moves the
        // tuner.
        UpdateFrontEnd();
        UpdateEmitterGeometry();
    }

    public void Dispose()
    {
        // Only the flags change; any later call except Stop throws ObjectDisposedException.
        IsStreaming = false;
        _disposed = true;
    }

    /// <summary>
    /// Settings become physics, not just a remembered value: the chosen gain, against the dongle's reference gain,
    /// scales the signal and the scene's noise, over a noise floor of the dongle's own that does not rise with gain.
    /// With the tuner's AGC on, the reference gain is used.
    /// </summary>
    private void UpdateFrontEnd()
    {
        if (!_hasFrontEnd) return;
        var agcOn = _settings.TryGetValue("tunerAgc", out var on) && on != 0;
        // With AGC on, or no "gain" setting, the reference gain is used, giving a factor of 1. A
        // gain of 30 dB against a reference of 40 dB gives 10^-0.5 ≈ 0.316.
        var gainDb = !agcOn && _settings.TryGetValue("gain", out var gain)
            ? gain
            : _personality.ReferenceGainDb;
        _gainFactor = Math.Pow(10, (gainDb - _personality.ReferenceGainDb) / 20.0);
        _internalSigma = double.IsNegativeInfinity(_personality.InternalNoiseDbfs)
            ? 0 : Math.Sqrt(Math.Pow(10, _personality.InternalNoiseDbfs / 10.0) / 2);
        UpdateNoise();
    }

    private void UpdateNoise()
    {
        // Noise powers add: the scene's noise is scaled by the gain, while the internal floor is
        // not.
        _totalNoiseSigma = Math.Sqrt(_noiseSigma * _noiseSigma * _gainFactor * _gainFactor + _internalSigma * _internalSigma);
    }

    /// <summary>
    /// Recompute what changes with the tuned frequency, the sample rate, or a layered setting: what falls inside
    /// the band, each emitter's phase step, the noise floor at the tuned frequency, and the ppm error, which moves
    /// where the tuner sits.
    /// </summary>
    private void UpdateEmitterGeometry()
    {
        var floor = _scene.NoisePowerDbfs;
        // When bands overlap, the last band that contains the centre frequency sets the floor.
        if (_scene.NoiseProfile is { } profile)
            foreach (var band in profile)
                if (CenterFrequencyHz >= band.StartHz && CenterFrequencyHz <= band.EndHz)
                    floor = band.NoisePowerDbfs;
        _noiseSigma = double.IsNegativeInfinity(floor) ? 0 : Math.Sqrt(Math.Pow(10, floor / 10.0) / 2);
        UpdateNoise();
        // The setting counteracts the crystal error, so setting "ppm" equal to the crystal error
        // leaves the tuner exact.
        var ppm = _crystalErrorPpm - (_settings.TryGetValue("ppm", out var setting) ? setting : 0);
        // The tuner sits where its crystal puts it; the emitters are radio stations,
        // whose error is their own and already part of what the tuner hears.
        var reported = CenterFrequencyHz * (1 + ppm * 1e-6);
        var nyquist = SampleRateHz / 2.0;
        for (var i = 0; i < _emitters.Length; i++)
        {
            var offset = _emitters[i].FrequencyHz - reported;
            // An emitter is heard only within ±half the sample rate of the tuner.
            _inBand[i] = Math.Abs(offset) < nyquist;
            // Radians per sample of the emitter's baseband offset.
            _phaseSteps[i] = 2 * Math.PI * offset / SampleRateHz;
        }
    }

    private static bool IsOnAir(Emitter emitter, double time)
    {
        if (emitter.Schedule is null) return true;
        // With a repeat period, the schedule is read modulo that period.
        if (emitter.RepeatSeconds is > 0) time %= emitter.RepeatSeconds.Value;
        foreach (var period in emitter.Schedule)
            if (time >= period.StartSeconds && time < period.EndSeconds) return true;
        return false;
    }

    private static double WrapPhase(double phase)
    {
        // Adds or subtracts a single turn.
        if (phase > Math.PI) return phase - 2 * Math.PI;
        if (phase < -Math.PI) return phase + 2 * Math.PI;
        return phase;
    }

    private void ValidateFrequency(long frequencyHz, string parameterName)
    {
        // Checks against the tuning range in Capabilities, which may come from the personality.
        if (!Capabilities.TuningRange.Contains(frequencyHz))
            throw new ArgumentOutOfRangeException(parameterName, frequencyHz, $"Frequency must be within {Capabilities.TuningRange.MinHz}–{Capabilities.TuningRange.MaxHz} Hz.");
    }

    private void ValidateSampleRate(int sampleRateHz, string parameterName)
    {
        if (!Capabilities.SampleRatesHz.Contains(sampleRateHz))
            throw new ArgumentOutOfRangeException(parameterName, sampleRateHz, "The sample rate is not supported by this receiver.");
    }

    /// <summary>A voice clip's contribution to a radio's instantaneous phase, and its level, as the signal clock reads it.</summary>
    private sealed class ClipPhase
    {
        private const double PreEmphasisSeconds = 530e-6;

        private readonly double[] _audio;
        private readonly double[] _phase;
        private readonly double _rate;

        public ClipPhase(AudioClip clip, double deviationHz, bool preEmphasis)
        {
            // LevelAt interpolates toward the next sample, so at least two samples are required.
            if (clip.Samples.Count < 2 || clip.SampleRate <= 0)
                throw new ArgumentException("An audio clip needs samples and a sample rate.", nameof(clip));
            _rate = clip.SampleRate;
            _audio = clip.Samples.Select(sample => (double)sample).ToArray();
            if (preEmphasis)
            {
                // 6 dB/octave pre-emphasis with a 530 µs time constant: the emphasis a transmitter puts on FM speech,
                // which a receiver's de-emphasis then takes back off.
                var previous = _audio[^1];
                for (var index = 0; index < _audio.Length; index++)
                {
                    var sample = _audio[index];
                    // A first-difference boost scaled by τ·rate: at 48 kHz that factor is 530e-6 ×
                    // 48000 = 25.44.
                    _audio[index] = sample + PreEmphasisSeconds * _rate * (sample - previous);
                    previous = sample;
                }
            }
            var mean = _audio.Average();
            var peak = _audio.Max(sample => Math.Abs(sample - mean));
            _phase = new double[_audio.Length + 1];
            for (var index = 0; index < _audio.Length; index++)
            {
                // After removing DC and normalizing to unit peak, each sample times the deviation
                // is an instantaneous frequency, integrated into _phase.
                _audio[index] = peak > 0 ? (_audio[index] - mean) / peak : 0;
                _phase[index + 1] = _phase[index] + 2 * Math.PI * deviationHz * _audio[index] / _rate;
            }
        }

        /// <summary>The recording's normalized level (DC-removed, unit peak) at a moment, wrapped the way the clip loops.</summary>
        public double LevelAt(double time)
        {
            // Position in samples, wrapped over the clip length; the last sample interpolates
            // toward the first.
            var position = time * _rate % _audio.Length;
            var index = (int)position;
            var next = _audio[(index + 1) % _audio.Length];
            return _audio[index] + (position - index) * (next - _audio[index]);
        }

        public double At(double time)
        {
            // Reads the integrated phase, interpolated within one pass of the clip.
            var position = time * _rate % _audio.Length;
            var index = (int)position;
            return _phase[index] + (position - index) * (_phase[index + 1] - _phase[index]);
        }
    }

    /// <summary>A symbol emitter's contribution to the instantaneous phase, integrated from its waveform's frequency and looped over its symbols.</summary>
    private sealed class FskPhase
    {
        /// <summary>Points a symbol at which the waveform's frequency is computed.</summary>
        private const int PointsPerSymbol = 32;

        private readonly double[] _phase;
        private readonly double _rate;
        private readonly double _perPeriod;

        public FskPhase(FourLevelFskEmitter emitter) : this(
            emitter.Symbols, emitter.SymbolRate,
            thrice => Dsp.Digital.FourLevelFskWaveform.Frequency(thrice, emitter.SymbolRate, PointsPerSymbol * emitter.SymbolRate,
                emitter.OuterDeviationHz, 0, 0.2))
        { }

        /// <summary>
        /// The rate 576,000 equals PointsPerSymbol × 18,000, one frequency point per table step.
        /// </summary>
        public FskPhase(TetraEmitter emitter) : this(
            emitter.Symbols, 18_000, // pi/4-DQPSK at 18 kbaud
            thrice => Dsp.Digital.Tetra.TetraWaveform.Frequency(thrice, 576_000, 0.35)[256..])
        { }

        private FskPhase(IReadOnlyList<sbyte> symbols, int symbolRate, Func<sbyte[], float[]> frequency)
        {
            if (symbols.Count == 0 || symbolRate <= 0) throw new ArgumentException("A symbol emitter needs symbols and a symbol rate.", nameof(symbols));
            _rate = PointsPerSymbol * (double)symbolRate;
            var trained = symbols.Count;
            var thrice = new sbyte[3 * trained];
            // The symbols are repeated three times so that the middle copy sees its own neighbours
            // on both sides, as it would when looping.
            for (var index = 0; index < thrice.Length; index++) thrice[index] = symbols[index % trained];
            var offsets = frequency(thrice);
            var perPeriod = trained * PointsPerSymbol;
            _phase = new double[perPeriod + 1];
            // Only the middle third of the offsets is integrated, one symbol period starting at
            // perPeriod.
            for (var index = 0; index < perPeriod; index++) _phase[index + 1] = _phase[index] + 2 * Math.PI * offsets[perPeriod + index] / _rate;
            // The phase gained over one full loop, which At adds once for every completed loop.
            _perPeriod = _phase[perPeriod];
        }

        public double At(double time)
        {
            var position = time * _rate;
            // A completed loop is counted rather than discarded: after 2.5 loops, the phase is
            // 2·_perPeriod plus the table value at the half-way point.
            var periods = Math.Floor(position / (_phase.Length - 1));
            var index = position - periods * (_phase.Length - 1);
            var where = (int)index;
            return periods * _perPeriod + _phase[where] + (index - where) * (_phase[where + 1] - _phase[where]);
        }
    }
}
