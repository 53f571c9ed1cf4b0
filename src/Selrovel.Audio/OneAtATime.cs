namespace Selrovel.Audio;

/// <summary>Who at a time is actually heard, of those open and playing: switch it on, and the one with
/// the turn is played on its own, and the rest held back until they have it. Each vfo reports opening
/// and closing, regardless of whether it is heard itself. Thread-safe.</summary>
public sealed class OneAtATime
{
    private readonly Lock _gate = new();
    private volatile bool _on;
    /// <summary>
    /// Frequencies in Hz stand for vfos, so zero can mean nobody.
    /// </summary>
    private long _heard;                                    // The one with the turn now: zero when nobody.
    private long _wanted;                                   // Who the operator asked to move to; zero for nobody.
    private readonly List<long> _open = new(16);            // Order of arrival: who has been waiting longest.
    private readonly HashSet<long> _quiet = [];             // Open, but not at this moment to be moved to.

    /// <summary>Whether only one is heard at all: outside this, every signal plays.</summary>
    public bool On
    {
        get => _on;
        set { lock (_gate) { _on = value; Settle(); } }
    }

    /// <summary>Who is heard now: zero when nobody, including when off.</summary>
    public long Heard => Volatile.Read(ref _heard);

    /// <summary>When <see cref="Heard"/> changes, given what it now is: called with the lock held.</summary>
    public Action<long>? Changed { get; set; }

    /// <summary>Whether this vfo is heard at the moment, or held back until it has the turn. Cheap, and
    /// lock free: called for every block of audio.</summary>
    public bool IsHeard(long frequencyHz) => !_on || Volatile.Read(ref _heard) == frequencyHz;

    /// <summary>This signal has opened.</summary>
    public void Opened(long frequencyHz)
    {
        lock (_gate) { if (!_open.Contains(frequencyHz)) _open.Add(frequencyHz); Settle(); }
    }

    /// <summary>This signal has closed.</summary>
    public void Closed(long frequencyHz)
    {
        lock (_gate)
        {
            _open.Remove(frequencyHz); _quiet.Remove(frequencyHz);
            if (_wanted == frequencyHz) _wanted = 0;
            Settle();
        }
    }

    /// <summary>Marks this one as not at this moment to be moved to, or as again to be moved to.</summary>
    public void SetQuiet(long frequencyHz, bool quiet)
    {
        lock (_gate) { if (quiet ? _quiet.Add(frequencyHz) : _quiet.Remove(frequencyHz)) Settle(); }
    }

    /// <summary>Asks for the turn to go to this signal, if it is open.</summary>
    public void Take(long frequencyHz)
    {
        lock (_gate)
        {
            if (!_open.Contains(frequencyHz)) return;           // Not open: nothing to give it to.
            _wanted = frequencyHz;
            Settle();
        }
    }

    /// <summary>Asks for the turn to move to the next open signal up or down in frequency, wrapping
    /// round at either end.</summary>
    public void Step(int direction)
    {
        lock (_gate)
        {
            if (!_on || _open.Count == 0) return;
            // Sorted by frequency, not arrival, so stepping moves up or down the band.
            long[] open = [.. _open.Order()];
            int now = Array.IndexOf(open, _heard);
            // With nobody heard it starts at the lowest; otherwise wraps, so with 3 open, stepping
            // down from 0 gives 2.
            int next = now < 0 ? 0 : (((now + Math.Sign(direction)) % open.Length) + open.Length) % open.Length;
            _wanted = open[next];
            Settle();
        }
    }

    /// <summary>Who has the turn from here on: whoever the operator has asked for, if open and not quiet;
    /// otherwise whoever has it, if still open and not quiet; otherwise the longest waiting that is not
    /// quiet; otherwise whoever was asked for, or the longest waiting. Called with the gate held.</summary>
    private void Settle()
    {
        if (!_on || _open.Count == 0) { Set(0); return; }
        if (_wanted != 0 && _open.Contains(_wanted) && !_quiet.Contains(_wanted)) { Set(_wanted); return; }

        long has = _heard;
        // Whoever has the turn keeps it whilst still open and not quiet, so a new arrival never
        // takes it.
        if (_open.Contains(has) && !_quiet.Contains(has)) return;
        foreach (long frequencyHz in _open) if (!_quiet.Contains(frequencyHz)) { Set(frequencyHz); return; }
        // All open are quiet: someone is still heard rather than nobody.
        Set(_wanted != 0 && _open.Contains(_wanted) ? _wanted : _open[0]);
    }

    private void Set(long heard)
    {
        // Changed is only called when who is heard really changes.
        if (_heard == heard) return;
        Volatile.Write(ref _heard, heard);
        Changed?.Invoke(heard);
    }
}
