namespace Selrovel.App;

/// <summary>
/// Counts the interactive circuits rendered in a browser. The app window is a shell around
/// that same page, so either kind is simply a page here.
/// </summary>
/// <remarks>
/// Once it has reported a page, the event fires when none has been open for <see cref="Grace"/>.
/// A reload closes the page's connection before the new page opens its own, and that gap is
/// what the grace is allowed to be; a reconnection lasts seconds and clears inside it.
/// </remarks>
public sealed class PageWatch : IDisposable
{
    /// <summary>How long reusing a connection is allowed to take before the machine stops.</summary>
    public static readonly TimeSpan Grace = TimeSpan.FromSeconds(10);

    private readonly Lock _gate = new();
    private readonly ITimer _timer;
    private readonly TimeProvider _time;
    private int _open;

    public PageWatch(TimeProvider time)
    {
        ArgumentNullException.ThrowIfNull(time);
        _time = time;
        _started = time.GetTimestamp();
        // Created disarmed; it runs only once the last page closes.
        _timer = time.CreateTimer(_ => OnGraceOver(), state: null, Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
    }

    /// <summary>How long the host has been running, by the clock it was given.</summary>
    public TimeSpan SinceStart => _time.GetElapsedTime(_started);

    /// <summary>The last page has been gone for the grace.</summary>
    public event Action? LastPageGone;

    public int OpenPages
    {
        get { lock (_gate) return _open; }
    }

    /// <summary>A browser page has rendered.</summary>
    public void PageOpened()
    {
        lock (_gate)
        {
            _open++;
            // Any open page cancels a pending shutdown.
            _timer.Change(Timeout.InfiniteTimeSpan, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>A browser page has gone.</summary>
    public void PageClosed()
    {
        lock (_gate)
        {
            // Clamped at zero so a stray close without a matching open cannot push the count
            // negative and delay the next shutdown.
            _open = Math.Max(0, _open - 1);
            if (_open == 0)
                _timer.Change(Grace, Timeout.InfiniteTimeSpan);
        }
    }

    public void Dispose() => _timer.Dispose();

    private void OnGraceOver()
    {
        lock (_gate)
        {
            // The timer callback can run while a page reopens, so the count is checked again under
            // the lock.
            if (_open > 0)
                return; // reconnected while this was firing
        }
        // Raised outside the lock so handlers that stop the app cannot deadlock with page
        // callbacks.
        LastPageGone?.Invoke();
    }

    private readonly long _started;
}
