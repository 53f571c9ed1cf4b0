using System.Net.Http;
using Selrovel.Devices;
using Selrovel.Ui.State;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Selrovel.App;

/// <summary>
/// The whole application when it is the scanner: the web server, and the conductor that
/// carries out what the settings say.
/// </summary>
public sealed partial class ScannerHost : IScannerControl, IHostedService, IDisposable
{
    /// <summary>
    /// The state is sent at the same pace as the shortest squelch hold.
    /// </summary>
    private static readonly TimeSpan StateInterval = TimeSpan.FromSeconds(MinSquelchHoldSeconds);

    // The time between two tries to open the sound card again when there is none; and how
    // long a note that something is swamping the receiver stays up after the last of it.
    private static readonly TimeSpan AudioRetryEvery = TimeSpan.FromSeconds(3);
    private static readonly TimeSpan OverloadNoticeTime = TimeSpan.FromSeconds(2);

    // The regions, as the screen is given them.
    private static readonly IReadOnlyList<RegionView> RegionViews =
        new List<RegionView>(Regions.All.Select(region => new RegionView(region.Id, region.Sources))).AsReadOnly();

    private TranscriptionView? TranscriptionState()
    {
        // Without the model list, transcription is not offered at all and the screen is given
        // nothing.
        if (_models is null) return null;
        var isOn = _transcriptionOn;
        var model = _modelId;
        var language = _language;
        var models = new List<TranscriptionModelView>(_options.TranscriptionModels.Select(model =>
            new TranscriptionModelView(model.Id, model.Bytes, _downloadedModels.Contains(model.Id))))
                .AsReadOnly();
        var downloading = _downloadingId;
        // Progress is rounded to two places, for example 0.4567 becomes 0.46.
        var progress = Math.Round(_downloadProgress, 2);
        var problem = _transcriptionProblem;
        // The count is written from other threads, so it is read with Volatile.
        var left = Volatile.Read(ref _transcriptionLeftOut);

        return new TranscriptionView(isOn, model, language, models, downloading, progress, problem, left);
    }

    private void CloseTranscription()
    {
        _download?.Cancel();
        _transcription?.Dispose();
        // The transcriber is let go of only once the transcription has stopped, or when there was
        // none; a still-running one keeps using it.
        if (_transcription?.HasStopped ?? true) _transcriber?.Dispose();
    }

    public void CheckForUpdates() => LookForUpdates(allowDowngrade: false);
    public void GoBackToCoveredVersion() => LookForUpdates(allowDowngrade: true);

    private void LookForUpdates(bool allowDowngrade)
    {
        Conduct(() =>
        {
            var updates = _options.Updates;
            // A second request while checking, downloading or ready to restart is ignored, so only
            // one search runs at a time.
            if (updates is null || !updates.CanUpdate
                || _updateStatus is UpdateStatus.Checking or UpdateStatus.Downloading or UpdateStatus.Ready)
                return;

            var coveredThrough = _licence.Licence?.UpdatesUntil;
            // Earlier results are cleared before the screen is told, so a new check never shows
            // the last version, progress or problem.
            _updateStatus = UpdateStatus.Checking;
            _newVersion = null;
            _updateProgress = 0;
            _updateProblem = null;
            _beyondLicence = null;
            PublishState();

            // The check and download run off the conductor; every change of state they make is
            // handed back through Conduct, so fields are only ever touched there.
            _ = Task.Run(async () =>
            {
                try
                {
                    // The version to move to, if there is one, within what the licence covers.
                    var choice = await updates.CheckAsync(coveredThrough, allowDowngrade, _findingCancel.Token).ConfigureAwait(false);
                    // What lies past the licence's update period is kept even when no covered
                    // version is chosen, so the screen can show it.
                    Conduct(() => _beyondLicence = choice.Beyond);
                    var newer = choice.Target;
                    if (newer is null)
                    {
                        Conduct(() => { _updateStatus = UpdateStatus.UpToDate; _newVersion = null; });
                        Conduct(PublishState);
                        return;
                    }
                    Conduct(() => { _updateStatus = UpdateStatus.Downloading; _newVersion = newer; });
                    Conduct(PublishState);
                    await updates.DownloadAsync(new UpdateProgress(this), _findingCancel.Token).ConfigureAwait(false);
                    Conduct(() => _updateStatus = UpdateStatus.Ready);
                    Conduct(PublishState);
                }
                catch (OperationCanceledException) when (_findingCancel.IsCancellationRequested) { return; }
                catch (Exception ex)
                {
                    LogUpdateFailed(ex);
                    // Network failures and timeouts are told apart from every other failure so the
                    // screen can say the update server could not be reached.
                    var unreachable = ex is HttpRequestException or TimeoutException or TaskCanceledException { InnerException: TimeoutException };
                    var problem = unreachable ? "Updates_Error_Unreachable" : "Updates_Error_Other";
                    Conduct(() => { _updateStatus = UpdateStatus.Failed; _updateProblem = problem; });
                    Conduct(PublishState);
                }
            });
        });
    }

    public void RestartToUpdate()
    {
        Conduct(() =>
        {
            if (_updateStatus != UpdateStatus.Ready) return;
            var updates = _options.Updates;
            if (updates is null) return;
            _updateStatus = UpdateStatus.Applying;
            PublishState();
            // PublishState runs first so the screen shows the update being applied before this
            // process ends.
            updates.ApplyAndRestart();   // Installs the new version and starts it; this one stops.
            _options.StopApp?.Invoke();
        });
    }

