using Selrovel.Audio;
using Selrovel.Data;
using Selrovel.Devices;
using Selrovel.Devices.Airspy;
using Selrovel.Devices.BladeRf;
using Selrovel.Devices.HackRf;
using Selrovel.Devices.RtlSdr;
using Selrovel.Devices.Sdrplay;
using Selrovel.Dsp;
using Selrovel.Engine;
using Selrovel.Recording;
using Selrovel.Transcription;
using Selrovel.Ui.State;
using Selrovel.Voice;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.ML.OnnxRuntime;

namespace Selrovel.App;

public sealed partial class ScannerHost : IScannerControl, IHostedService, IDisposable
{
    /// <summary>The untagged receiver's index while it still names a lane, or null.</summary>
    private int? UntaggedReceiverHere =>
        _untaggedReceiver is int index && index < _lanes.Length ? index : null;

    /// <summary>The detector a channel is heard with, or null when no detector will start; read on the lane loops.</summary>
    private IVoiceActivityDetector? MakeVoiceDetector()
    {
        // Once a detector has failed to load, later channels get no detector at all instead of
        // retrying the native load each time.
        if (!_voiceUnavailable)
        {
            try
            {
                // A detector from the options wins; otherwise the built-in one reads for each
                // block only when the host is not running in real time.
                return _options.VoiceDetector?.Invoke()
                       ?? new SileroVoiceDetector(inline: !_options.RealTime);
            }
            catch (Exception exception) when (exception is DllNotFoundException
                or BadImageFormatException or TypeInitializationException
                or EntryPointNotFoundException or OnnxRuntimeException or InvalidOperationException)
            {
                // Only load and runtime failures are caught here; any other exception still
                // reaches the caller.
                _voiceUnavailable = true;
                LogRequestFailed(exception);
            }
        }
        return null;
    }

    /// <summary>Saves the profiles, keeps a copy of the list and publishes the state.</summary>
    private void RememberProfiles()
    {
        // The profiles are serialised before the copy is taken, so the saved text and the
        // published list come from the same state.
        var json = Profiles.Serialize(_profiles);
        _profileList = _profiles.ToArray();
        _memory.Do(store => store.SetSetting(ProfilesKey, json));
        PublishState();
    }

    private void ReplaceExclusions(IReadOnlyList<ProfileSpan> spans)
    {
        var wanted = new List<FrequencySpan>();
        var accepted = new List<ExclusionView>();
        // Spans are tried in start order, then end order, so each one is checked only against
        // those already accepted before it; a span the rules reject here is dropped, not reported.
        foreach (var span in spans.OrderBy(span => span.StartHz).ThenBy(span => span.EndHz))
        {
            if (ExclusionRules.Problem(span.StartHz, span.EndHz, accepted) == null)
            {
                wanted.Add(new FrequencySpan(span.StartHz, span.EndHz));
                accepted.Add(new ExclusionView(span.StartHz, span.EndHz));
            }
        }
        // An unchanged set touches neither the store nor the lanes, so re-applying the same list
        // costs nothing.
        if (wanted.SequenceEqual(_exclusions)) return;
        // The old spans are copied before the list is cleared, since the store write below deletes
        // them and the closure would otherwise see the new contents.
        var gone = _exclusions.ToArray();
        _exclusions.Clear();
        _exclusions.AddRange(wanted);
        _memory.Do(store =>
        {
            foreach (var span in gone) store.DeleteExclusion(span);
            foreach (var span in wanted) store.SaveExclusion(span);
        });
        // The empty action still stops and restarts every lane, which is what makes the new
        // exclusions take effect.
        WithEveryLaneStopped(() => { });
    }

    /// <summary>
    /// Sets which receiver the named band is scanned on, or clears it when none is
    /// given; remembered with the settings, and the lanes restart with the change.
    /// </summary>
    public void SetBandReceiver(string band, int? receiverIndex)
    {
        Conduct(() =>
        {
            // Only a known band can be given a receiver, and only a receiver that has a lane.
            if (band is null || !_bands.Any(view => view.Name == band)
                             || receiverIndex is int index && LaneAt(index) is null)
                return;
            // With a receiver, this differs when the band has no mapping yet or maps to another
            // one; without one, it differs only when a mapping exists to be cleared.
            var differs = receiverIndex is int wanted
                ? !_bandReceiver.TryGetValue(band, out var current) || current != wanted
                : _bandReceiver.ContainsKey(band);
            if (differs)
            {
                // Only the assignment is passed through Run; the removal is done directly inside
                // the conducted action.
                if (receiverIndex is int to) Run(() => _bandReceiver[band] = to);
                else _bandReceiver.Remove(band);
                RememberBandReceivers();
                WithEveryLaneStopped(() => { });
            }
        });
    }

