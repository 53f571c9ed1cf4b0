/*
 * Builds the per-lane snapshot the UI reads and small helper types for the host. Report gathers
 * playback turns, the sweep rate from SweepsPerSecond, one row per active VFO and the receiver's
 * readings into a LaneView, stores it in _view and, by default, asks the host to publish its
 * state. DescribeSettings fills _settings, which Report copies into the view, so it must run
 * before Report for the view to carry current settings. RawTaps feeds one mix to two taps, and
 * DownloadProgress writes the host's download fraction, publishing only on visible change.
 */
using Selrovel.Audio;
using Selrovel.Devices;
using Selrovel.Devices.Airspy;
using Selrovel.Engine;
using Selrovel.Simulation;
using Selrovel.Ui.State;
using Microsoft.Extensions.Hosting;

namespace Selrovel.App;

public sealed partial class ScannerHost : IScannerControl, IHostedService, IDisposable
{
    private sealed partial class Lane : IScannerSink, IDisposable
    {
        /// <summary>Roughly how many sweeps per second this lane makes (0 while a burst holds it).</summary>
        double SweepsPerSecond()
        {
            // Measured on the scanner's own clock.
            var n = Math.Min(_sweepCount, _sweepTimes.Length);
            // At least two stored sweep times are needed to form one gap; with fewer, or while any
            // VFO is active, the rate is 0.
            if (_scanner is null || n < 2 || _scanner.ActiveVfos.Count > 0) return 0;   // a lane with a burst on it isn't sweeping
            Span<double> gaps = stackalloc double[n - 1];
            for (var i = 0; i < gaps.Length; i++)
            {
                // The kept sweep times sit in a ring, the oldest at index _sweepCount - n, wrapped
                // by the modulo. With a ring of 8 and 10 sweeps counted, n is 8 and i = 0 gives at
                // = 2, measuring slots 2 to 3.
                var at = _sweepCount - n + i;
                gaps[i] = (_sweepTimes[(at + 1) % _sweepTimes.Length] - _sweepTimes[at % _sweepTimes.Length]).TotalSeconds;
            }
            // The median gap is used so one slow or stalled sweep does not skew the rate: gaps
            // 0.1, 0.1 and 0.5 seconds give 0.1, or 10 sweeps a second.
            gaps.Sort();
            var typical = gaps.Length % 2 == 1 ? gaps[gaps.Length / 2]
                                               : (gaps[gaps.Length / 2 - 1] + gaps[gaps.Length / 2]) / 2;
            var last = _sweepTimes[(_sweepCount - 1) % _sweepTimes.Length];
            var sinceLast = (_scanner.SignalTime - last).TotalSeconds;
            // If the last sweep is older than twice the typical gap, with a floor of one second,
            // the lane counts as stopped and reports 0; a typical gap of 0.1 s allows 1 s.
            return typical > 0 && sinceLast <= Math.Max(1, 2 * typical) ? 1 / typical : 0;
        }

        // The setting form as this receiver stands: what's on it now, converted for display.
        void DescribeSettings()
        {
            var gain = _gain?.DisabledBy;
            // Gain is in charge when it has no disabling switch or that switch reads 0.
            _gainInCharge = gain is null || _receiver.GetSetting(gain) == 0;
            var settings = new List<ReceiverSettingView>();
            foreach (var c in _receiver.Capabilities.Settings)
            {
                // The gain row shows the level overload protection aims for, not what the receiver
                // holds while protection is reducing it; _protection is taken as set whenever
                // _gain is.
                var value = c == _gain ? FromDb(_protection!.WantedDb) : _receiver.GetSetting(c.Id);
                settings.Add(new(c.Id, ViewKind(c.Kind), value)
                {
                    Values = c.Values, Min = c.Min, Max = c.Max, Step = c.Step, Unit = c.Unit,
                    NeedsConfirmation = c.NeedsConfirmation, IsAdvanced = c.IsAdvanced, Group = c.Group,
                    IsEnabled = c.DisabledBy is null || _receiver.GetSetting(c.DisabledBy) == 0,
                });
                // A made-up overloadProtection switch follows the gain row in the same group,
                // usable only while gain is in charge.
                if (c == _gain) settings.Add(new("overloadProtection", ReceiverSettingViewKind.Switch,
                    _protectionOn ? 1 : 0) { Values = [0, 1], Max = 1, IsEnabled = _gainInCharge, Group = "gain" });
            }
            _settings = settings;
        }

