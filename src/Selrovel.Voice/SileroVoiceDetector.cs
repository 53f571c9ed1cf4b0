using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Selrovel.Dsp;
using Microsoft.ML.OnnxRuntime;

namespace Selrovel.Voice;

/// <summary>
/// A voice detector built on the Silero voice model. Audio arrives a little at a
/// time; the analysis runs either inline or on a background thread shared by all
/// detectors, and the latest decision can be read at any time.
/// </summary>
public sealed class SileroVoiceDetector : IVoiceActivityDetector
{
    private const int Rate = 16000;
    private const int Chunk = 512; // 32 ms at 16 kHz.
    private const int Context = 64;

    private const int RingLength = Rate * 2; // Two seconds waiting, then further input is dropped.

    private static readonly string[] InputNames = ["input", "state", "sr"];
    private static readonly string[] OutputNames = ["output", "stateN"];
    private static readonly Lazy<InferenceSession> Model = new(LoadModel);
    private static readonly Lazy<Worker> SharedWorker = new(() => new Worker());

    private readonly float[] _ring = new float[RingLength];
    private readonly float[] _input = new float[Context + Chunk];
    private readonly float[] _state = new float[2 * 1 * 128];
    private readonly float[] _nextState = new float[2 * 1 * 128];
    private readonly float[] _probability = [0];
    private readonly long[] _rate = [Rate];
    private readonly OrtValue[] _inputs;
    private readonly OrtValue[] _outputs;
    private readonly RunOptions _runOptions;
    private readonly Lock _modelGate = new();
    private readonly VoiceDecision _decision = new();
    private readonly bool _inline;
    private readonly bool _onWorker;

    private long _written; // Count of audio received so far.
    private long _read; // Count of audio already analysed or skipped.
    private long _resetAt = -1; // First sample wanted after the next reset; -1 when there is none wanted.
    private long _dropped; // Samples given but not kept, for want of this detector falling behind.
    private volatile bool _isVoice; // Read by callers while the analysis writes it.
    private bool _disposed;

    public SileroVoiceDetector(bool inline, bool startWorker = true)
    {
        OnnxTelemetry.SwitchOffBeforeLoading();

        _inline = inline;

        _inputs =
        [
            OrtValue.CreateTensorValueFromMemory(_input, [1, Context + Chunk]),
            OrtValue.CreateTensorValueFromMemory(_state, [2, 1, 128]),
            OrtValue.CreateTensorValueFromMemory(_rate, [])
        ];
        _outputs =
        [
            OrtValue.CreateTensorValueFromMemory(_probability, [1, 1]),
            OrtValue.CreateTensorValueFromMemory(_nextState, [2, 1, 128])
        ];
        _runOptions = new RunOptions();

        _onWorker = !inline && startWorker;
        if (_onWorker)
            SharedWorker.Value.Add(this);
    }

    public int SampleRate => Rate;

    /// <summary>
    /// Whether the stretch last analysed is a voice. This is set by the analysis
    /// as it goes, without waiting for it to catch up.
    /// </summary>
    public bool IsVoice => _isVoice;

    /// <summary>Samples received and not yet analysed.</summary>
    public int Pending => unchecked((int)(Volatile.Read(ref _written) - Volatile.Read(ref _read)));

    /// <summary>Samples received but not kept, for want of this detector falling behind.</summary>
    public long DroppedSamples => Volatile.Read(ref _dropped);

    public void Add(ReadOnlySpan<float> audio)
    {
        var written = _written;
        // Room is the ring length less the unread backlog; with 32000 samples and 30000 unread,
        // only 2000 more are kept.
        var room = RingLength - (int)(written - Volatile.Read(ref _read));

        if (audio.Length > room)
        {
            // Only this method writes _dropped, so the plain read before the write is enough; the
            // excess is counted, not stored.
            Volatile.Write(ref _dropped, _dropped + audio.Length - room);
            audio = audio[..room];
        }

        // The write may wrap: starting at 31900 with 300 samples, 100 go to the end and 200 to the
        // front.
        var start = (int)(written % RingLength);
        var first = Math.Min(audio.Length, RingLength - start);
        audio[..first].CopyTo(_ring.AsSpan(start));
        audio[first..].CopyTo(_ring);

        // Published after the copy, so the analysis never reads samples that are not yet in the
        // ring.
        Volatile.Write(ref _written, written + audio.Length);

        if (_inline) Work();
        else if (_onWorker && Pending >= Chunk) SharedWorker.Value.Wake();
    }

