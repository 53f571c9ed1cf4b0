using System.Globalization;
using System.Runtime.InteropServices;
using Selrovel.Audio;
using Selrovel.Data;
using Selrovel.Dsp;
using Selrovel.Engine;
using Selrovel.Licensing;
using Selrovel.Recording;
using Selrovel.Ui.State;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;

namespace Selrovel.App;

/// <summary>Runs the scanner against the devices in the background and shares the state the webpage reads.</summary>
public sealed partial class ScannerHost : IScannerControl, IHostedService, IDisposable
{
    /// <summary>
    /// Replay needs a recorder and somewhere to send the sound: an open output, an audio device
    /// that has not failed, or a host that is not running in real time.
    /// </summary>
    private bool CanReplay =>
        _recorder is not null &&
        (_output is not null || (_options.Audio is not null && !_audioUnavailable) || !_options.RealTime);

    public void Replay(long frequencyHz) => Conduct(() =>
    {
        string? recording;
        lock (_stateGate)
            recording = _recent.Find(heard => heard.FrequencyHz == frequencyHz)?.RecordingPath;
        if (!CanReplay || _recorder is null || recording is null) return;
        _recorder.Flush();
        var file = Path.Combine(_recorder.Folder, recording);
        // The button is showing a recording that has gone.
        if (!File.Exists(file)) return; // the button is showing a recording that has gone
        OpenAudio();
        _replaying = OpusFileReader.ReadInfo(file);
        _replay.Play(frequencyHz, OpusFileReader.ReadAll(file), file);
        PublishState();
    });

    /// <summary>The recorders and their folders, the same whether this is the first start or a later one.</summary>
    private void OpenRecorders(string folder)
    {
        _recorder = new TransmissionRecorder(folder, runThread: _options.RealTime)
        {
            Limit = _recordingSetUp && _recordingSettings is { } settings ? LimitOf(settings) : null,
        };
        _recorder.Checked += OnRecordingsChecked;
        _recorder.Failed += OnRecordingFailed;
        _iqRecorder = new IqRecorder(Path.Combine(folder, "IQ"), runThread: _options.RealTime);
        _iqRecorder.Failed += OnRecordingFailed;
    }

    private static FolderLimit? LimitOf(RecordingSettingsView settings) =>
        new((long)(settings.LimitMb * 1_000_000.0),
            settings.DeleteOldest ? WhenFull.DeleteOldest : WhenFull.StopRecording);

    /// <summary>What the housekeeping found, when the recordings have come close to their limit.</summary>
    private void OnRecordingsChecked(FolderCheck check)
    {
        if (!check.IsFull) return;
        Conduct(() =>
        {
            if (_recordingOn)
            {
                _recordingOn = false;
                _recordingFull = true;
                // Remembering it as off keeps recording from coming back on by itself at the next
                // start.
                _memory.Remember(RecordingKey, 0);
                RefreshRaw();
                PublishState();
            }
            // The IQ recordings are stopped rather than left to grow.
            if (_lanes.Any(lane => lane.IsIqRecording))
            {
                ToEveryLane(lane => lane.Enqueue(lane.StopIqRecording));
                _iqStoppedFull = true;
                PublishState();
            }
        });
    }

    /// <summary>What went wrong in the recorders, which turns recording off.</summary>
    private void OnRecordingFailed(Exception error)
    {
        LogRecordingFailed(error);
        Conduct(() =>
        {
            if (_recordingOn)
            {
                _recordingOn = false;
                _memory.Remember(RecordingKey, 0);
                RefreshRaw();
            }
            // The failure is shown even when recording was already off, because the IQ recorder
            // reports to the same place.
            _recordingFailed = true;
            PublishState();
        });
    }