    /// <summary>
    /// Saves a range the operator made by hand, in place of the range named by
    /// replaces (or of the same name), and restarts the lanes so it is scanned. A
    /// range the range rules reject, one named like the saved channels' band or one
    /// with an unknown modulation is ignored.
    /// </summary>
    public void SaveRange(string name, RangeView range, string? replaces = null)
    {
        Conduct(() =>
        {
            name = name?.Trim() ?? string.Empty;
            if (RangeRules.Problem(name, range, _bands, replaces, _tunable) != null
                || name == _options.SavedChannelsBandName || !TryModulation(range.Modulation, out var demodulation)) return;
            var saved = new ScanRange(name, range.StartHz, range.EndHz, range.StepHz, range.BandwidthHz, demodulation);
            // The range named by replaces is looked up first, then one with the new name, so
            // saving under an existing name overwrites that range instead of adding a duplicate.
            var i = _ownRanges.FindIndex(own => own.Name == (replaces ?? name));
            if (i < 0) i = _ownRanges.FindIndex(own => own.Name == name);
            // A rename is recorded only when an existing range with a different name is being
            // replaced.
            var renamed = i >= 0 && _ownRanges[i].Name != name;
            var oldName = renamed ? _ownRanges[i].Name : null;
            if (i >= 0) _ownRanges[i] = saved; else _ownRanges.Add(saved);
            // A renamed range keeps its receiver and its switch.
            if (oldName != null && _bandReceiver.Remove(oldName, out var receiver))
            {
                _bandReceiver[name] = receiver;
                RememberBandReceivers();
            }
            // A switched-off range stays switched off under its new name.
            if (oldName != null && _bandsOff.Remove(oldName)) { _bandsOff.Add(name); RememberBandsOff(); }
            _memory.Do(store =>
            {
                // The old name is deleted before the new range is saved, so the store never holds
                // both names.
                if (oldName != null) store.DeleteRange(oldName);
                store.SaveRange(saved);
            });
            WithEveryLaneStopped(() => { });
        });
    }

    /// <summary>
    /// Excludes a span from every sweep, saves it and restarts the lanes; a span the
    /// exclusion rules reject is ignored. What the editor's "Add" asks for.
    /// </summary>
    public void AddExclusion(long startHz, long endHz)
    {
        Conduct(() =>
        {
            // The span is checked against the exclusion view, not against the list of spans.
            if (ExclusionRules.Problem(startHz, endHz, _exclusionView) != null) return;
            var span = new FrequencySpan(startHz, endHz);
            _exclusions.Add(span);
            // The list is kept ordered by start, then end, which is the same order
            // ReplaceExclusions builds.
            _exclusions.Sort((a, b) => a.StartHz == b.StartHz ? a.EndHz.CompareTo(b.EndHz) : a.StartHz.CompareTo(b.StartHz));
            _memory.Do(store => store.SaveExclusion(span));
            WithEveryLaneStopped(() => { });
        });
    }

    /// <summary>
    /// Stops excluding a span, forgets it and restarts the lanes.
    /// What the editor's "Remove" asks for.
    /// </summary>
    public void RemoveExclusion(long startHz, long endHz)
    {
        Conduct(() =>
        {
            var span = new FrequencySpan(startHz, endHz);
            // Only an exact start and end match is removed; a span that is not listed leaves the
            // store and the lanes alone.
            if (_exclusions.Remove(span))
            {
                _memory.Do(store => store.DeleteExclusion(span));
                WithEveryLaneStopped(() => { });
            }
        });
    }

    /// <summary>
    /// Forgets a range the operator made by hand, with its switch and its receiver,
    /// and restarts the lanes. Only the operator's own ranges are deleted.
    /// </summary>
    public void DeleteRange(string name)
    {
        Conduct(() =>
        {
            // A name that belongs to a band, rather than to one of the operator's own ranges,
            // matches nothing here, so nothing is forgotten.
            if (_ownRanges.RemoveAll(own => own.Name == name) > 0)
            {
                if (_bandsOff.Remove(name)) RememberBandsOff();
                // The range's receiver mapping goes with it.
                if (_bandReceiver.Remove(name)) RememberBandReceivers();
                _memory.Do(store => store.DeleteRange(name));
                WithEveryLaneStopped(() => { });
            }
        });
    }

