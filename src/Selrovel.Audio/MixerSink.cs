using Selrovel.Engine;

namespace Selrovel.Audio;

/// <summary>Feeds each activated vfo into the mixer; releasing one removes its input.</summary>
public sealed class MixerSink : IScannerSink
{
    /// <summary>How much of the start of a transmission is held back, on a vfo that can detect voice,
    /// until voice has been heard on it.</summary>
    public static readonly TimeSpan HoldBack = TimeSpan.FromSeconds(0.5);

    public MixerSink(AudioMixer mixer)
    {
        ArgumentNullException.ThrowIfNull(mixer);
        Mixer = mixer;
    }

    public AudioMixer Mixer { get; }

    /// <summary>Whether audio is held back on vfos that can detect voice until voice is heard.</summary>
    public bool SpeechOnly { get => _speechOnly; set => _speechOnly = value; }
    private volatile bool _speechOnly;

    /// <summary>Who at a time is actually heard; absent, everything that is said is played.</summary>
    public OneAtATime? Turns { get; init; }

    /// <summary>
    /// One activated vfo: its mixer input and, when it can detect voice, the audio held back before
    /// voice is heard.
    /// </summary>
    private sealed class Held
    {
        public Held(MixerInput input, float[] ring) { Input = input; Ring = ring; }
        public MixerInput Input { get; }
        /// <summary>The newest audio held back at the start of a transmission, to be let out with the
        /// rest once it may be played; empty when it isn't held back at all.</summary>
        public float[] Ring { get; }
        private int _start, _count;     // Oldest first: _count frames kept, from _start in circular order.

        /// <summary>Keeps what was just said, dropping the oldest to make room.</summary>
        public void Keep(ReadOnlySpan<float> audio)
        {
            // Only the ring's worth at the end is kept: with a 24000-sample ring and 30000
            // samples, the last 24000.
            if (audio.Length >= Ring.Length)
            {
                // Only the newest speech is of any use: what went before it would have aged out of the ring anyway.
                int kept = Ring.Length;
                audio[^kept..].CopyTo(Ring);
                _start = 0; _count = kept;
                return;
            }

            // How many of the oldest must go for the new audio to fit: with 20000 kept, 6000
            // coming and 24000 room, 2000.
            int dropped = _count + audio.Length - Ring.Length;
            if (dropped > 0) { _start = (_start + dropped) % Ring.Length; _count -= dropped; }
            int end = (_start + _count) % Ring.Length;
            int first = Math.Min(audio.Length, Ring.Length - end);
            audio[..first].CopyTo(Ring.AsSpan(end));
            // The part that wraps goes to the ring's start; it is empty when none does.
            audio[first..].CopyTo(Ring);
            _count += audio.Length;
        }

        /// <summary>Plays what was held back, oldest first, and forgets it.</summary>
        public void LetOut()
        {
            // A vfo that cannot detect voice has an empty ring and always returns here.
            if (_count == 0) return;
            int first = Math.Min(_count, Ring.Length - _start);
            Input.Write(Ring.AsSpan(_start, first));
            Input.Write(Ring.AsSpan(0, _count - first));
            _start = 0; _count = 0;
        }
    }

    private readonly Dictionary<Vfo, Held> _inputs = [];
    private readonly Stack<float[]> _spareRings = [];   // Reused rather than allocated on every transmission.

    public void OnActivated(Vfo vfo)
    {
        ArgumentNullException.ThrowIfNull(vfo);
        float[] ring = vfo.CanDetectVoice
            ? (_spareRings.Count > 0 ? _spareRings.Pop() : new float[(int)(Mixer.SampleRate * HoldBack.TotalSeconds)])
            : [];
        // A vfo activated again replaces its earlier entry without its input being removed from
        // the mixer.
        _inputs[vfo] = new Held(Mixer.AddInput(vfo.FrequencyHz), ring);
        Turns?.Opened(vfo.FrequencyHz);
    }

    public void OnReleased(Vfo vfo, ReleaseReason reason, TimeSpan signalTime)
    {
        ArgumentNullException.ThrowIfNull(vfo);

        // Only non-empty rings are kept to be reused; the count held back is not reset, since a
        // new Held starts at zero.
        if (_inputs.Remove(vfo, out Held? input)) { Mixer.RemoveInput(input.Input); if (input.Ring.Length != 0) _spareRings.Push(input.Ring); }
        Turns?.Closed(vfo.FrequencyHz);
    }

    public void OnAudio(Vfo vfo, ReadOnlySpan<float> audio)
    {
        ArgumentNullException.ThrowIfNull(vfo);

        if (!_inputs.TryGetValue(vfo, out Held? input)) return;
        // Muting is copied on every block, so it follows the vfo within one block.
        input.Input.IsMuted = vfo.IsMuted;

        // A vfo carrying a protocol is not played live.
        if (vfo.Protocol is { }) return;

        // Until voice has been heard, audio is held back on vfos that can detect it.
        if (_speechOnly && input.Ring.Length != 0 && !vfo.HeardVoice) { input.Keep(audio); return; }

        // Only whoever has the turn is played.
        OneAtATime? turns = Turns;
        // Audio not heard is dropped, not kept: only what was held back before voice can be let
        // out later.
        if (turns is not null && !turns.IsHeard(vfo.FrequencyHz)) return;

        // Held-back audio goes first, so the start of the transmission is heard in order.
        input.LetOut();
        input.Input.Write(audio);
    }
}
