using Selrovel.Audio;

namespace Selrovel.App;

/// <summary>
/// Plays a recorded clip out of the output device through the shared mixer. Feeding
/// writes at most a quarter second of audio ahead, so the buffer stays small and
/// stopping is immediate.
/// </summary>
internal sealed class ReplayPlayer : IDisposable
{
    private readonly AudioMixer _mixer;
    /// <summary>
    /// This stays null when runThread is false, and then the caller must call Pump itself.
    /// </summary>
    private readonly Thread? _thread;
    private readonly Lock _gate = new();
    private readonly AutoResetEvent _wake = new(false);
    private MixerInput? _input;
    private float[] _audio = [];
    private int _position;
    private int _reported;
    private volatile bool _stopping;

    public ReplayPlayer(AudioMixer mixer, bool runThread)
    {
        _mixer = mixer;
        if (runThread)
        {
            _thread = new Thread(Run) { IsBackground = true, Name = "Selrovel replay" };
            _thread.Start();
        }
    }

    public event Action? Finished;
    public event Action? Progressed;

    public long? FrequencyHz { get; private set; }
    public string? Path { get; private set; }

    /// <summary>
    /// This counts samples handed to the mixer, not samples heard. It can run up to a quarter
    /// second ahead of what is audible.
    /// </summary>
    public TimeSpan Position => TimeSpan.FromSeconds((double)_position / _mixer.SampleRate);
    public TimeSpan Length => TimeSpan.FromSeconds((double)_audio.Length / _mixer.SampleRate);

    public void Play(long frequencyHz, float[] audio, string? path = null)
    {
        lock (_gate)
        {
            // The previous clip's input is removed before a new one is added, so two clips never
            // feed the mixer at once.
            StopLocked();
            _input = _mixer.AddInput(frequencyHz);
            _audio = audio;
            _position = 0;
            _reported = 0;
            FrequencyHz = frequencyHz;
            Path = path;
        }
        // This wakes Run out of its infinite idle wait so feeding starts at once.
        _wake.Set();
    }

    public void Stop()
    {
        lock (_gate) StopLocked();
    }

    /// <summary>Tops the playback input up to a quarter second.</summary>
    public void Pump()
    {
        var finished = false;
        var progressed = false;
        lock (_gate)
        {
            if (_input is null) return;
            // At 48 000 Hz this is 12 000 samples, used both as the fill limit and as the progress
            // interval.
            var target = _mixer.SampleRate / 4;
            if (_position < _audio.Length && _input.Buffered < target)
            {
                var count = Math.Min(target - _input.Buffered, _audio.Length - _position);
                _input.Write(_audio.AsSpan(_position, count));
                _position += count;
            }

            // Progress is reported once per quarter second of audio written.
            if (_position - _reported >= target)
            {
                _reported = _position;
                progressed = true;
            }

            // Finishing waits until the mixer has drained everything written, so the tail of the
            // clip is not cut off.
            if (_position >= _audio.Length && _input.Buffered == 0)
            {
                StopLocked();
                finished = true;
            }
        }
        // Events fire after the gate is released, so handlers run without holding it. A finishing
        // pump reports only Finished.
        if (progressed && !finished) Progressed?.Invoke();
        if (finished) Finished?.Invoke();
    }

    public void Dispose()
    {
        // The flag is set before waking so Run leaves its loop. The join comes before Stop and
        // before disposing _wake, so the thread never touches a disposed handle.
        _stopping = true;
        _wake.Set();
        _thread?.Join();
        Stop();
        _wake.Dispose();
    }

    private void StopLocked()
    {
        if (_input is not null) _mixer.RemoveInput(_input);
        _input = null;
        _audio = [];
        _position = 0;
        _reported = 0;
        FrequencyHz = null;
        Path = null;
    }

    private void Run()
    {
        // Waits until something plays, then tops up every 20 ms while playing back.
        while (!_stopping)
        {
            // FrequencyHz is null only while idle, so the thread then sleeps until Play or Dispose
            // signals it.
            _wake.WaitOne(FrequencyHz is null ? Timeout.InfiniteTimeSpan : TimeSpan.FromMilliseconds(20));
            Pump();
        }
    }
}