        /// <summary>
        /// Takes a view of what this lane looks like now and stores it, publishing the
        /// host's state unless told not to.
        /// </summary>
        void Report(bool force = true)
        {
            if (_scanner is { } live)
            {
                // Each active VFO's squelch state goes to Turns before Heard is read, so the heard
                // frequency reflects this pass.
                foreach (var vfo in live.ActiveVfos) _host.Turns.SetQuiet(vfo.FrequencyHz, vfo.IsSquelched);
                var played = _host.Turns.On ? _host.Turns.Heard : 0;
                // Playback is logged only when the heard frequency changes.
                if (played != _playingLogged)
                {
                    var vfo = played == 0 ? null : OpenVfo(played);
                    // If no open VFO matches, _playingLogged keeps its old value, so the next
                    // report tries to log again.
                    if (vfo is not null) { _host.LogPlaying(Index + 1, vfo.RangeName); _playingLogged = played; }
                    else if (played == 0) _playingLogged = 0;   // clear, so the same one again logs
                }
            }
            var seconds = SweepsPerSecond();
            var names = _host._names;
            // The overload notice lasts OverloadNoticeTime after the last overload, and only while
            // scanning.
            var overloaded = _scanning && _overloadedAt is { } since && SignalTime - since < OverloadNoticeTime;
            var vfos = new List<VfoView>();
            if (_scanner is { } scanner)
                vfos.AddRange(scanner.ActiveVfos.Select(vfo =>
                {
                    var hz = vfo.FrequencyHz;
                    var name = names.GetValueOrDefault(vfo.FrequencyHz);
                    var range = vfo.RangeName;
                    var modulation = ModulationName(vfo.Modulation);
                    var snr = Math.Round(vfo.SnrDb, 1);
                    // CTCSS and DCS codes are hidden once LostSince reports the tone lost.
                    var ctcss = LostSince(vfo) ? null : vfo.CtcssHz;
                    var row = new VfoView(hz, name, range, modulation, snr, ctcss, vfo.IsMuted)
                        { ReceiverIndex = Index, IsHeld = vfo.IsHeld, IsHeard = _host.Turns.Heard == vfo.FrequencyHz,
                          DcsCode = LostSince(vfo) ? null : vfo.DcsCode,
                          Protocol = TellProtocol(vfo),
                          Call = CallForPages(vfo),
                          IsVoice = vfo.IsVoice,
                          HeardVoice = vfo.HeardVoice,
                          IsIqRecording = _iq is not null && _iqFrequency == vfo.FrequencyHz,
                          IsMorse = vfo.IsMorse,
                          MorseText = vfo.MorseText,
                          LineShare = Math.Round(vfo.LineShare, 2) };
                    return row;
                }));
            // The lane shows as busy only while scanning with at least one tuning. Scan speed is
            // the rounded sweep rate times the swept span: 2.5 sweeps a second over 20 MHz gives
            // 50 MHz a second.
            LaneView view = new(_scanning && _tuningsNow > 0, _failed, Math.Round(seconds, 1), vfos)
            { ScreenCount = _home.Count(own => own),
              IsEnabled = _enabled,
              TuningsNow = _tuningsNow,
              ChannelCount = _channelCount,
              Problem = _failed ? _problem : null,
              ProblemSaid = _failed
                ? (_failure as ReceiverException ?? _failure?.InnerException as ReceiverException)?.Said
                  ?? (_failure as AirspyException ?? _failure?.InnerException as AirspyException)?.Said
                : null,
              Kind = _receiver.Info.Kind, Name = _receiver.Info.Name, Address = _receiver.Info.Serial,
              IsSimulated = ((_receiver as OffsetReceiver)?.Inner ?? _receiver) is SimulatedReceiver,
              IsDigitalDemo = Spec.Kind == "digitaldemo",
              SampleRateHz = _receiver.SampleRateHz,
              UsableHz = (int)(_receiver.SampleRateHz * UsableFraction),
              Tunings = _tunings, TuningNow = _scanning ? _scanner?.CurrentScreen ?? -1 : -1,
              IqTuning = _iqScreen,
              IqSecondsLeft = _iq is not null && _iqEndsAt is { } ends && _scanner is { } scan
                            ? Math.Max(0, (int)Math.Ceiling((ends - scan.SignalTime).TotalSeconds))
                            : null,
              IqMegabytes = _iq?.SamplesWritten * 8.0 / 2 / 1e6 ?? 0,   // bytes of interleaved Int16 I/Q; SamplesWritten counts I/Q pairs
              SampleRatesHz = _receiver.Capabilities.SampleRatesHz, Settings = _settings, Bands = _bands,
              PeakDbfs = _scanning ? _shownPeakDbfs : null,
              DataRatePercent = _scanning ? _dataRatePercent : null,
              BusyPercent = _scanning ? _busyPercent : null,
              SamplesLostByDevice = _receiver.SamplesLostByDevice,
              SamplesLostInBuffer = _receiver.SamplesLostInBuffer,
              LastSecondLostByDevice = _scanning ? _lostByDeviceSecond : 0,
              LastSecondLostInBuffer = _scanning ? _lostInBufferSecond : 0,
              ScanSpeedMhzPerSecond = Math.Round(Math.Round(seconds, 1) * _sweepSpanHz / 1e6, 1),
              GainReducedToDb = _protection is { IsReducing: true } ? FromDb(_protection.AppliedDb) : null,
              IsOverloaded = overloaded,
              CanFixOverload = overloaded && _protection is not null && (!_protectionOn || !_gainInCharge) };
            // The view is stored even when force is false, so a later publish picks it up.
            _view = view;
            if (force) _host.PublishState();
        }