    /// <summary>Read the transmissions that were recorded on one day, for the recordings screen.</summary>
    public void ShowRecordings(string? day)
    {
        var recorder = _recorder;
        if (recorder is null || _disposed) return;
        _recordingsAsked = true;
        int generation;
        lock (_listingGate)
        {
            // Each request takes a new generation number. A slower listing that finishes after a
            // newer one started can then tell it has been overtaken.
            generation = ++_listingGeneration;
            _listingRecordings = true;
        }
        PublishState();
        Task.Run(() =>
        {
            try
            {
                // Let the latest recording be written before the folder is read.
                recorder.Flush();
                var (days, chosen, recordings) = ListRecordings(recorder.Folder, day);
                ListingRead?.Invoke();
                // Only the newest request writes the result.
                lock (_listingGate)
                    if (generation == _listingGeneration)
                    {
                        _recordingDays = days;
                        _recordingsDay = chosen;
                        _recordings = recordings;
                    }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
            {
                LogRecordingsNotListed(ex);
            }
            finally
            {
                // The newest request switches the screen over; one that has been overtaken leaves
                // the listing to it, so a hurried change of day cannot switch it off under its feet.
                lock (_listingGate)
                    if (generation == _listingGeneration) _listingRecordings = false;
                PublishState();
                ListingDone?.Invoke();
            }
        });
    }

    /// <summary>Called when a listing has been read, before its result is written.</summary>
    internal Action? ListingRead { get; set; }

    /// <summary>Called when a listing has finished, whether it wrote its result or was overtaken.</summary>
    internal Action? ListingDone { get; set; }

    /// <summary>The days to offer and the entries that belong to one of them, enriched with the
    /// names and tones the memory still knows. Runs in the background, so that listing a day's
    /// worth of files does not hold up the scanner that is being spoken to.</summary>
    private (IReadOnlyList<RecordingDayView> Days, string? Day, IReadOnlyList<RecordingView> Recordings)
        ListRecordings(string folder, string? day)
    {
        IReadOnlyList<RecordingDayView> days =
            [.. RecordingLibrary.ListDays(folder).Select(found => new RecordingDayView(found.Day, found.Count))];
        // With no day asked for, the first day offered is used. With no days at all, the result is
        // empty.
        var chosen = day ?? (days.Count > 0 ? days[0].Day : null);
        if (chosen is null) return (days, null, []);

        // The memory holds the names and tones that were confirmed then, keyed on the recording.
        var fromMemory = new Dictionary<string, ActivityEntry>(StringComparer.Ordinal);
        if (DateTime.TryParseExact(chosen, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var date))
        {
            // A day either way of the chosen one, to take in the time it is local to.
            var from = new DateTimeOffset(date.AddDays(-1), _time.LocalTimeZone.GetUtcOffset(date));
            // At most 20,000 entries are read. On a busier window, some names and tones may be
            // missing from the listing.
            foreach (var entry in _memory.GetActivity(limit: 20_000,
                         from, from.AddDays(3), talkOnly: false))
            {
                var path = entry.RecordingPath;
                if (path is not null)
                    fromMemory[Path.IsPathRooted(path) ? path : Path.Combine(folder, path)] = entry;
            }
        }

        var recordings = new List<RecordingView>();
        foreach (var recording in RecordingLibrary.ListDay(folder, chosen))
        {
            var info = recording.Facts.Info;
            fromMemory.TryGetValue(recording.Path, out var entry);
            // Each match is removed, so whatever is left afterwards is a memory whose file has
            // gone.
            fromMemory.Remove(recording.Path);
            recordings.Add(new RecordingView(recording.Path, info.StartedAt, recording.Facts.Duration,
                info.FrequencyHz, entry?.Name ?? info.Name, info.Band, entry?.Modulation ?? info.Modulation,
                info.Receiver, info.ReceiverName)
            {
                CtcssHz = entry?.CtcssHz ?? info.CtcssHz,
                DcsCode = entry?.DcsCode ?? info.DcsCode,
                Text = entry?.Text,
                HadVoice = entry?.HadVoice,
                HasRaw = File.Exists(Path.ChangeExtension(recording.Path, ".disc.wav")),
            });
        }

        // A recording that has gone leaves behind a memory of one on a day it no longer has.
        var prefix = Path.Combine(folder, chosen) + Path.DirectorySeparatorChar;
        foreach (var (stale, entry) in fromMemory)
        {
            // Only leftovers under the chosen day's folder are shown. The window also spans the
            // neighbouring days.
            if (!stale.StartsWith(prefix, StringComparison.Ordinal)) continue;
            recordings.Add(new RecordingView(stale, entry.EndedAt - entry.Duration, entry.Duration,
                entry.FrequencyHz, entry.Name, entry.Band, entry.Modulation, entry.Receiver, "")
            {
                CtcssHz = entry.CtcssHz, DcsCode = entry.DcsCode, Text = entry.Text,
                HadVoice = entry.HadVoice, IsMissing = true,
            });
            // The link to the lost file is cleared, so the next listing no longer shows it as
            // missing.
            _memory.Do(store => store.ClearRecordingPath(entry.RecordingPath));
        }
        IReadOnlyList<RecordingView> newestFirst =
            [.. recordings.OrderByDescending(recording => recording.StartedAt)
                .ThenByDescending(recording => recording.Path, StringComparer.Ordinal)];
        return (days, chosen, newestFirst);
    }

    public void PlayRecordingsFrom(string path) => Conduct(() =>
    {
        var recordings = _recordings;
        var first = recordings.FirstOrDefault(recording => recording.Path == path);
        if (first is null) return;
        _replayQueue.Clear();
        // The queue holds the recordings from the chosen one's start time onward, oldest first. It
        // skips the chosen one, which plays now, and any that are missing.
        foreach (var recording in recordings
                     .Where(recording => !recording.IsMissing && recording.StartedAt >= first.StartedAt && recording.Path != path)
                     .OrderBy(recording => recording.StartedAt)
                     .ThenBy(recording => recording.Path, StringComparer.Ordinal))
            _replayQueue.Enqueue(recording.Path);
        PlayOne(path);
    });

    /// <summary>Move on to the next recording of the series that was chosen.</summary>
    public void SkipRecording() => Conduct(PlayNextQueued);

    private void PlayNextQueued()
    {
        // A queued file that can no longer be played is skipped. When nothing playable is left,
        // replay stops and the audio is released.
        while (_replayQueue.TryDequeue(out var queued))
            if (PlayOne(queued)) return;
        _replay.Stop();
        CloseAudioIfIdle();
        PublishState();
    }

    /// <summary>Play one recording on its own.</summary>
    public void PlayRecording(string path) => Conduct(() =>
    {
        _replayQueue.Clear();
        PlayOne(path);
    });

    /// <summary>Put a recording's raw signal through the digital decoders, as though it had just been received.</summary>
    public void SendRawToDecoders(string path) => Conduct(() =>
    {
        var taps = RawTapsNow();
        if (taps is null || _recorder is null || string.IsNullOrWhiteSpace(path)) return;
        _recorder.Flush();
        var full = Path.GetFullPath(path);
        // The separator is added after trimming so that a sibling folder whose name starts the
        // same, such as "Recordings2" beside "Recordings", does not pass the prefix test.
        var folder = Path.GetFullPath(_recorder.Folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Only a raw ".disc.wav" file inside the recordings folder is sent. A path from the page
        // that resolves outside it, or to another kind of file, is ignored.
        if (!full.StartsWith(folder, StringComparison.Ordinal) ||
            !full.EndsWith(".disc.wav", StringComparison.OrdinalIgnoreCase) || !File.Exists(full)) return;
        var (rate, samples) = WavFileReader.ReadRaw(full);
        // The decoder taps are fed only 48 kHz raw audio. A file at any other rate is dropped
        // rather than resampled.
        if (rate != 48_000) return;
        _rawReplay.Play(full, samples, taps);
        _rawStream = null;
        _rawChoices = [];
        PublishState();
    });

    /// <summary>Let go of a recording that has been sent to the decoders.</summary>
    public void StopSendingRaw() => Conduct(() =>
    {
        _rawReplay.Stop();
        PublishState();
    });

    private bool PlayOne(string path)
    {
        if (!CanReplay || _recorder is null || string.IsNullOrWhiteSpace(path)) return false;
        _recorder.Flush(); // the exact recording, if it is still being written
        var full = Path.GetFullPath(path);
        var folder = Path.GetFullPath(_recorder.Folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        if (!full.StartsWith(folder, StringComparison.Ordinal) || !File.Exists(full)) return false;
        var facts = OpusFileReader.ReadInfo(full);
        if (facts is null) return false;
        OpenAudio();
        _replaying = facts;
        _replay.Play(facts.Info.FrequencyHz, OpusFileReader.ReadAll(full), full);
        PublishState();
        return true;
    }

    private ReplayView? ReplayView()
    {
        var path = _replay.Path;
        if (path is null || _replaying is null) return null;
        return new ReplayView(path, _replaying.Info.FrequencyHz, _replaying.Info.Name, _replaying.Info.StartedAt,
            _replay.Position, _replay.Length, _replayQueue.Count);
    }

    // The configuration screen's link to the Visual C++ runtime, opened by the host.
    public void OpenVisualCppDownload() =>
        _options.OpenLink?.Invoke("https://aka.ms/vs/17/release/vc_redist.x64.exe");

    // The folders the configuration screen shows, by name rather than by path, so that the screen
    // does not need to know where any of them is kept.
    public void OpenFolder(string which)
    {
        var folder = which switch
        {
            "recordings" => _recorder?.Folder,
            "data" => _options.DataFolder,
            "logs" => _options.LogsFolder,
            "libraries" => _options.LibrariesFolder,
            _ => null,
        };
        if (folder is { Length: > 0 }) _options.OpenFolder?.Invoke(folder);
    }

    public void StopReplay() => Conduct(() =>
    {
        _replayQueue.Clear();
        _replay.Stop();
        CloseAudioIfIdle();
        PublishState();
    });

    public void DeleteRecording(string path) => Conduct(() =>
    {
        // Re-listing the day shows the deletion. A failed deletion leaves the listing as it is.
        if (DeleteOne(path)) ShowRecordings(_recordingsDay);
    });

    public void DeleteSpeechlessRecordings() => Conduct(() =>
    {
        var deleted = false;
        foreach (var recording in _recordings.Where(recording => recording.HadVoice == false && !recording.IsMissing))
            deleted |= DeleteOne(recording.Path);
        if (deleted) ShowRecordings(_recordingsDay);
    });

    private bool DeleteOne(string path)
    {
        var recorder = _recorder;
        if (recorder is null || string.IsNullOrWhiteSpace(path)) return false;
        var full = Path.GetFullPath(path);
        var folder = Path.GetFullPath(recorder.Folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // Only ".opus" recordings inside the recordings folder are deleted, so a path sent from
        // the page cannot reach other files.
        if (!full.StartsWith(folder, StringComparison.Ordinal) || !full.EndsWith(".opus", StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(full)) return false;
        // The queue is rebuilt without the deleted file, keeping the order of the rest, because a
        // queue cannot drop an item from its middle.
        if (_replayQueue.Contains(full))
        {
            var rest = _replayQueue.Where(queued => queued != full).ToArray();
            _replayQueue.Clear();
            foreach (var queued in rest) _replayQueue.Enqueue(queued);
        }
        // This moves on before the file is deleted, so the player never holds a recording that no
        // longer exists.
        if (_replay.Path == full) PlayNextQueued(); // the one being played is gone out from under it
        try
        {
            File.Delete(full);
            RemoveEmptyFolders(Path.GetDirectoryName(full), folder);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The memory forgets the recording all the same.
            LogRecordingNotDeleted(ex);
        }
        // The memory may have stored the path as absolute, as given, as relative, or with forward
        // slashes. Every form is cleared so no stale link is left behind.
        var relative = Path.GetRelativePath(recorder.Folder, full);
        _memory.Do(store =>
        {
            foreach (var form in new[] { full, path, relative, relative.Replace('\\', '/') }.Distinct(StringComparer.Ordinal))
                store.ClearRecordingPath(form);
        });
        return true;
    }

    /// <summary>Take away the folders a deletion has left empty, but no further back than the
    /// station's own recordings folder.</summary>
    private static void RemoveEmptyFolders(string? from, string stopAt)
    {
        var folder = from;
        // The climb stops at the recordings folder itself. With the separator added, a folder
        // equal to stopAt has the same length and is kept, and a folder outside it fails the
        // prefix test.
        while (folder is not null && folder.Length > 0 &&
               (folder + Path.DirectorySeparatorChar).Length > stopAt.Length &&
               (folder + Path.DirectorySeparatorChar).StartsWith(stopAt, StringComparison.Ordinal))
        {
            // A folder still holding anything ends the climb, since every folder above it is then
            // not empty either.
            if (Directory.EnumerateFileSystemEntries(folder).Any()) return;
            Directory.Delete(folder);
            folder = Path.GetDirectoryName(folder);
        }
    }

    public void SetHeld(long frequencyHz, bool held) => Conduct(() => ToEveryLane(lane => lane.SetHeld(frequencyHz, held)));

    public void GoTo(long frequencyHz) => Conduct(() =>
    {
        // The first receiver that takes part and has the channel goes to it.
        var lane = _lanes.FirstOrDefault(lane => lane.TakesPart && lane.HasChannel(frequencyHz));
        if (lane is not null) lane.Enqueue(() => lane.GoTo(frequencyHz));
    });

    /// <summary>Bring a receiver into the scan's agreement from the screen, before it has heard anything.</summary>
    public void LetIn(long frequencyHz) => Conduct(() =>
    {
        lock (_scheduleGate)
            _letIn.Add(frequencyHz);
        ToEveryLane(lane => lane.LetIn(frequencyHz));
    });

    /// <summary>Turn one receiver's own IQ recording on or off, at a given tuning.</summary>
    public void SetReceiverIqRecording(int receiverIndex, bool recording, int tuning = -1) =>
        Conduct(() =>
        {
            // An index from the page that is out of range is ignored.
            if (receiverIndex < 0 || receiverIndex >= _lanes.Length) return;
            var lane = _lanes[receiverIndex];
            var allowed = recording && Allows(Feature.IqFiles);
            lane.Enqueue(() => lane.SetReceiverIqRecording(allowed, tuning, 0, long.MaxValue));
        });

    public void SetIqRecording(long frequencyHz, bool recording) =>
        Conduct(() => ToEveryLane(lane => lane.SetIqRecording(frequencyHz, recording && Allows(Feature.IqFiles))));

    /// <summary>Record a channel's own IQ stream, for the time asked, keeping it where it lives already.</summary>
    public void RecordIq(long frequencyHz, int seconds, int receiverIndex = -1) => Conduct(() =>
    {
        if (!Allows(Feature.IqFiles) || _iqRecorder is null || _recordingSettings is null) return;
        // The recording needs the scanner running.
        if (!_wantScanning) StartNow(); // the recording needs the scanner running
        if (receiverIndex < 0)
        {
            // The first receiver whose tuning already holds the channel records it, unless it is
            // recording already or another receiver is recording that span.
            foreach (var lane in _lanes)
            {
                var tuning = lane.TuningHolding(frequencyHz);
                if (tuning >= 0 && !lane.IsIqRecording && !RecordedByAnother(lane, lane.SpanOf(tuning)))
                {
                    StartIq(lane, tuning, seconds);
                    return;
                }
            }
            return;
        }

        var one = LaneAt(receiverIndex);
        if (one is null || one.IsIqRecording || !one.TakesPart) return;
        // A window the receiver already holds keeps its view...
        var holding = one.TuningHolding(frequencyHz);
        // ...and failing that, in a pooled scan, a screen it could get to.
        if (holding < 0 && _pooled)
            holding = one.ScreenHolding(frequencyHz);
        // In a scan that is not pooled, a receiver that can retune is pinned to the ranges that hold
        // the channel, and the lanes are restarted so that it takes them up.
        if (holding < 0 && !_pooled && one.CanRetune)
        {
            var names = _scannedChannels
                .Where(channel => channel.LowEdgeHz <= frequencyHz && frequencyHz <= channel.HighEdgeHz)
                .Select(channel => channel.RangeName).Distinct(StringComparer.Ordinal).ToArray();
            if (names.Length == 0) return;
            foreach (var name in names) _iqPins[name] = one.Index;
            // Stopping and restarting every lane makes the receiver take up the ranges it is now
            // pinned to.
            WithEveryLaneStopped(() => { });
            holding = one.TuningHolding(frequencyHz);
            if (holding < 0)
            {
                // If the pins did not bring the channel within reach, they are released so the
                // other receivers are not left constrained.
                ReleaseIqPins(one);
                return;
            }
        }

        if (holding < 0 || RecordedByAnother(one, one.SpanOf(holding))) return;
        if (_pooled)
        {
            lock (_scheduleGate)
            {
                // A tuning beyond the screens that are known is not claimed, but its recording
                // still goes ahead.
                if (holding < _ownerOfScreen.Length)
                {
                    _ownerOfScreen[holding] = one.Index;
                    _recordedScreen[holding] = one.Index;  // the screen stays the receiver's own until the recording finishes
                }
            }
            // The screens that carry a recording are not assigned competitively.
            Schedule(); // the screens that carry a recording are not assigned competitively
        }
        StartIq(one, holding, seconds);
    });

    /// <summary>Begin one receiver's own IQ recording, for the time asked, on a screen at a given tuning.</summary>
    private void StartIq(Lane lane, int tuning, int seconds)
    {
        var limit = _recorder?.Limit;
        var room = limit is null
            ? long.MaxValue
            : Math.Max(0, limit.Bytes - FolderLimit.Measure(_recordingSettings!.Folder));
        // A new recording clears the earlier full-folder notice.
        _iqStoppedFull = false;
        lane.Enqueue(() => lane.SetReceiverIqRecording(true, tuning, Math.Max(0, seconds), room));
        PublishState();
    }

    /// <summary>
    /// Two spans overlap only if each starts before the other ends, so spans that only touch at an
    /// edge do not count as shared. For example, 100–200 and 200–300 are both free to record.
    /// </summary>
    private bool RecordedByAnother(Lane lane, (long Low, long High) span) =>
        _lanes.Any(other => other != lane && other.IqSpan is var theirs && theirs.HasValue
                            && theirs.Value.Low < span.High && span.Low < theirs.Value.High);

    private void IqEnded(Lane lane) => Conduct(() =>
    {
        lock (_scheduleGate)
            for (var index = 0; index < _recordedScreen.Length; index++)
                if (_recordedScreen[index] == lane.Index) _recordedScreen[index] = -1;
        if (_iqPins.ContainsValue(lane.Index)) ReleaseIqPins(lane);
        PublishState();
    });
}
