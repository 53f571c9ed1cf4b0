using Selrovel.Devices;
using Selrovel.Engine;
using Selrovel.Ui.State;
using Microsoft.Extensions.Hosting;

namespace Selrovel.App;

/// <summary>
/// The application heart. One <b>receiver</b> per card, each on a thread of its own,
/// and a <b>conductor</b> thread that applies every change to the tables the
/// receivers share. A per-band pin decides which receiver scans a band.
/// </summary>
public sealed partial class ScannerHost : IScannerControl, IHostedService, IDisposable
{
    /// <summary>
    /// Takes one receiver out of the router: stops it, retires it, and drops every
    /// trace of it — the pins it was holding are removed and the labels its tunes
    /// showed are cleared — so a re-added receiver has no standing among them. Runs
    /// with every lane stopped, so no receiver is reading those maps in the middle.
    /// </summary>
    private void RemoveLaneNow(Lane lane)
    {
        // The index is read before renumbering below changes it; every pin comparison uses the old
        // position of the removed receiver.
        var receiverIndex = lane.Index;
        WithEveryLaneStopped(() =>
        {
            // As its cards leave, so do the labels they showed.
            Array.ForEach(_lanes, other => other.RememberLabel(string.Empty));

            // The removed lane is dropped from the array before pins are shifted, so a pin equal
            // to an index of the new array already means the receiver that moved up.
            _lanes = _lanes.Where(other => other != lane).ToArray();
            RefreshRawStreams();

            // A pin on a later receiver follows the ones above it down.
            foreach (var (band, pinnedTo) in _bandReceiver.ToArray())
                if (pinnedTo == receiverIndex)
                    _bandReceiver.Remove(band);
                else if (pinnedTo > receiverIndex)
                    Run(() => _bandReceiver[band] = pinnedTo - 1);
            foreach (var (tag, pinnedTo) in _tagReceiver.ToArray())
                if (pinnedTo == receiverIndex)
                    _tagReceiver.Remove(tag);
                else if (pinnedTo > receiverIndex)
                    Run(() => _tagReceiver[tag] = pinnedTo - 1);
            // Untagged traffic follows the same rule as the pins: cleared if it sat on the removed
            // receiver, shifted down by one if it sat on a later one, unchanged if earlier or
            // null.
            _untaggedReceiver = _untaggedReceiver == receiverIndex ? null
                : _untaggedReceiver is { } up && up > receiverIndex ? up - 1 : _untaggedReceiver;
            // Both pin lists are written after the shifts, which Run applies at once, so what is
            // written holds the shifted numbers.
            RememberBandReceivers();
            RememberTagReceivers();

            // The cards are renumbered.
            for (var i = 0; i < _lanes.Length; i++)
            {
                // Indices are reassigned densely from zero so they match the pin numbers just
                // shifted down by one.
                _lanes[i].Index = i;
                _lanes[i].RememberLabel(_lanes[i].Label);
            }

            // The running flag and the retired list are read and changed under the same lock that
            // StopThreadsAsync takes, so a stop cannot slip between them.
            bool running;
            lock (_loopsGate)
            {
                running = _running;
                // A retired lane stays listed so Dispose still disposes it if its loop outlives
                // this call.
                _retired.Add(lane);
            }
            // If the host is running, disposal is left to Dispose through the retired list, since
            // the lane's loop may still be inside it.
            lane.Retire();
            // A receiver that is not serving has no loop left to finish with it.
            if (!running) lane.Dispose();
        });
        // Checked outside the stopped section: with no lanes left there is no one to route audio
        // to.
        if (_lanes.Length == 0)
        {
            // The last receiver routes nothing, so nobody wants the air.
            _wantScanning = false;
            CloseAudio();
        }
        // The receiver list is saved after the lane is gone, so the removed spec is not written
        // back.
        RememberReceivers();
    }

    /// <summary>Pumps every receiver once without signal time. Returns true if any receiver handled a sample.</summary>
    public bool Pump()
    {
        // Queued conductor work is applied first so every receiver pumps against the tables as
        // they stand.
        RunConductor(); // as each receiver would, before the frame it routes
        var busy = false;
        foreach (var lane in _lanes)
            busy |= lane.Pump();
        // Runs after every lane has pumped, so one write covers the whole pass.
        WriteIfPumpedByHand();
        return busy;
    }

