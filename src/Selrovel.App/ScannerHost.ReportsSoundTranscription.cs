using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Globalization;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Selrovel.App.Diagnostics;
using Selrovel.Audio;
using Selrovel.Data;
using Selrovel.Devices;
using Selrovel.Devices.Usb;
using Selrovel.Dsp;
using Selrovel.Licensing;
using Selrovel.Recording;
using Selrovel.Simulation;
using Selrovel.Transcription;
using Selrovel.Ui.State;
using Selrovel.Voice;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Selrovel.App;

/// <summary>
/// The scanner that outlives any page. It owns every running part — one set per
/// receiver, each with its own spectrum and its own decoder, plus one mixer that
/// puts whatever any of them is playing through the sound card once and one set
/// of VFOs — reads startup knowledge once, and is the thing stopped when the
/// application exits.
/// </summary>
/// <remarks>
/// <para>
/// It is a hosted service because the page replaces itself on every navigation
/// to the handheld index, and nothing until now could tell a fresh render from a
/// leaving one: the two overlap, and whichever ran second used to tear down the
/// scanner the first had just started. Holding the parts above the page is what
/// makes the page a pure view over asynchronous data.
/// </para>
/// <para>
/// Everything here runs on the main thread (<see cref="Conduct"/>): the page is
/// single-threaded, the decoders already assume it, and that keeps the pieces
/// above either off the radio's clock or out of one another's way.
/// </para>
/// </remarks>
public sealed partial class ScannerHost : IScannerControl, IHostedService, IDisposable
{
    /// <summary>
    /// Reports a receiver that no longer answers, as a problem report the buyer
    /// can send.
    /// </summary>
    public void ReportReceiverProblem(int receiver)
    {
        Conduct(() =>
        {
            // The exception the receiver's stream raised, when one did: whether
            // the radio failed while being opened or after an hour of scanning,
            // and what the driver said, is exactly what decides what to do about it.
            Exception? failure = receiver >= 0 && receiver < _lanes.Length ? _lanes[receiver].Failure : null;
            Offer(ProblemReportKind.ReceiverStopped, receiver, failure, replace: true);
        });
    }

    /// <summary>
    /// Reports the exception a page throws half-way through rendering, before
    /// <see cref="ReportReceiverProblem"/> ever saw it.
    /// </summary>
    /// <remarks>
    /// Saved from inside the error page's retry callback, which is the one place
    /// the page's thrown exception reaches code of its own; the runtime will not
    /// tell an error page what the page threw.
    /// </remarks>
    public void ReportPageError(Exception error)
    {
        Conduct(() => Offer(ProblemReportKind.AppError, null, error, replace: false));
    }

    /// <summary>
    /// Puts the problem report that was on offer into words nobody but the buyer
    /// wrote, and sends both.
    /// </summary>
    /// <remarks>
    /// The words go at the top of the saved report itself, as well as into the
    /// mail's own body.
    /// </remarks>
    public void SendReport(string words, string? replyTo = null)
    {
        Conduct(() =>
        {
            SavedReport? current = _savedReport;
            if (current is null)
            {
                // Nothing is on offer, either because it was never offered or because it was
                // dismissed already, so there is nothing to send.
                return;
            }

            _options.Reports?.MarkSent(current.Id);

            // Words that trim to nothing send the saved text alone. Otherwise the trimmed words
            // come first, then a 72-dash rule, then the report, so the reader meets the buyer's
            // account before the machine's.
            string attachment = words.Trim().Length > 0
                ? $"What the buyer wrote:{Environment.NewLine}{Environment.NewLine}"
                  + words.Trim() + Environment.NewLine
                  + Environment.NewLine
                  + new string('-', 72) + Environment.NewLine
                  + Environment.NewLine
                + current.Text
                : current.Text;
            // The reply address is kept only with exactly one '@' that is neither first nor last
            // and no space after it, so "a@b" is kept while "@b", "a@", "a@@b" and "a@b c" all
            // send without a reply address.
            string? address = replyTo is null
                                  ? null
                                  : replyTo.IndexOf('@', StringComparison.Ordinal) is > 0 and { } at
                                    && at == replyTo.LastIndexOf('@')
                                    && at < replyTo.Length - 1
                                    && replyTo.IndexOf(' ', at) < 0
                                      ? replyTo
                                      : null;
            // With no sender the report is only dismissed; the saved copy was marked just above.
            if (_options.ReportSender is null)
            {
                DismissReport();
                return;
            }

            _report = _report with { Status = ReportStatus.Sending };
            PublishState();

            // An id the buyer sees is the only way he can quote this report when he
            // writes, and the only way to find it again when several lie in one
            // folder: a timestamp alone can name two of them.
            string id = ProblemReport.IdOf(attachment) ?? current.Id;
            string subject =
                $"SelrovelSDR {(current.Kind == ProblemReportKind.ReceiverStopped ? "receiver problem" : "error")} {id} — buyer's version {AppVersion.TrimStart('v')}";

            // The mail goes out on the thread pool so the main thread is not held for the network,
            // and its outcome is brought back through Conduct before any state is touched.
            Task.Run(async () =>
            {
                try
                {
                    await _options.ReportSender!.SendAsync(subject, attachment, Path.GetFileName(current.Path), address, CancellationToken.None);
                }
                catch (Exception ex)
                {
                    // A refusal (a failure with a status) carries the server's reason as its message.
                    bool refused = ex is HttpRequestException { StatusCode: not null };
                    SendFailed(refused ? "Report_Error_Refused" : "Report_Error_Unreachable", refused ? ex.Message : null);
                    return;
                }
                Conduct(() =>
                {
                    // The buyer may have dismissed the page before the mail went
                    // through: sending it is still the right thing, writing
                    // about it on a picture that is no longer shown is not.
                    if (_report is not null)
                    {
                        _report = _report with { Status = ReportStatus.Sent };
                    }
                    PublishState();
                });
            }, CancellationToken.None);

            PublishState();
        });
    }