    public void Reset()
    {
        _isVoice = false;
        // Only records where the reset takes effect; the work itself happens under the model lock,
        // inline or on the worker.
        Volatile.Write(ref _resetAt, Volatile.Read(ref _written));
        if (_inline) Work();
    }

    public void Dispose()
    {
        // Taken off the worker before the tensors are freed, so a later pass does not pick this
        // detector up again.
        if (_onWorker) SharedWorker.Value.Remove(this);

        lock (_modelGate)
        {
            if (_disposed) return;
            _disposed = true;

            foreach (var value in _inputs) value.Dispose();
            foreach (var value in _outputs) value.Dispose();
            _runOptions.Dispose();
        }
    }

    /// <summary>Settles the backlog, one chunk at a time, until there is less than a chunk's worth waiting.</summary>
    private void Work()
    {
        lock (_modelGate)
        {
            if (_disposed) return;

            // A reset recorded since the last analysis abandons what has piled up,
            // but never what has been given to this detector since it was recorded:
            // that is still to be analysed.
            var wanted = Interlocked.Exchange(ref _resetAt, -1);
            if (wanted >= 0)
            {
                // Max keeps an analysis that already passed the reset point from going backwards.
                Volatile.Write(ref _read, Math.Max(_read, wanted));

                // The model's recurrent state and the context belong to the abandoned audio, so
                // both start from zeros.
                Array.Clear(_state);
                Array.Clear(_input);
                _decision.Reset();
                _isVoice = false;
            }

            while (Volatile.Read(ref _written) - _read >= Chunk)
            {
                // The end of the previous input becomes the context; the next chunk, which may wrap
                // around the ring, is copied in after it, as the model wants one contiguous input.
                _input.AsSpan(Chunk, Context).CopyTo(_input);

                var start = (int)(_read % RingLength);
                var first = Math.Min(Chunk, RingLength - start);
                _ring.AsSpan(start, first).CopyTo(_input.AsSpan(Context));
                _ring.AsSpan(0, Chunk - first).CopyTo(_input.AsSpan(Context + first));

                Model.Value.Run(_runOptions, InputNames, _inputs, OutputNames, _outputs);

                // Outputs are bound to their own buffers, so the new state is copied into the
                // input tensor for the next chunk.
                _nextState.CopyTo(_state, 0);
                var voice = _decision.Add(_probability[0]);

                // Written only after the chunk has been copied out, so Add cannot overwrite
                // samples still in use.
                Volatile.Write(ref _read, _read + Chunk);

                // A reset that arrived during this pass makes this decision stale, so it is left
                // for the next pass to clear.
                if (Volatile.Read(ref _resetAt) < 0) _isVoice = voice;
            }
        }
    }

    private static InferenceSession LoadModel()
    {
        using var embedded = Assembly.GetExecutingAssembly().GetManifestResourceStream("silero_vad.onnx")
            ?? throw new InvalidOperationException("The voice model is missing from the assembly.");

        using var bytes = new MemoryStream();
        embedded.CopyTo(bytes);

        OnnxTelemetry.SwitchOffInTheLibrary();

        // One thread per session keeps the shared model from competing with the callers for cores.
        using var options = new SessionOptions { IntraOpNumThreads = 1, InterOpNumThreads = 1 };
        return new InferenceSession(bytes.ToArray(), options);
    }

    /// <summary>
    /// One background thread shared by every detector that is not inline; each
    /// time it is woken, it works through every detector's backlog.
    /// </summary>
    private sealed class Worker
    {
        private readonly AutoResetEvent _wake = new(false);
        private readonly Lock _gate = new();
        private SileroVoiceDetector[] _detectors = [];

        public Worker()
        {
            new Thread(Run)
            {
                IsBackground = true,
                Name = "Selrovel voice detection",
                Priority = ThreadPriority.BelowNormal
            }.Start();
        }

        public void Wake() => _wake.Set();

        public void Add(SileroVoiceDetector detector)
        {
            // The array is replaced, never changed, so the worker can loop over its old copy
            // without the lock.
            lock (_gate) _detectors = [.. _detectors, detector];
        }

        public void Remove(SileroVoiceDetector detector)
        {
            lock (_gate) _detectors = [.. _detectors.Where(other => !ReferenceEquals(other, detector))];
        }

        private void Run()
        {
            while (true)
            {
                _wake.WaitOne();

                // Every detector is visited on each wake, whichever one asked; one with less than
                // a chunk waiting returns at once.
                foreach (var detector in _detectors)
                    detector.Work();
            }
        }
    }
}
