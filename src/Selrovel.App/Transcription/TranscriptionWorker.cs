using System.Collections.Concurrent;

namespace Selrovel.Transcription;

/// <summary>
/// Puts the speech of finished transmissions through a transcriber, one at a time and in the
/// order they came, on a thread of its own so the scan never waits on a model.
/// </summary>
/// <remarks>
/// Without a thread (<c>realTime</c> false, for tests) nothing is transcribed until
/// <see cref="Flush"/>, which does the work on the caller's thread.
/// </remarks>
public sealed class TranscriptionWorker : IDisposable
{
    private readonly ITranscriber _transcriber;
    private readonly int _maxWaiting;
    private readonly ConcurrentQueue<(long Key, float[] Speech, string Language)> _waiting = new();
    private readonly Lock _gate = new();
    // Guards only who lets go of the transcriber, so Dispose never waits on a transcription.
    private readonly Lock _exitGate = new();
    private readonly AutoResetEvent _wake = new(false);
    private readonly Thread? _thread;
    private volatile bool _stopping;
    private bool _finished;
    private bool _releaseOnExit;

    /// <param name="maxWaiting">How many stretches may wait their turn; one more is left behind.</param>
    public TranscriptionWorker(ITranscriber transcriber, bool realTime, int maxWaiting)
    {
        ArgumentNullException.ThrowIfNull(transcriber);
        _transcriber = transcriber;
        _maxWaiting = maxWaiting;
        if (realTime)
        {
            _thread = new Thread(Run) { IsBackground = true, Name = "Selrovel transcription", Priority = ThreadPriority.BelowNormal };
            _thread.Start();
        }
    }

    /// <summary>A stretch's words, by the key it was enqueued with; empty when nothing was made out.</summary>
    public event Action<long, string>? Transcribed;

    /// <summary>A stretch that will never be transcribed: turned away because too many wait, or still waiting when the worker was let go.</summary>
    public event Action<long>? LeftBehind;

    /// <summary>Whether no transcription runs any more, so the transcriber is free to let go of.</summary>
    public bool HasStopped { get; private set; }

    /// <param name="language">An ISO 639-1 code, or null to have the model tell.</param>
    public void Enqueue(long key, float[] speech16k, string? language)
    {
        if (_stopping || _waiting.Count >= _maxWaiting)
        {
            LeftBehind?.Invoke(key);
            return;
        }
        _waiting.Enqueue((key, speech16k, language ?? string.Empty));
        _wake.Set();
    }

    /// <summary>Transcribes everything waiting, on the caller's thread.</summary>
    public void Flush()
    {
        using (_gate.EnterScope())
            Process();
    }

    /// <summary>
    /// Stops taking stretches; those still waiting are left behind. A transcription under way is
    /// not waited for: the worker then lets go of the transcriber itself when it ends.
    /// </summary>
    public void Dispose()
    {
        if (_stopping)
            return;
        _stopping = true;
        _wake.Set();
        while (_waiting.TryDequeue(out var left))
            LeftBehind?.Invoke(left.Key);
        var ended = _thread?.Join(TimeSpan.FromMilliseconds(100)) ?? true;
        using (_exitGate.EnterScope())
        {
            HasStopped = ended || _finished;
            _releaseOnExit = !HasStopped;
        }
    }

    private void Run()
    {
        while (!_stopping)
        {
            _wake.WaitOne(TimeSpan.FromMilliseconds(200));
            using (_gate.EnterScope())
                Process();
        }
        using (_exitGate.EnterScope())
        {
            _finished = true;
            if (_releaseOnExit)
                (_transcriber as IDisposable)?.Dispose();
        }
    }

    private void Process()
    {
        while (!_stopping && _waiting.TryDequeue(out var next))
            Transcribed?.Invoke(next.Key, _transcriber.Transcribe(next.Speech, next.Language));
    }
}