    private UpdateView? UpdateViewNow()
    {
        var updates = _options.Updates;
        if (updates is null) return null;
        // Where this install cannot update itself, the screen sees NotAvailable whatever was last
        // recorded.
        var shown = updates.CanUpdate ? _updateStatus : UpdateStatus.NotAvailable;
        return new UpdateView(updates.CurrentVersion, shown, _newVersion, _updateProgress, _updateProblem, _beyondLicence);
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Looking for, or downloading, a newer version failed.")]
    private partial void LogUpdateFailed(Exception error);

    private void SetHeard(long heard) => _hub.SetHeard(heard);
    private bool IsChosenSpectrumDetail(SpectrumDetail detail) =>
        detail.Id == _memory!.GetText(SpectrumDetailKey);
    private bool IsChosenScanCheck(ScanCheck check) =>
        check.Id == _memory!.GetText(ScanCheckKey);

    // The spectrum details the settings screen offers.
    private static readonly IReadOnlyList<SpectrumDetail> SpectrumDetails =
        [new("normal", 300, 32), new("fine", 150, 64), new("finest", 75, 128)];

    // The scan checks the settings screen offers.
    private static readonly IReadOnlyList<ScanCheck> ScanChecks =
        [new("careful", 4), new("quick", 2), new("fastest", 1)];

    private void PublishStateLater() => Conduct(PublishState);

    // A replay has come to an end: the next queued one is played, or the sound device is
    // let go of when nothing else needs it.
    private void ReplayFinished() => Conduct(() =>
    {
        // A queued replay takes the sound device straight over; only with an empty queue can it be
        // closed.
        if (_replayQueue.Count > 0)
            PlayNextQueued();
        else
        {
            CloseAudioIfIdle();
            PublishState();
        }
    });

    private Lane MakeLane(IReceiver receiver, int index) =>
        new(this, index, receiver, ReceiverSpec.Of(receiver));

    private Lane MakeLane(ReceiverSpec spec, int index) => MakeLane(index, spec);

    // One stretch of speech is added when it lasts long enough; its samples (at 16 kHz) are
    // kept only when there are enough of them.
    private static void AddSpeechStretch(TimeSpan start, TimeSpan end, ReadOnlySpan<float> audio,
        TimeSpan minimum, List<SpeechStretch> stretches)
    {
        // Stretches shorter than the minimum are dropped entirely.
        if (end - start < minimum) return;
        // Sample positions come from times at 16 kHz and are kept inside the audio; a stretch from
        // 1.5 s to 2.0 s covers samples 24000 to 32000.
        var from = Math.Clamp((int)(start.TotalSeconds * SpeechSampleRate), 0, audio.Length);
        var to = Math.Clamp((int)(end.TotalSeconds * SpeechSampleRate), 0, audio.Length);
        // A stretch shorter than MinSpeechSamples is still listed with its times, only without
        // samples.
        var samples = to - from < MinSpeechSamples ? null : audio[from..to].ToArray();
        stretches.Add(new SpeechStretch(start, end, samples));
    }

    internal static readonly TimeSpan NotWatchedAfter = TimeSpan.FromSeconds(1);

    internal static readonly TimeSpan TooShortToTellSpeech = TimeSpan.FromSeconds(1.5);

    // One connection shared by the whole program, built on first need; a request may take up
    // to ten minutes before it is given up on.
    private static readonly Lazy<HttpClient> SharedProgramConnection =
        new(() => new HttpClient { Timeout = TimeSpan.FromMinutes(10) });

    private static readonly TimeSpan StopPatience = TimeSpan.FromSeconds(3);

    private static readonly TimeSpan MorseMargin = TimeSpan.FromSeconds(0.15);

    private static readonly TimeSpan SpeechDetectorLag = TimeSpan.FromSeconds(0.5);

    // Names by which virtual audio cables are known.
    private static readonly string[] CableNames = ["CABLE Input", "VB-Audio", "VB-Cable", "BlackHole"];

    /// <summary>
    /// Revocation is looked at every seven days, checked for once a day.
    /// </summary>
    private static readonly TimeSpan RevocationInterval = TimeSpan.FromDays(7);
    private static readonly TimeSpan RevocationTick = TimeSpan.FromDays(1);

    /// <summary>
    /// Revocation checks give up after twenty seconds, while model downloads may take up to an
    /// hour.
    /// </summary>
    private static readonly Lazy<HttpClient> SharedRevocationConnection =
        new(() => new HttpClient { Timeout = TimeSpan.FromSeconds(20) });

    private static readonly Lazy<HttpClient> SharedModelConnection =
        new(() => new HttpClient { Timeout = TimeSpan.FromHours(1) });

    private sealed partial record ConversationEntry(
        DateTimeOffset EndedAt, long FrequencyHz, string Name, string Band, TimeSpan Duration, bool HadVoice, int Receiver)
    {
        public DateTimeOffset StartedAt { get; init; }
        public string? Language { get; init; }
        public SaidText? Said { get; init; }
        /// <summary>
        /// Empty rather than null when no parts were heard.
        /// </summary>
        public IReadOnlyList<SaidPart> Parts { get; init; } = [];
    }
}