    /// <summary>
    /// Adds a receiver the operator named, builds its lane and remembers the
    /// receivers; nothing when the receiver cannot be read or may not be added.
    /// </summary>
    public void AddReceiver(NewReceiver receiver)
    {
        // The spec is read before entering Conduct, so a receiver that cannot be read is dropped
        // without queuing any work.
        var spec = ReceiverSpec.From(receiver);
        if (spec is null) return;
        Conduct(() =>
        {
            if (!CanAddNow(spec)) return;
            AddLaneNow(spec);
            RememberReceivers();
        });
    }

    /// <summary>True when this receiver can become a lane now — capacity, re-adding and device-family limits all pass.</summary>
    private bool CanAddNow(ReceiverSpec spec) =>
        _lanes.Length < MaxReceivers && MayAdd(spec)
        && (spec.Kind is not ("rtltcp" or "airspy" or "hackrf" or "bladerf" or "sdrplay" or "fobos" or "airspyhf" or "hydrasdr")
            || _lanes.All(lane => lane.Spec != spec)) // the same device is not added twice
        && (spec.Kind != "rtlusb" || _lanes.All(lane =>
            !(lane.Spec.Kind == "rtlusb" && lane.Spec.Host == spec.Host
              || lane.Spec.LocalPort == spec.Port))); // one lane per stick, and none on a local port already taken

    /// <summary>Makes a lane for the spec with every lane stopped, appends it and starts its loop while the host runs.</summary>
    private void AddLaneNow(ReceiverSpec spec) => WithEveryLaneStopped(() =>
    {
        // The new lane's index is the current count, so lane indexes keep matching their positions
        // in the array.
        var lane = MakeLane(_lanes.Length, spec);
        _realised.Clear();
        // A new array is assigned instead of adding to the old one, so code that has read the old
        // array keeps a consistent copy.
        _lanes = [.. _lanes, lane];
        RefreshRawStreams();
        // A loop is started only while the host runs; otherwise the lane waits for the next start.
        lock (_loopsGate)
            if (_running) _loops.Add(StartLoop(lane));
    });

    /// <summary>
    /// Starts a search for attached receivers in the background unless one is
    /// running, then publishes what it found and the survey of receiver kinds.
    /// </summary>
    public void FindReceivers()
    {
        lock (_foundGate)
        {
            // At most one search runs at a time, and none starts after disposal.
            if (_isFinding || _disposed) return;
            _isFinding = true;
            _finding = Task.Run(async () =>
            {
                var found = await SearchForReceiversAsync().ConfigureAwait(false);
                // Surveyed outside the gate, like the search.
                var (surveyed, failed) = SurveyKinds();
                // Disposal can happen while the search runs, so the gate is taken again and the
                // results are dropped when the host is gone.
                lock (_foundGate)
                {
                    if (_disposed) { _isFinding = false; return; }
                    (_found, _surveyed, _usbFailedToStart) = (found, surveyed, failed);
                    _hasLooked = true;
                    _isFinding = false;
                }
                PublishState();
            });
        }
        // The state is published right away, so the searching flag shows before any results
        // arrive.
        PublishState();
    }

    /// <summary>Shows the host's chooser and takes rtl_tcp.exe from what it returns; what the setting screen's button asks for.</summary>
    public void ChooseRtlTcp(string title)
    {
        if (_options.ChooseProgram is not { } choose || _options.Programs is not { } programs) return;
        Task.Run(() =>
        {
            string? path;
            try { path = choose(title); }
            catch (Exception exception) { LogChooseFailed(exception); return; }
            // The chooser may return after disposal, so the host is checked again before any state
            // changes.
            if (path is null || _disposed) return; // nothing chosen, or the host is gone
            // Only the file's base name is compared, ignoring case, so any folder and extension
            // are accepted.
            if (!string.Equals(Path.GetFileNameWithoutExtension(path), "rtl_tcp", StringComparison.OrdinalIgnoreCase))
            {
                _rtlTcpNotChosen = Path.GetFileName(path);
                PublishState();
                return;
            }
            UseRtlTcp(programs, path);
        });
    }

