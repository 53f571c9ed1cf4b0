using System.Diagnostics;
using Selrovel.Audio;

namespace Selrovel.App;

/// <summary>
/// What a raw recording replays, held by the app: the file's samples, and where
/// the replay keeps up.
/// </summary>
/// <remarks>
/// Nothing here records. The samples, read from the file beforehand, are pushed
/// into the tap given, paced by the time that has passed: either by a
/// background thread reading its own clock, or by whoever calls
/// <see cref="Advance"/>.
/// </remarks>
internal sealed class RawReplayer : IDisposable
{
    /// <summary>
    /// Makes a replayer for the given sample rate, with a pacing thread of its
    /// own when <paramref name="runThread"/> is set.
    /// </summary>
    public RawReplayer(int sampleRate, bool runThread)
    {
        _sampleRate = sampleRate;
        if (runThread)
        {
            _thread = new Thread(Run) { IsBackground = true, Name = "Selrovel raw replay" };
            _thread.Start();
        }
    }

    readonly int _sampleRate;
    readonly Thread? _thread;
    readonly Lock _gate = new();
    readonly AutoResetEvent _wake = new(false);
    static readonly TimeSpan Tick = TimeSpan.FromMilliseconds(50);

    IMixTap? _share;
    float[] _samples = [];
    int _position;
    double _due;
    volatile bool _stopping;

    /// <summary>File replayed through the app, or <c>null</c> when nothing is.</summary>
    public string? Path { get; private set; }

    /// <summary>Whether a replay is going.</summary>
    public bool IsPlaying => Path is not null;

    /// <summary>
    /// Raised, on the thread that advanced the replay, when the file has had
    /// its last sample.
    /// </summary>
    public event Action? Finished;

    /// <summary>
    /// Begins a replay. Replacing one in progress is done here as one, under
    /// the lock the pacing thread takes before it reads any of this.
    /// </summary>
    /// <remarks>
    /// The samples are the file read once beforehand and held, so the pacing
    /// thread never reads the disk while it holds the lock.
    /// </remarks>
    public void Play(string path, float[] samples, IMixTap share)
    {
        using (_gate.EnterScope())
        {
            Path = path;
            _samples = samples;
            _position = 0;
            _due = 0;
            _share = share;
        }
        // Wakes the pacing thread so the first samples go out without waiting out the rest of a
        // tick.
        _wake.Set();
    }

    /// <summary>
    /// Stops the replay if one is going, without raising <see cref="Finished"/>.
    /// </summary>
    public void Stop()
    {
        using (_gate.EnterScope())
        {
            Path = null;
            _samples = [];
            _position = 0;
            _due = 0;
            _share = null;
        }
    }

    /// <summary>
    /// Moves the replay on by <paramref name="by"/>, handing the tap the samples
    /// that have come due, and ends it once the last one has gone.
    /// </summary>
    public void Advance(TimeSpan by)
    {
        var finished = false;
        using (_gate.EnterScope())
        {
            // Run checks IsPlaying outside the lock, so a Stop between that check and here is
            // caught here and nothing is handed on.
            if (Path is null || _share is null)
            {
                return;
            }
            // Kept in samples as a double, so fractions of a sample carry over between ticks.
            _due += by.TotalSeconds * _sampleRate;
            // due now, and a quarter second on
            var through = (int)Math.Min(_samples.Length, Math.Ceiling(_due) + _sampleRate / 4);
            if (through > _position)
            {
                _share.OnMixed(_samples.AsSpan(_position, through - _position));
                _position = through;
            }
            if (_position >= _samples.Length)
            {
                Path = null;
                _samples = [];
                _position = 0;
                _due = 0;
                _share = null;
                finished = true;
            }
        }
        // Raised after the lock is let go, so the handler never runs holding the lock the pacing
        // thread takes.
        if (finished)
        {
            Finished?.Invoke();
        }
    }

    void Run()
    {
        var clock = Stopwatch.StartNew();
        var previous = TimeSpan.Zero;
        while (!_stopping)
        {
            // Returns every Tick, or at once when Play or Dispose sets the event.
            _wake.WaitOne(Tick);
            var now = clock.Elapsed;
            if (IsPlaying)
            {
                Advance(now - previous);
            }
            // Moved on even when idle, so time with nothing playing is not credited to the next
            // replay.
            previous = now;
        }
    }

    /// <summary>
    /// Puts the pacing thread away for good.
    /// </summary>
    public void Dispose()
    {
        // Set before the wake, so the loop sees it when it returns from the wait.
        _stopping = true;
        _wake.Set();
        _thread?.Join();
        // Disposed only after Join, so the thread never waits on a disposed event.
        _wake.Dispose();
    }
}