    /// <summary>
    /// Throws away the problem report the page is showing: nothing else, and in
    /// particular not the saved copy.
    /// </summary>
    public void DismissReport()
    {
        Conduct(() =>
        {
            // The store is told first, then both the view and the saved handle are cleared, so a
            // Send that arrives afterwards finds nothing to send.
            _options.Reports?.Dismiss();
            _report = null;
            _savedReport = null;
            PublishState();
        });
    }

    /// <summary>
    /// The mail did not go, and says so in the words of the server.
    /// </summary>
    private void SendFailed(string problem, string? serverSaid)
    {
        Conduct(() =>
        {
            // A report dismissed before the failure came back gets no failure written onto it.
            if (_report is null)
            {
                return;
            }

            _report = _report with { Status = ReportStatus.Failed, Problem = problem, ServerSaid = serverSaid };
            PublishState();
        });
    }

    /// <summary>What the scanner is doing with the signal, as name/value pairs.</summary>
    private static IReadOnlyList<(string Name, string Value)> ListeningSettings(ScannerSnapshot now)
    {
        static string OnOff(bool value) => value ? "on" : "off";

        return
        [
            ("Squelch", $"{now.SquelchDb.ToString("0.#", CultureInfo.InvariantCulture)} dB"),
            ("Squelch hold", $"{now.SquelchHoldSeconds.ToString("0.#", CultureInfo.InvariantCulture)} s"),
            ("Squelch closes below", $"{now.SquelchCloseBelowDb.ToString("0.#", CultureInfo.InvariantCulture)} dB"),
            ("How carefully each tuning is checked", now.ScanCheck),
            ("One channel per transmission", OnOff(now.IsOneChannelPerTransmission)),
            ("Play speech only", OnOff(now.IsSpeechOnly)),
            ("Play one channel at a time", OnOff(now.IsOneAtATime)),
            ("Move on when every receiver is busy", $"{OnOff(now.AllHeldSkipOn)}, {now.AllHeldSkipSeconds.ToString(CultureInfo.InvariantCulture)} s"),
            ("Morse decoded", OnOff(now.DecodeMorse)),
            ("Digital signals recognised", OnOff(now.IsDigital)),
            ("Raw files of digital transmissions",
             now.RecordingSettings is { } recording ? $"WAV {OnOff(recording.DigitalWav)}, IQ {OnOff(recording.DigitalIq)}" : "no folder for recordings"),
            ("Take out clicks", OnOff(now.NoiseBlanker)),
            ("Volume", $"{Math.Round(now.Volume * 100).ToString(CultureInfo.InvariantCulture)} %"),
        ];
    }

    /// <summary>The settings page's values for the chart and the spectrum.</summary>
    private static IReadOnlyList<(string Name, string Value)> ChartSettings(ScannerSnapshot now) =>
    [
        ("Drawing rate", $"{now.ChartFramesPerSecond.ToString(CultureInfo.InvariantCulture)} frames a second"),
        ("Detail", now.SpectrumDetail),
        ("Waterfall", now.ShowWaterfall ? $"shown, {now.WaterfallHeight.ToString(CultureInfo.InvariantCulture)} px" : "hidden"),
    ];

    /// <summary>
    /// Offers the unseen serviceable report from an earlier run, if there is one.
    /// </summary>
    private void OfferSavedReport() =>
        _report = (_savedReport = _options.Reports?.Unseen()) is { } earlier
                      ? new ReportView(earlier.Kind, earlier.Id, earlier.Path, earlier.Text,
                          ReportStatus.NotSent, CanSend: _options.ReportSender is not null)
                      : null;

    /// <summary>
    /// Writes one report, keeps it in the folder of reports and offers it on the
    /// page.
    /// </summary>
    /// <param name="replace">
    /// Whether the report is offered even over one already on offer.
    /// </param>
    private void Offer(ProblemReportKind kind, int? receiver, Exception? error, bool replace)
    {
        ProblemReports? reports = _options.Reports;
        // A page error never pushes aside a report already on offer, whereas a receiver report
        // always does. The first problem of a kind the buyer is looking at stays in view.
        if (reports is null || (!replace && _report is not null))
        {
            return;
        }

        ScannerSnapshot frame = _state.Current;

        // The last lines of the log file, or nothing when there is no log to read.
        IReadOnlyList<string> logLines = [];
        try
        {
            // Up to 50000 log lines are asked for. A delegate that is not set, or returns null,
            // leaves the list empty.
            logLines = _options.LogLines?.Invoke(ProblemReport.LogLinesToRead) ?? [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A log that cannot be read leaves the report without its lines.
        }

        // What is plugged into the USB ports, so the person reading a report
        // knows which devices were there. One that cannot be listed leaves the
        // report without the list.
        IReadOnlyList<UsbDevice> devices = [];
        try
        {
            devices = _options.UsbDevices?.List() ?? [];
        }
        catch (Exception ex)
        {
            LogUsbListFailed(ex);
        }

        ProblemReportInput report = new(kind, _time.GetLocalNow(), AppVersion)
        {
            Edition = _licence.Edition.ToString(),
            Licence = _licence.Standing switch { Standing.Lite => "none", Standing.Full => "valid", var other => other.ToString().ToLowerInvariant() },
            InWindow = _options.InWindow?.Invoke() ?? false,
            ProcessorName = ProcessorName.Read(),
            Error = error,
            FailedReceiver = receiver,
            Receivers = frame.Receivers,
            Vfos = frame.Vfos,
            History = CollectHistory(),
            EverySecond = _options.ReportEverySecond,
            Listening = ListeningSettings(frame),
            Chart = ChartSettings(frame),
            Survey = frame.Survey,
            Devices = devices,
            UsbFailedToStart = frame.UsbFailedToStart,
            LogLines = logLines,
            Libraries = VendorLibraries.Loaded,
        };
        string text = ProblemReport.Write(report, ProblemReport.NewId());

        try
        {
            // This replaces whatever saved report was held before, so a later Send or Dismiss acts
            // on this one.
            _savedReport = reports.Save(kind, text);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // No folder to write into: the report is still offered, without a
            // saved copy.
            LogReportsUnavailable(ex);
            _savedReport = null;
        }

        _report = new ReportView(
            kind,
            _savedReport?.Id ?? ProblemReport.IdOf(text) ?? string.Empty,
            _savedReport?.Path ?? string.Empty,
            text,
            ReportStatus.NotSent,
            CanSend: _options.ReportSender is not null) { ReceiverIndex = receiver };

        PublishState();
    }

    /// <summary>How many errors the failure log holds for today.</summary>
    private int ErrorsToday()
    {
        try
        {
            return _options.ErrorsToday?.Invoke() ?? 0;
        }
        catch (Exception)
        {
            return 0; // the count is an extra, not what keeps the scanner running
        }
    }

    /// <summary>The revocation fetch in progress, or a completed task; a test can wait for it.</summary>
    internal Task RevocationCheck { get; private set; } = Task.CompletedTask;

    [LoggerMessage(Level = LogLevel.Information, Message = "The list of revoked licences could not be fetched from {Source}: {Why}. The licence stands as it was; the next try is tomorrow.")]
    private partial void LogRevocationsUnreachable(string source, string why);

    [LoggerMessage(Level = LogLevel.Information, Message = "The list of revoked licences was fetched: {Count} entries.")]
    private partial void LogRevocationsFetched(int count);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The licence of {Name} was revoked after a refund: SelrovelSDR runs as the free version.")]
    private partial void LogLicenceRevoked(string name);

    [LoggerMessage(Level = LogLevel.Information, Message = "The licence of {Name} is no longer on the list of revoked licences: it is in use again.")]
    private partial void LogLicenceReinstated(string name);

    /// <summary>
    /// Starts asking whether a licence has been revoked, when there is a source
    /// to ask, and asks once at once.
    /// </summary>
    private void StartRevocationChecks()
    {
        if (_options.RevokedLicencesSource is null)
        {
            return;
        }

        CheckRevocationsIfDue();
        // The timer is created only once, so calling this again asks once more without adding a
        // second timer.
        if (_revocationTimer is null)
        {
            _revocationTimer = _time.CreateTimer(
                _ => CheckRevocationsIfDue(), null, RevocationTick, RevocationTick);
        }
    }

    private void StopRevocationChecks()
    {
        _revocationTimer?.Dispose();
        _revocationTimer = null;
    }

    /// <summary>
    /// Asks the web for the list of revoked licence identifiers, but not more
    /// often than once every revocation interval.
    /// </summary>
    private void CheckRevocationsIfDue()
    {
        string? source = _options.RevokedLicencesSource;
        if (source is null || _licenceText is null)
        {
            return;
        }

        DateOnly today = DateOnly.FromDateTime(_time.GetUtcNow().UtcDateTime);
        string? lastChecked = _memory.GetText(RevokedCheckedKey);
        // The check is skipped while the last marked day plus the interval still lies ahead. With
        // a one-day interval and a check on day D, D+1 > D skips the rest of D, and the next check
        // runs on day D+1. A mark that cannot be read counts as never checked.
        if (lastChecked is not null
            && DateOnly.TryParseExact(lastChecked, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out DateOnly done)
            && done.AddDays(RevocationInterval.Days) > today)
        {
            return;
        }

        // The timer thread and the main thread both come through here, so the lock keeps two
        // fetches from starting at once and two tasks from both being stored in RevocationCheck.
        lock (_loopsGate)
        {
            // A check that is still running leaves this one out.
            if (!RevocationCheck.IsCompleted)
            {
                return;
            }

            RevocationCheck = FetchRevocationsAsync(source, today);
        }
    }

    private async Task FetchRevocationsAsync(string source, DateOnly today)
    {
        try
        {
            HttpClient client = _options.RevocationConnection ?? SharedRevocationConnection.Value;
            using HttpResponseMessage response = await client.GetAsync(source);
            response.EnsureSuccessStatusCode();
            string text = await response.Content.ReadAsStringAsync();
            if (!RevokedLicences.TryParse(text, out IReadOnlySet<string> hashes))
            {
                // Whatever the response was, it was not a list this version recognises: the
                // licence stands, and the day is still marked.
                LogRevocationsUnreachable(source, "the answer was not a list this version recognises");
            }
            else
            {
                LogRevocationsFetched(hashes.Count);
                // The list is kept, so the next start judges the licence against it too, and the
                // licence is judged again on the conductor with what it says.
                _memory.Do(store => store.SetSetting(RevokedListKey, text));
                Conduct(() =>
                {
                    _revoked = hashes;
                    // The licence text went away while the fetch was running: nothing on the list
                    // is applied to a licence that is no longer there.
                    if (_licenceText is null) return;
                    LicenceState judged = LicenceState.Judge(_licenceText, _options.LicenceKeys, AppVersion, _revoked);
                    string name = judged.Licence?.Name ?? _licence.Licence?.Name ?? "The buyer's";
                    if (judged.Standing == Standing.Revoked && _licence.Standing != Standing.Revoked)
                        LogLicenceRevoked(name);
                    else if (judged.Standing != Standing.Revoked && _licence.Standing == Standing.Revoked)
                        LogLicenceReinstated(name);
                    ApplyLicence(judged);
                });
            }

            // The day is marked after an answer that was not a list as well, so a bad answer is
            // not asked for again until the interval has passed. Only the exceptions below leave
            // the day unmarked.
            _memory.Do(store => store.SetSetting(RevokedCheckedKey, today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or IOException or InvalidOperationException)
        {
            // No answer today: the licence stands as it was, and the day is not
            // marked, so the next check asks again.
            LogRevocationsUnreachable(source, ex.Message);
        }
    }

    /// <summary>
    /// Reads the remembered sound settings: the chosen device, the buffer
    /// length, the gain and the hiss filter.
    /// </summary>
    private void RecallSound()
    {
        string? device = _memory.GetText(AudioDeviceKey);
        // An empty stored name means no choice has been made and the default device is used;
        // SetAudioDevice stores an empty string for exactly this case.
        _audioDevice = device is { Length: > 0 } ? device : null;
        // Stored values outside the range are clamped instead of thrown away, so an edited or
        // older setting still opens the sound card.
        _audioBufferMs = _memory.GetNumber(AudioBufferKey) is { } buffer
            ? Math.Clamp((int)buffer, MinAudioBufferMs, MaxAudioBufferMs)
            : DefaultAudioBufferMs;
        _audioGainDb = Math.Clamp(_memory.GetNumber(AudioGainKey) ?? 0, 0, MaxAudioGainDb);
        // Only a stored 1 turns the filter on; a missing value or any other number leaves it off.
        _hissFilter = _memory.GetNumber(HissFilterKey) == 1;
        // The gain runs as a power curve over the dB range: at 0 dB the exponent is 0 and the
        // factor is exactly 1, and at the maximum the exponent is 1 and the factor equals 10.
        Mixer.Gain = (float)Math.Pow(10, _audioGainDb / MaxAudioGainDb);
        Mixer.HissFilter = _hissFilter;
        ListAudioDevices();
    }

    /// <summary>Reads the names of the output devices again.</summary>
    /// <remarks>
    /// Names given in the options are used as they are, without asking the
    /// library.
    /// </remarks>
    private void ListAudioDevices()
    {
        if (_options.Audio is null)
        {
            return; // no sound output to list devices for
        }

        if (_options.AudioDeviceNames is { } offline)
        {
            _audioDevices = offline;
            return;
        }

        try
        {
            // Without the native sound library the list is empty instead of the call throwing.
            _audioDevices = [.. AudioOutput.GetDevices(_options.Audio.Backend).Select(device => device.Name)];
        }
        catch (DllNotFoundException)
        {
            _audioDevices = [];
        }
    }

    /// <summary>
    /// The options the scanner opens the sound card with: the chosen device if
    /// it is around to be chosen, and the buffer length the settings page asks
    /// for.
    /// </summary>
    /// <remarks>
    /// A chosen device name that does not match any current device is kept in
    /// the memory but the default is used instead: the output goes back on the
    /// next time the device is plugged in, and nothing is lost on the way there.
    /// </remarks>
    private AudioOutputOptions SoundOptions(AudioOutputOptions audio)
    {
        // The index from the options counts only when no name has been chosen. A name that is not
        // in the current list gives null, which means the default device.
        int? device = audio.DeviceIndex;
        if (_audioDevice is not null)
        {
            device = null;
            for (int i = 0; i < _audioDevices.Count; i++)
            {
                if (_audioDevices[i] == _audioDevice)
                {
                    device = i;
                    break;
                }
            }
        }

        // Milliseconds become seconds here, so 40 ms opens the card with a latency of 0.04.
        return audio with { DeviceIndex = device, LatencySeconds = _audioBufferMs / 1000d };
    }

    /// <summary>The sound settings as the settings page shows them.</summary>
    private AudioSettingsView SoundView() =>
        new(_audioDevice, _audioDevices, _audioBufferMs, _audioGainDb, _hissFilter);

    /// <summary>Chooses the output device by the name the device reports.</summary>
    /// <remarks>
    /// The sound card, if open, is opened again at once with the new device.
    /// </remarks>
    public void SetAudioDevice(string name)
    {
        Conduct(() =>
        {
            // A blank name clears the choice, and the same trimmed name chosen again does not
            // reopen the card.
            string? device = string.IsNullOrWhiteSpace(name) ? null : name.Trim();
            if (device != _audioDevice)
            {
                _audioDevice = device;
                _memory.Do(store => store.SetSetting(AudioDeviceKey, device ?? string.Empty));
                ReopenAudio();
                PublishState();
            }
        });
    }

    /// <summary>The length the sound card is opened with, in milliseconds.</summary>
    public void SetAudioBuffer(int milliseconds)
    {
        Conduct(() =>
        {
            int clamped = Math.Clamp(milliseconds, MinAudioBufferMs, MaxAudioBufferMs);
            if (clamped != _audioBufferMs)
            {
                _audioBufferMs = clamped;
                _memory.Remember(AudioBufferKey, clamped);
                ReopenAudio();
                PublishState();
            }
        });
    }

    /// <summary>The overall audio gain, in dB, from zero up to the maximum.</summary>
    /// <remarks>
    /// NaN is ignored; anything outside the range is clamped rather than refused.
    /// </remarks>
    public void SetAudioGain(double db)
    {
        // NaN is turned away before the clamp, because Math.Clamp hands NaN back unchanged and NaN
        // compares unequal to every value, so it would be stored and applied.
        if (double.IsNaN(db))
        {
            return;
        }

        Conduct(() =>
        {
            double clamped = Math.Clamp(db, 0, MaxAudioGainDb);
            if (clamped != _audioGainDb)
            {
                _audioGainDb = clamped;
                // This uses the same curve as in RecallSound, so a gain restored at startup and
                // one set from the page give the mixer the same factor.
                Mixer.Gain = (float)Math.Pow(10, clamped / MaxAudioGainDb);
                _memory.Remember(AudioGainKey, clamped);
                PublishState();
            }
        });
    }

    /// <summary>Turns the hiss filter on or off.</summary>
    public void SetHissFilter(bool on)
    {
        Conduct(() =>
        {
            if (on != _hissFilter)
            {
                _hissFilter = on;
                Mixer.HissFilter = on;
                _memory.Remember(HissFilterKey, on ? 1 : 0);
                PublishState();
            }
        });
    }

    /// <summary>
    /// Opens the sound card again with the settings just chosen, if one is open
    /// at all.
    /// </summary>
    private void ReopenAudio()
    {
        if (_output is null)
        {
            return;
        }

        // The card is closed before the devices are listed again, and opened only after that, so
        // the new index refers to the list as it stands now.
        CloseAudio();
        ListAudioDevices();
        OpenAudio();
    }

    /// <summary>Turns transcription on or off, and renews the worker at once.</summary>
    /// <remarks>
    /// Turning on with nothing downloaded is accepted in silence: the effective
    /// state says whether the switch is on.
    /// </remarks>
    public void SetTranscription(bool on)
    {
        Conduct(() => SetTranscriptionNow(on));
    }

    private void SetTranscriptionNow(bool on)
    {
        // Turning transcription off is always accepted once models exist; turning it on also needs
        // the feature allowed.
        if (_models is not null && _transcriptionOn != on && (!on || Allows(Feature.SpeechToText)))
        {
            _transcriptionOn = on;
            _memory.Remember(TranscriptionOnKey, on ? 1 : 0);
            RenewTranscription();
        }
    }

    /// <summary>The model the worker is renewed with.</summary>
    public void ChooseTranscriptionModel(string modelId)
    {
        Conduct(() => ChooseTranscriptionModelNow(modelId));
    }

    private void ChooseTranscriptionModelNow(string modelId)
    {
        if (_models is not null && _options.TranscriptionModels.Any(model => model.Id == modelId) && _modelId != modelId)
        {
            _modelId = modelId;
            _memory.Do(store => store.SetSetting(TranscriptionModelKey, modelId));
            RenewTranscription();
        }
    }

    /// <summary>
    /// The language speech is transcribed in from now on: an ISO 639-1 or
    /// 639-2 code, or the empty string for "detect automatically". Trimmed,
    /// lower-cased and remembered; anything else is left as it was.
    /// </summary>
    public void SetTranscriptionLanguage(string language)
    {
        Conduct(() => SetTranscriptionLanguageNow(language));
    }

    private void SetTranscriptionLanguageNow(string language)
    {
        string code = (language ?? string.Empty).Trim().ToLowerInvariant();
        // Only the empty string or two or three ASCII lower-case letters are taken, so "en" and
        // "fin" pass while "e1" or "engl" leave the language unchanged.
        if (_models is not null
            && (code.Length == 0 || (code.Length is 2 or 3 && code.All(char.IsAsciiLetterLower)))
            && code != _language)
        {
            _language = code;
            _memory.Do(store => store.SetSetting(TranscriptionLanguageKey, code));
            PublishState();
        }
    }

    /// <summary>Downloads a model, one at a time, with its progress on the page.</summary>
    public void DownloadTranscriptionModel(string modelId)
    {
        Conduct(() =>
        {
            ModelStore? store = _models;
            WhisperModel? model = _options.TranscriptionModels.FirstOrDefault(candidate => candidate.Id == modelId);
            // Only one download runs at a time: a second request while _downloadingId is set is
            // dropped without a word.
            if (store is null || model is null || _downloadingId is not null)
            {
                return;
            }

            string selected = modelId;
            _downloadingId = selected;
            _downloadProgress = 0;
            _transcriptionProblem = null;
            _download = new CancellationTokenSource();
            CancellationToken token = _download.Token;
            _ = Task.Run(async () =>
            {
                // Progress and the result come back on the pool; Downloaded is run through Conduct
                // so that it changes state on the main thread.
                ModelDownload result = await store.DownloadAsync(model, new DownloadProgress(this), token).ConfigureAwait(false);
                Conduct(() => Downloaded(model, result));
            }, CancellationToken.None);
            PublishState();
        });
    }

    /// <summary>Cancels the download in progress.</summary>
    public void CancelTranscriptionDownload()
    {
        Conduct(() =>
        {
            // The state changes when the download task reports Cancelled, on
            // the main thread, like every other outcome of the model store's.
            _download?.Cancel();
        });
    }

    /// <summary>Has the transcription worker take on the speech that is waiting.</summary>
    public void FlushTranscription() => _transcription?.Flush();

    /// <summary>Whether the transcription page should say it listens.</summary>
    private bool CanTellSpeech => _voiceDetector is not null && !_voiceUnavailable;

    /// <summary>
    /// Reads, from the folder the store downloaded into, the models already there
    /// (so the page says ready before the store is first asked), the effective
    /// state and the model chosen.
    /// </summary>
    private void OpenTranscription()
    {
        if (string.IsNullOrEmpty(_options.ModelsFolder))
        {
            return;
        }

        _models = new ModelStore(_options.ModelsFolder, _options.ModelConnection ?? SharedModelConnection.Value);

        // Models that are no longer listed are deleted, unless a model listed
        // now is stored under the retired one's file name.
        foreach (WhisperModel retired in WhisperModels.Retired)
        {
            // A retired model is deleted only when no model listed now uses the same file name, so
            // a current model kept under that name is not removed.
            if (_options.TranscriptionModels.All(model => model.FileName != retired.FileName) && File.Exists(_models.PathOf(retired)))
            {
                _models.Delete(retired);
            }
        }

        HashSet<string> downloaded = [.. _options.TranscriptionModels.Where(_models.IsDownloaded).Select(model => model.Id)];
        _downloadedModels = downloaded;
        _transcriptionOn = _memory.GetNumber(TranscriptionOnKey) == 1;
        string? chosen = _memory.GetText(TranscriptionModelKey);
        // A remembered model that is no longer listed falls back to the first model in the list.
        _modelId = chosen is not null && _options.TranscriptionModels.Any(model => model.Id == chosen)
            ? chosen : _options.TranscriptionModels[0].Id;
        _language = _memory.GetText(TranscriptionLanguageKey) ?? string.Empty;
        RenewTranscription(publish: false);
    }

    /// <summary>
    /// Brings the worker in line with what should run now: this lets go of the
    /// one in hand and the model it uses, and opens new ones when there is a
    /// downloaded model and transcription is on.
    /// </summary>
    private void RenewTranscription(bool publish = true)
    {
        TranscriptionWorker? previousWorker = _transcription;
        _transcription = null;
        // The old worker is taken out of the field before it is disposed, so nothing can enqueue
        // on a worker that is shutting down.
        previousWorker?.Dispose();

        // The transcriber is released only once the old worker has stopped
        // using it; releasing it under a running worker would pull the model
        // out from under its thread.
        if (previousWorker is null || previousWorker.HasStopped)
        {
            _transcriber?.Dispose();
        }

        // The reference is dropped either way; a transcriber still used by a worker that has not
        // stopped is left to that worker.
        _transcriber = null;
        _transcriptionProblem = null;
        _transcriptionLeftOut = 0;
        // All four conditions have to hold for a worker to run. Any one that fails leaves
        // transcription idle, and the problem and the left-out count are cleared.
        if (_transcriptionOn && Allows(Feature.SpeechToText) && _models is not null && _downloadedModels.Contains(_modelId))
        {
            WhisperModel? model = _options.TranscriptionModels.FirstOrDefault(model => model.Id == _modelId);
            if (model is not null)
            {
                string path = _models.PathOf(model);
                Func<string, ITranscriber> make = _options.Transcriber ?? (file => new WhisperTranscriber(file));
                // The model file is loaded only on the first transmission, so turning
                // transcription on does not stall the main thread on a large file.
                _transcriber = new LoadedWhenFirstUsed(() => make(path), this);
                TranscriptionWorker worker = new(_transcriber, _options.RealTime, _options.TranscriptionMaxWaiting);
                worker.Transcribed += OnTranscribed;
                worker.LeftBehind += OnLeftBehind;
                _transcription = worker;
            }
        }

        if (publish)
        {
            PublishState();
        }
    }

    private void Downloaded(WhisperModel model, ModelDownload result)
    {
        _downloadingId = null;
        _download = null;
        if (result == ModelDownload.Downloaded)
        {
            _downloadedModels.Add(model.Id);
            // A finished download turns transcription on, so the model just fetched is put to use
            // without another click.
            if (!_transcriptionOn)
            {
                _transcriptionOn = true;
                _memory.Remember(TranscriptionOnKey, 1);
            }

            RenewTranscription();
            return;
        }

        // Cancelled, or stopped together with the scanner, shows no problem.
        _transcriptionProblem = result switch
        {
            ModelDownload.HashMismatch => "Transcription_Error_Mismatch",
            ModelDownload.Failed => "Transcription_Error_Download",
            _ => null, // cancelled, or stopped with the scanner
        };
        PublishState();
    }

    /// <summary>
    /// Enqueues the speech of one finished transmission for the model, and
    /// remembers which logbook entry its words belong to.
    /// </summary>
    private void Transcribe(float[]? speech, ActivityEntry entry, DateTimeOffset at)
    {
        if (speech is not null && _transcription is { } worker)
        {
            // Keys come from Interlocked because worker callbacks and the main thread can both
            // reach the counter; each key is used once.
            long key = Interlocked.Increment(ref _textKeys);
            _awaitingText[key] = (entry.EndedAt, entry.FrequencyHz, at);

            // The transmission holds its place on the conversation as soon as it
            // ends, rather than when its words come back.
            lock (_stateGate)
            {
                NoteConversationText(entry.EndedAt, entry.FrequencyHz, null, pending: true, leftOut: false);
            }

            // An empty language is passed as null, which asks the model to detect the language.
            worker.Enqueue(key, speech, _language.Length == 0 ? null : _language);
        }
    }

    /// <summary>
    /// The worker left a transmission behind unread. The logbook entry has been
    /// written already and stays without its words; the count of left-out
    /// transmissions goes up.
    /// </summary>
    private void OnLeftBehind(long key)
    {
        // The count goes up even for a key nobody is waiting for, so the number shown includes
        // every transmission the worker dropped.
        Interlocked.Increment(ref _transcriptionLeftOut);
        if (!_awaitingText.TryRemove(key, out (DateTimeOffset At, long FrequencyHz, DateTimeOffset HeardAt) heard))
        {
            return; // not waiting for words
        }

        // A part of a longer transmission comes back empty.
        if (_awaitingPart.TryRemove(key, out int part))
        {
            OnPartTranscribed(part, string.Empty, heard);
        }
        else
        {
            lock (_stateGate)
            {
                NoteConversationText(heard.At, heard.FrequencyHz, null, pending: false, leftOut: true);
            }
        }

        PublishState();
    }

    /// <summary>
    /// The model's answer to a transmission that was enqueued for it: the words
    /// are filed with the logbook entry, set on the recent entry and noted on
    /// the conversation.
    /// </summary>
    private void OnTranscribed(long key, string text)
    {
        if (!_awaitingText.TryRemove(key, out (DateTimeOffset At, long FrequencyHz, DateTimeOffset HeardAt) heard))
        {
            return;
        }

        // A part of a longer transmission adds its own words to the same entry.
        if (_awaitingPart.TryRemove(key, out int part))
        {
            OnPartTranscribed(part, string.IsNullOrWhiteSpace(text) ? string.Empty : text.Trim(), heard);
            PublishState();
            return;
        }

        string said = string.IsNullOrWhiteSpace(text) ? string.Empty : text.Trim();
        // The logbook row is keyed on the end time and the frequency, the same pair stored when
        // the speech was enqueued.
        _memory.Do(store => store.SetActivityText(heard.At, heard.FrequencyHz, said));
        lock (_stateGate)
        {
            // The recent entry is matched on frequency and the time the transmission was heard,
            // not the time it ended, because recent entries are keyed that way.
            int index = _recent.FindIndex(recent => recent.FrequencyHz == heard.FrequencyHz && recent.At == heard.HeardAt);
            // Empty words leave the recent entry as it was, while the logbook still gets the empty
            // text.
            if (index >= 0 && said.Length > 0)
            {
                _recent[index] = _recent[index] with { Text = said };
            }

            NoteConversationText(heard.At, heard.FrequencyHz, said, pending: false, leftOut: false);
        }

        PublishState();
    }
}
