using System.Threading;

namespace Selrovel.Ui.State;

/// <summary>The scanner's situation, kept whole between clicks. See also: [MainLayout](MainLayout.razor), [Home](../Components/Pages/Home.razor), [Display](../Components/Display.razor), [Tabs](../Components/Tabs.razor), [VfoBanner](../Components/VfoBanner.razor), [ScannerSnapshot](ScannerSnapshot.cs), [ScannerSession](ScannerSession.cs).</summary>
public sealed class ScannerState
{
    /// <summary>
    /// Guards _current, _closing, _closed and _raising together, so a raise can't start between
    /// Close's flag and its count check.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>All access under <see cref="_gate"/>.</summary>
    private ScannerSnapshot _current = new();

    private bool _closing;
    private bool _closed;
    /// <summary>Raises in flight. Under <see cref="_gate"/>.</summary>
    private int _raising;
    /// <summary>Raisers on this thread.</summary>
    [ThreadStatic]
    private static int t_raising;

    /// <summary>Tells listeners that the situation changed. Raised outside the gate.</summary>
    public event Action? Changed;

    /// <summary>The scanner's situation as it stands.</summary>
    public ScannerSnapshot Current { get { lock (_gate) { return _current; } } }

    /// <summary>Whether the scanner has been closed.</summary>
    public bool IsClosed { get { lock (_gate) return _closed; } }

    // The scanner's situation, read off Current.
    public bool IsScanning => Current.IsScanning;
    /// <summary>
    /// Each of these reads Current on its own, so two of them may come from different snapshots;
    /// read Current once for a matching set.
    /// </summary>
    public double SquelchDb => Current.SquelchDb;
    public double Volume => Current.Volume;
    public IReadOnlyList<VfoView> Vfos => Current.Vfos;
    public IReadOnlyList<long> LockedFrequencies => Current.LockedFrequencies;
    public IReadOnlyList<RecentView> Recent => Current.Recent;
    public ScannerMetrics Metrics => Current.Metrics;
    public IReadOnlyList<ReceiverView> Receivers => Current.Receivers;
    public IReadOnlyList<BandView> Bands => Current.Bands;
    public TunableSpan Tunable => Current.Tunable;
    public IReadOnlyList<SavedChannelView> SavedChannels => Current.SavedChannels;
    public IReadOnlyList<TagView> Tags => Current.Tags;
    public bool AudioUnavailable => Current.AudioUnavailable;
    public bool CanAddReceiver => Current.CanAddReceiver;
    public bool StorageUnavailable => Current.StorageUnavailable;
    public bool EngineFailed => Current.EngineFailed;

    /// <summary>Shutting down: no raise starts after this, and it waits for the raises in flight to finish.</summary>
    public void Close()
    {
        lock (_gate) _closing = true;
        // A raise on this thread counts for this thread: waiting for this thread's raise to finish would hang the shutdown.
        SpinWait.SpinUntil(() => { lock (_gate) return _raising <= t_raising; });
        // Set only after other threads' raises have drained, so IsClosed true means none of them
        // is still running.
        lock (_gate) _closed = true;
    }

    /// <summary>Remembers the situation and tells the listeners. An equal snapshot says nothing, and once closing nothing is told, though the snapshot is still remembered.</summary>
    public void Update(ScannerSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        lock (_gate)
        {
            if (snapshot.Equals(_current)) return;
            _current = snapshot;
            // After closing there's nothing to tell.
            if (_closing) return;
            // Counted before leaving the gate, so Close can't see zero between the closing check
            // and the call.
            ++_raising;
        }
        // Lets a listener call Close from inside Changed without waiting on itself.
        ++t_raising;
        // Listeners run outside the gate; the finally drops both counts even if one throws, or
        // Close would spin forever.
        try { Changed?.Invoke(); }
        finally { --t_raising; lock (_gate) --_raising; }
    }
}