        // One second's readings, for the readout.
        readonly record struct Second(DateTimeOffset At, int? DataRatePercent, int? BusyPercent,
                                      long LostByDevice, long LostInBuffer, int OpenChannels);
    }

    /// <summary>Speech gathered once, with the signal times where it starts and ends.</summary>
    private readonly record struct SpeechStretch(TimeSpan Start, TimeSpan End, float[] Audio);

    /// <summary>
    /// Names one lane, frequency and protocol together as a single choice.
    /// </summary>
    private sealed record RawStreamChoice(int Lane, long FrequencyHz, string Protocol);

    /// <summary>Two mix taps, fed as one.</summary>
    sealed class RawTaps(IMixTap first, IMixTap second) : IMixTap
    {
        public void OnMixed(ReadOnlySpan<float> interleaved)
        {
            // Both taps get the same span, first then second.
            first.OnMixed(interleaved);
            second.OnMixed(interleaved);
        }
    }

    /// <summary>
    /// Reports a download's progress. Progress is coarse here on purpose: the state is
    /// published only when the value moves by a hundredth.
    /// </summary>
    private sealed class DownloadProgress(ScannerHost host) : IProgress<double>
    {
        public void Report(double value)
        {
            // Both values are rounded to hundredths before comparing: stored 0.12 and a new 0.123
            // match, so nothing is published, while 0.126 rounds to 0.13 and publishes. The
            // unrounded value is what gets stored.
            if (Math.Round(value, 2) != Math.Round((double)host._downloadProgress, 2))
            {
                host._downloadProgress = (float)value;
                host.PublishState();
            }
        }
    }
}