    /// <summary>
    /// Plays signal-clocked frames across every receiver until they all drain —
    /// the deterministic driver the tests build on.
    /// </summary>
    public void RunFor(TimeSpan signalTime)
    {
        // Whatever is queued on the conductor happens as each receiver pumps it, as it would on the air.
        RunConductor();
        // A snapshot, so a lane added or removed mid-run does not shift the horizons against their
        // lanes.
        var lanes = _lanes;
        // Each lane gets its own horizon from its own clock: a lane at 2 s asked for 1 s runs to 3
        // s, regardless of where the others stand.
        var horizons = lanes.Select(lane => lane.SignalTime + signalTime).ToArray();
        bool busy;
        // Lanes are pumped round-robin until none does any work, so a lane that produces input for
        // another still has it drained within the same call.
        do
        {
            busy = false;
            for (var i = 0; i < lanes.Length; i++)
                busy |= lanes[i].Pump(horizons[i]);
        } while (busy);
        _replay.Pump();
        // The raw replay is advanced by hand only when not clocked in real time.
        if (!_options.RealTime) _rawReplay.Advance(signalTime);
        WriteIfPumpedByHand();
    }

    /// <summary>Runs one receiver alone, to the same horizon. The settled tests pin down
    /// what the switching between receivers changes and what it doesn't.</summary>
    internal void RunReceiverFor(int receiverIndex, TimeSpan signalTime)
    {
        RunConductor(); // as that receiver would, before the frame it routes
        var lane = _lanes[receiverIndex];
        var horizon = lane.SignalTime + signalTime;
        // Pumps until this lane alone reports nothing to do, leaving the others untouched.
        while (lane.Pump(horizon)) { }
        WriteIfPumpedByHand();
    }

    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Cleared first so a loop started below does not see a leftover stop from an earlier stop.
        _stopping = false;
        _memory.StartWorker();
        lock (_loopsGate)
        {
            // Set in the same lock as the loops are added, so a lane removed meanwhile sees a
            // consistent running flag.
            _running = true;
            _loops.AddRange(_lanes.Select(StartLoop));
        }
        // LongRunning gives the conductor a thread of its own instead of one from the pool, since
        // it blocks on its wake signal.
        _conductorLoop = Task.Factory.StartNew(ConductorLoop,
            CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);
        StartRevocationChecks();
        return Task.CompletedTask;
    }

    /// <summary>The host has begun to stop — noted so the stop that follows can say
    /// how long after it began.</summary>
    public void AppStopping() => _appStoppingAt = Environment.TickCount64;

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        StopRevocationChecks();
        var started = Environment.TickCount64;

        // The first question of a slow exit is when it began: how long after the
        // host's stop, or -1 if the host never said it was stopping.
        var sinceAppStopping = _appStoppingAt is { } appStoppingAt ? started - appStoppingAt : -1;
        // A token already cancelled on entry means the host gave no time for a graceful stop; that
        // is logged apart.
        if (cancellationToken.IsCancellationRequested)
            LogStopBeganTooLate(sinceAppStopping);
        else
            LogStopBegins(sinceAppStopping);

        // Receiver threads stop before audio closes, so no loop is writing into audio that is
        // already closed.
        await StopThreadsAsync(cancellationToken).ConfigureAwait(false);
        var receivers = Environment.TickCount64;
        CloseAudio();
        var sound = Environment.TickCount64;
        await _memory.StopWorkerAsync().ConfigureAwait(false);
        var stopped = Environment.TickCount64;

        // The four phases add up to the total — it is the distribution of
        // the time the host takes to close.
        LogStopped(stopped - started, _conductorStopMs,
            receivers - started - _conductorStopMs, sound - receivers, stopped - sound);
    }

    private async Task StopThreadsAsync(CancellationToken cancellationToken)
    {
        var started = Environment.TickCount64;
        _stopping = true;

        // The conductor first, woken so it sees the stop at once rather than after the
        // next request.
        if (_conductorLoop is { } conductor)
        {
            // Woken first because the conductor may be blocked in WaitOne and would otherwise
            // sleep until the next request.
            _conductorWake.Set();
            // Named in the log if it is late, with what it was running.
            if (!ReferenceEquals(await Task.WhenAny(conductor, Task.Delay(StopPatience, CancellationToken.None))
                    .ConfigureAwait(false), conductor))
                LogConductorStillRunning(StopPatience.TotalSeconds, _conducting ?? "nothing: waiting to be woken");
            // Past the patience the wait goes on, bounded only by the host's token.
            await conductor.WaitAsync(cancellationToken).ConfigureAwait(false);
            _conductorLoop = null;
        }
        _conductorStopMs = Environment.TickCount64 - started;

        Task[] loops;
        lock (_loopsGate)
        {
            // Cleared under the lock, so a lane removed after this point disposes itself rather
            // than waiting on a loop.
            _running = false;
            loops = _loops.ToArray();
            _loops.Clear();
        }

        // Every receiver is woken to find it's stopping; any loop still running after
        // the patience is named in the log.
        var lanes = _lanes;
        foreach (var lane in lanes) lane.Wake();
        var all = Task.WhenAll(loops);
        if (!ReferenceEquals(await Task.WhenAny(all, Task.Delay(StopPatience, CancellationToken.None))
                .ConfigureAwait(false), all))
            for (var i = 0; i < loops.Length; i++)
                if (!loops[i].IsCompleted)
                {
                    // Loops and lanes are matched by position; a loop beyond the current lanes is
                    // reported without a lane state.
                    var lane = i < lanes.Length ? lanes[i] : null;
                    LogReceiverLoopStillRunning(i + 1, StopPatience.TotalSeconds,
                        lane?.IsPumping == true ? "pumping the receiver" : "waiting for a command",
                        lane?.IsScanning == true);
                }
        await all.WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    internal bool IsClosing => Volatile.Read(ref _disposed);

    public void Dispose()
    {
        // Dispose is idempotent; the flag is set again under the lock so a search starting
        // concurrently sees it.
        if (_disposed) return;
        Task? finding;
        lock (_foundGate)
        {
            _disposed = true;
            finding = _finding;
        }
        StopRevocationChecks();
        _findingCancel.Cancel();
        // The search is cancelled and awaited before its token source is disposed, so it never
        // touches a disposed source.
        finding?.Wait();
        _findingCancel.Dispose();
        // Receivers are disposed only after every loop has left them; this waits without bound.
        StopThreadsAsync().GetAwaiter().GetResult();
        CloseAudio();
        foreach (var lane in _lanes) lane.Dispose();
        // Retired lanes whose disposal was deferred while running are disposed here.
        lock (_loopsGate) _retired.ForEach(lane => lane.Dispose());
        _replay.Dispose();
        _rawReplay.Dispose();
        StopSharingAudio();
        StopSharingRaw();
        StopRawSound();
        _recorder?.Dispose();
        CloseTranscription();
        _rtlTcpDownload?.Cancel();
        _iqRecorder?.Dispose();
        _memory.Dispose();
        _planLock.Dispose();
        // The wake handle goes last, since Conduct may still set it until every loop has stopped.
        _conductorWake.Dispose();
    }

    /// <summary>Orders every loop to stop, then waits for them.</summary>
    /// <remarks>
    /// Unbounded, which is why <see cref="Dispose"/> waits here: disposing the receivers
    /// is only sound once every loop has left one.
    /// </remarks>
    private async Task StopThreadsAsync()
    {
        _stopping = true;
        if (_conductorLoop is { } conductor)
        {
            _conductorWake.Set();
            await conductor.ConfigureAwait(false);
            _conductorLoop = null;
        }
        Task[] loops;
        lock (_loopsGate)
        {
            _running = false;
            loops = _loops.ToArray();
            _loops.Clear();
        }
        foreach (var lane in _lanes) lane.Wake();
        await Task.WhenAll(loops).ConfigureAwait(false);
    }

    private Task StartLoop(Lane lane) => Task.Factory.StartNew(() => Loop(lane),
        CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default);

    private void Conduct(Action action)
    {
        _conductor.Enqueue(action);
        // After disposal the action stays queued; RunConductor on the way out picks it up.
        try { _conductorWake.Set(); }
        catch (ObjectDisposedException) { } // stopping — RunConductor finishes whatever is left
    }

    /// <summary>Completes once the conductor has run everything queued before it — and, if asked,
    /// once every receiver has run its own queue as well. Cannot be used on the conductor, which
    /// cannot wait for itself.</summary>
    internal Task Settled(bool receiversToo = false)
    {
        // Continuations run asynchronously so a waiter does not resume on the conductor or a
        // receiver thread.
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        Conduct(() =>
        {
            var lanes = _lanes;
            // Counts down once per receiver; the last to run its queued marker completes the task.
            var left = lanes.Length;
            // With no receivers, or when only the conductor is asked for, the conductor finishing
            // this action is enough.
            if (!receiversToo || left == 0) { done.SetResult(); return; }
            foreach (var lane in lanes)
                lane.Enqueue(() => { if (Interlocked.Decrement(ref left) == 0) done.SetResult(); });
        });
        return done.Task;
    }

    private void RunConductor()
    {
        while (_conductor.TryDequeue(out var action))
        {
            // Named for the stop that isn't answered.
            _conducting = action.Method.Name;
            try { action(); }
            // One bad request must not stop the conductor.
            catch (Exception e) { LogRequestFailed(e); }
            finally { _conducting = null; }
        }
    }

    private void ConductorLoop()
    {
        while (!_stopping)
        {
            RunConductor();
            // Waits after running, so a request queued while running leaves the handle set and is
            // not missed.
            _conductorWake.WaitOne();
        }
        // A final drain, so requests queued before the stop still take effect.
        RunConductor();     // whatever was asked for before the request to stop
    }

    // ---------- per-receiver control ----------

    private Lane? LaneAt(int receiverIndex) =>
        receiverIndex < 0 || receiverIndex >= _lanes.Length ? null : _lanes[receiverIndex];

    private void ToEveryLane(Action<Lane> command)
    {
        foreach (var lane in _lanes)
        {
            // A separate local is bound to each queued command, so each runs against its own lane.
            var target = lane;      // the command captures its own copy
            target.Enqueue(() => command(target));
        }
    }

    private IReadOnlyList<ReceiverSpec> InitialReceivers()
    {
        // On the command line the source you gave is the whole of it.
        if (_options.RtlTcp.Count > 0 || _options.IqFiles.Count > 0)
        {
            var sources = new List<ReceiverSpec>();
            sources.AddRange(_options.RtlTcp.Select(endpoint => new ReceiverSpec("rtltcp", endpoint.Host, endpoint.Port)));
            sources.AddRange(_options.IqFiles.Select(path => new ReceiverSpec("iqfile", path, 0)));
            return sources;
        }
        // Whatever the remembered list holds is the whole scanner.
        return _memory.GetText(ReceiversKey) is { } remembered
            ? ReceiverSpec.ParseList(remembered).Take(MaxReceivers).ToList()
            : Enumerable.Repeat(ReceiverSpec.Demo, Math.Clamp(_options.ReceiverCount, 0, MaxReceivers)).ToList();
    }

    /// <summary>
    /// Which receiver each pinned band waits behind, '\n'-separated "2 FM broadcast" —
    /// the receiver first, in case a band's name ever carries a space. One pin per
    /// line; a band not named is one every receiver takes.
    /// </summary>
    private void RememberBandReceivers()
    {
        // Sorted ordinally so the same pins always produce the same text.
        var pins = string.Join('\n', _bandReceiver.OrderBy(pin => pin.Key, StringComparer.Ordinal)
            .Select(pin => FormattableString.Invariant($"{pin.Value} {pin.Key}")));
        _memory.Do(store => store.SetSetting(BandReceiversKey, pins));
    }

    /// <summary>
    /// Which receiver each pinned tag waits behind — one pin per line, "2 AIS ch 1" —
    /// and which one untagged traffic lands on, -1 for none.
    /// </summary>
    private void RememberTagReceivers()
    {
        var pins = string.Join('\n', _tagReceiver.OrderBy(pin => pin.Key, StringComparer.OrdinalIgnoreCase)
            .Select(pin => FormattableString.Invariant($"{pin.Value} {pin.Key}")));
        var untagged = _untaggedReceiver ?? -1;
        _memory.Do(store => store.SetSetting(TagReceiversKey, pins));
        // Null is stored as -1 because the stored value is an integer.
        _memory.Remember(UntaggedReceiverKey, untagged);
    }

    /// <summary>
    /// The rows a tag's control writes: which tags are off, and the untagged
    /// suppressor — both scanner-wide settings.
    /// </summary>
    private void RememberTagRows()
    {
        var off = string.Join('\n', _tagsOff.Order(StringComparer.OrdinalIgnoreCase));
        var untagged = _untaggedOn;
        _memory.Do(store =>
        {
            store.SetSetting(TagsOffKey, off);
            // Always cleared whenever the off list is written.
            store.SetSetting(TagsScannedKey, string.Empty);
        });
        _memory.Remember(UntaggedKey, untagged ? 1 : 0);
    }

    // ---------- Scanner control — the same transitions the keyboard drives ----------

    /// <summary>
    /// The setting that persists the broadcast mute — kept apart for the broadcast band,
    /// whereas the other bands use <see cref="BandsOffKey"/>.
    /// </summary>
    private void SetBroadcast(bool on)
    {
        // Unchanged values are not written again.
        if (_broadcastOn == on) return;
        _broadcastOn = on;
        _memory.Remember(BroadcastKey, on ? 1 : 0);
    }

    /// <summary>Whether a band is on the air — the broadcast band by its own mute, the others
    /// by their off list and only while broadcast is off.</summary>
    private bool IsBandOn(string band) =>
        band == "FM broadcast" ? _broadcastOn : !_broadcastOn && !_bandsOff.Contains(band);

    private void RememberBandsOff()
    {
        // Sorted ordinally so equal sets always produce equal text.
        var off = string.Join('\n', _bandsOff.Order(StringComparer.Ordinal)); // "aircraft\nbias"
        _memory.Do(store => store.SetSetting(BandsOffKey, off));
    }

    /// <summary>Matches the label a modulation's control shows, the same one Settings' radio buttons carry.</summary>
    private static bool TryModulation(string shown, out Modulation modulation)
    {
        foreach (var candidate in Enum.GetValues<Modulation>())
            if (ModulationName(candidate) == shown)
            {
                modulation = candidate;
                return true;
            }
        modulation = default;
        return false;
    }

    private void RememberReceivers()
    {
        var list = ReceiverSpec.FormatList(_lanes.Select(lane => lane.Spec));
        _memory.Do(store => store.SetSetting(ReceiversKey, list));
    }

    /// <summary>
    /// Builds the lane for a spec around the receiver <see cref="CreateReceiver"/> opens
    /// for it. An Airspy that opened under another serial than its spec names is
    /// realised under the card's own serial.
    /// </summary>
    private Lane MakeLane(int index, ReceiverSpec spec)
    {
        var receiver = CreateReceiver(spec);

        // The card's own serial is put in the spec — and the swap shown, so the
        // first frequency validates against the right table.
        if (spec.Kind == "airspy" && receiver is not UnavailableReceiver
            && !string.Equals(receiver.Info.Serial, spec.Host, StringComparison.OrdinalIgnoreCase))
        {
            var realised = spec with { Host = receiver.Info.Serial };
            _realised.Add((spec, realised));
            // A new array is built rather than appending in place, so a reader holding the old one
            // sees it unchanged.
            _receiverSwaps = _receiverSwaps.Append(new ReceiverSwapView(index, spec.Host, realised.Host)).ToArray();
            spec = realised;
        }
        return new Lane(this, index, receiver, spec);
    }

    public void DismissReceiverSwaps() => Conduct(() => { _receiverSwaps = []; PublishState(); });

    /// <summary>
    /// Writes each realised spec back in place of the one that named no device.
    /// </summary>
    private void RememberRealised()
    {
        if (_realised.Count > 0 && _memory.GetText(ReceiversKey) is { } remembered)
        {
            var specs = ReceiverSpec.ParseList(remembered).ToList();
            foreach (var (requested, realised) in _realised)
            {
                // Only the first spec equal to the requested one is replaced; one no longer in the
                // list is skipped.
                var at = specs.IndexOf(requested);
                if (at >= 0) specs[at] = realised;
            }
            _memory.Do(store => store.SetSetting(ReceiversKey, ReceiverSpec.FormatList(specs)));
        }
        // Cleared even when nothing was remembered, so old swaps are not reapplied later.
        _realised.Clear();
    }

    /// <summary>Builds the receiver a spec names with <see cref="CreateBareReceiver"/>, then wraps it
    /// for the correction it is tuned with. An unavailable receiver is not wrapped.</summary>
    private IReceiver CreateReceiver(ReceiverSpec spec)
    {
        var receiver = CreateBareReceiver(spec);
        // An unavailable receiver is returned bare, since it has nothing to tune.
        return receiver is UnavailableReceiver ? receiver : new OffsetReceiver(receiver);
    }
}