    /// <summary>
    /// On Windows, copies a receiver kind's libraries from an SDR# folder, found
    /// among the usual places, into the libraries folder when they are not
    /// available yet.
    /// </summary>
    private void FetchFromSdrSharp(string kind, Func<bool> available)
    {
        // An explicit OnWindows setting overrides the real operating system.
        if ((_options.OnWindows ?? OperatingSystem.IsWindows())
            && _options.LibrariesFolder is { Length: > 0 } destination
            && SdrSharpLibraries.FilesOf(kind) is { } files)
        {
            try
            {
                // Already there: nothing to copy.
                if (available()) return;
                // Roots from the options replace the usual places under the user profile.
                var roots = _options.SdrSharpRoots ?? SdrSharpLibraries.UsualRoots(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
                if (SdrSharpLibraries.FindFolder(roots, files, Directory.EnumerateDirectories, File.Exists) is { } found)
                {
                    SdrSharpLibraries.Copy(found, destination, files);
                    var names = string.Join(", ", files);
                    LogLibrariesCopied(names, found, destination);
                }
            }
            catch (Exception exception) { LogLibraryCopyFailed(exception, kind); }
        }
    }

    /// <summary>
    /// Takes a receiver kind's library from the file the operator chooses and
    /// searches for receivers again. For an SDR# library the files are copied from
    /// the chosen file's folder; for SDRplay the driver is pointed at the chosen
    /// file and the choice remembered. A file of another name is reported and
    /// nothing is done with it; a failed copy is logged.
    /// </summary>
    public void ChooseLibrary(string kind, string title)
    {
        // On any operating system: the chooser is the host's own.
        if (_options.ChooseProgram is not { } choose || (kind != "sdrplay" && SdrSharpLibraries.FilesOf(kind) is null)) return;
        Task.Run(() =>
        {
            string? path;
            try { path = choose(title); }
            catch (Exception exception) { LogChooseFailed(exception); return; }
            if (path is null || _disposed) return; // nothing chosen, or the host is gone
            var fileName = Path.GetFileName(path);
            // For an SDR# library the chosen file must carry its first file's name;
            // for SDRplay it must be the API library, which the driver then loads.
            if (SdrSharpLibraries.FilesOf(kind) is { } names)
            {
                // The first file in the kind's list stands for the whole set, and the rest are
                // copied from the same folder.
                if (!string.Equals(fileName, names[0], StringComparison.OrdinalIgnoreCase)
                    || _options.LibrariesFolder is not { Length: > 0 } destination)
                {
                    _libraryNotChosen = new LibraryNotChosen(kind, fileName);
                    PublishState();
                    return;
                }
                var folder = Path.GetDirectoryName(path) ?? string.Empty;
                try
                {
                    SdrSharpLibraries.Copy(folder, destination, names);
                    var copied = string.Join(", ", names);
                    LogLibrariesCopied(copied, folder, destination);
                }
                catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
                {
                    LogLibraryCopyFailed(exception, kind);
                    return;
                }
                // The earlier complaint is cleared only after the copy succeeded; a failed copy
                // returns before this and leaves it as it was.
                _libraryNotChosen = null;
                FindReceivers(); // search again with the library in place
                return;
            }
            if (!SdrplayNativeLibrary.IsItsLibrary(fileName))
            {
                _libraryNotChosen = new LibraryNotChosen(kind, fileName);
                PublishState();
                return;
            }
            _libraryNotChosen = null;
            // The same native library instance is kept, so the chosen path stays in force for
            // later service starts and restarts.
            var sdrplay = _sdrplay ?? (_sdrplay = _options.Sdrplay ?? new SdrplayNativeLibrary());
            sdrplay.UseLibraryAt(path);
            _memory.Do(store => store.SetSetting(SdrplayLibraryChoiceKey, path));
            FindReceivers(); // search again with the chosen library
        });
    }

    /// <summary>
    /// Makes path the rtl_tcp.exe the receivers start, remembers the choice and
    /// searches for receivers again.
    /// </summary>
    private void UseRtlTcp(IProgramRunner programs, string path)
    {
        // The chosen path is recorded first and the "not chosen" and "gone" notices are cleared,
        // so the published state shows only the new choice.
        var next = path;
        _rtlTcpNotChosen = null;
        _rtlTcpChosen = next;
        _rtlTcpChosenGone = null;
        programs.Choose("rtl_tcp", path);
        _memory.Do(store => store.SetSetting(RtlTcpChoiceKey, path));
        FindReceivers();
    }

    /// <summary>Whether rtl_tcp.exe can be downloaded: on Windows, with a programs folder and a program runner.</summary>
    private bool CanDownloadRtlTcp =>
        (_options.OnWindows ?? OperatingSystem.IsWindows()) && _options.ProgramsFolder is { Length: > 0 } && _options.Programs is not null;

    /// <summary>Starts SDRplay's service through the host's native library, or a new one.</summary>
    public void StartSdrplayService() => (_sdrplay ??= _options.Sdrplay ?? new SdrplayNativeLibrary()).StartService();

    /// <summary>
    /// Restarts SDRplay's service and, once it has, waits up to the listing wait
    /// for the SDRplay receivers whose lanes failed or hold a stand-in to be listed
    /// again, then starts the lanes again.
    /// </summary>
    public void RestartSdrplayService()
    {
        var sdrplay = _sdrplay ??= _options.Sdrplay ?? new SdrplayNativeLibrary();
        var done = sdrplay.RestartService();
        LogSdrplayServiceRestart(done ? "done" : "not done", sdrplay.LastRestartLog ?? "(the script wrote nothing)");
        // When the restart fails, the lanes are not started again.
        if (!done) return;
        var sdrplayOptions = _options.SdrplayOptions;
        var waiting = _lanes
            .Where(lane => lane.Spec.Kind == "sdrplay" && (lane.HasFailed || lane.HoldsAStandIn))
            .Select(lane => lane.Spec.Host).ToArray();
        var deadline = sdrplayOptions.Time.GetUtcNow() + sdrplayOptions.ListingWait;
        // Listing is polled until every waiting serial shows up or the wait runs out; either way
        // the lanes start afterwards.
        while (waiting.Length != 0 && sdrplayOptions.Time.GetUtcNow() < deadline)
        {
            var listed = SdrplayReceiver.List(sdrplay, sdrplayOptions);
            if (waiting.All(serial => listed.Any(device => string.Equals(device.Item1, serial, StringComparison.OrdinalIgnoreCase))))
                break; // every waiting receiver is listed again
            sdrplayOptions.Wait(sdrplayOptions.ListingPoll);
        }
        Start();
    }

    /// <summary>
    /// Downloads rtl_tcp.exe into the programs folder in the background and
    /// chooses it when the download is done; otherwise records why it was not.
    /// Nothing when downloading is not possible or one is already running.
    /// </summary>
    public void DownloadRtlTcp()
    {
        Conduct(() =>
        {
            // A download that is still running blocks a second one, because _rtlTcpDownload is
            // cleared only when the result comes back.
            if (!CanDownloadRtlTcp || _rtlTcpDownload is not null || _options.Programs is not { } programs) return;
            _rtlTcpDownloader ??= new RtlTcpDownloader(_options.ProgramsFolder, _options.ProgramConnection ?? SharedProgramConnection.Value);
            var downloader = _rtlTcpDownloader;
            _rtlTcpDownloadProgress = 0;
            _rtlTcpDownloadProblem = null;
            var cancel = _rtlTcpDownload = new CancellationTokenSource();
            var token = cancel.Token;
            // The task is given no cancellation token, so it always runs and hands its result
            // back; only the download itself sees the token.
            _ = Task.Run(async () =>
            {
                var result = await downloader.DownloadAsync(_options.RtlTcpRelease, new RtlTcpDownloadProgress(this), token).ConfigureAwait(false);
                // The result is applied through Conduct, so it is serialised with the operator's
                // other edits.
                Conduct(() =>
                {
                    _rtlTcpDownload = null;
                    _rtlTcpDownloadProblem = result switch
                    {
                        ProgramDownload.Mismatch => "Receiver_Found_GetRtlTcp_Error_Mismatch",
                        ProgramDownload.NotDownloaded => "Receiver_Found_GetRtlTcp_Error_Download",
                        _ => null,
                    };
                    // Only a finished download is chosen; a cancelled or failed one leaves the
                    // current choice as it was.
                    if (result == ProgramDownload.Done)
                        UseRtlTcp(programs, downloader.RtlTcpPath);
                    PublishState();
                });
            }, CancellationToken.None);
            PublishState();
        });
    }

    /// <summary>Cancels a running rtl_tcp.exe download.</summary>
    public void CancelRtlTcpDownload() => Conduct(() => _rtlTcpDownload?.Cancel());
}
