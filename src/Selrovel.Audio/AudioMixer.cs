using Selrovel.Dsp;

namespace Selrovel.Audio;

/// <summary>Mixes every channel being heard into the interleaved stereo an output device plays. Each channel
/// writes into its own <see cref="MixerInput"/> from its own thread; the device's thread reads the mix, so an
/// input is a circular buffer with one writer and one reader, and the list of inputs is replaced, never
/// changed.</summary>
public sealed class AudioMixer : IAudioSource
{
    /// <summary>Where the hiss filter starts to cut: above the speech band, where FM hiss lives.</summary>
    public const double HissCornerHz = 3000;

    private readonly int _inputLength;
    private readonly Lock _gate = new();
    private readonly Biquad _hiss;
    private MixerInput[] _inputs = [];  // Replaced whole under the gate, so Read needs no lock.
    private float[] _mix = [];          // One channel of the mix; only the reading thread touches it.
    private volatile float _volume = 1;
    private volatile float _gain = 1;
    private volatile bool _hissFilter;
    private volatile IMixTap? _tap;

    /// <param name="queueSeconds">How much each input may hold unplayed before what comes in is dropped.</param>
    public AudioMixer(int sampleRate = 48_000, double queueSeconds = 1)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(queueSeconds);

        SampleRate = sampleRate;
        // At least one sample, so an input's modulo never divides by zero.
        _inputLength = Math.Max(1, (int)Math.Round(sampleRate * queueSeconds));
        _hiss = Biquad.LowPass(sampleRate, HissCornerHz);
    }

    public int SampleRate { get; }

    /// <summary>The master volume, a factor on every sample.</summary>
    public float Volume { get => _volume; set => _volume = value; }

    /// <summary>The gain, a factor on every sample on top of the volume.</summary>
    public float Gain { get => _gain; set => _gain = value; }

    /// <summary>Whether the mix is low-passed at <see cref="HissCornerHz"/>.</summary>
    public bool HissFilter { get => _hissFilter; set => _hissFilter = value; }

    /// <summary>Given every block just mixed, as it goes out.</summary>
    public IMixTap? Tap { get => _tap; set => _tap = value; }

    /// <summary>A new input for the channel on the given frequency, heard from now until it is removed.</summary>
    public MixerInput AddInput(long frequencyHz)
    {
        MixerInput input = new(_inputLength);
        lock (_gate) _inputs = [.. _inputs, input];
        return input;
    }

    /// <summary>Stops hearing an input; what it still holds is never played.</summary>
    public void RemoveInput(MixerInput input)
    {
        lock (_gate) _inputs = [.. _inputs.Where(other => other != input)];
    }

    /// <summary>Device-thread entry: the sum of every input, the same on left and right.</summary>
    public void Read(Span<float> stereoInterleaved)
    {
        int frames = stereoInterleaved.Length / 2;
        // The buffer only grows, and is reused between reads.
        if (_mix.Length < frames) _mix = new float[frames];
        Span<float> mix = _mix.AsSpan(0, frames);
        mix.Clear();

        foreach (MixerInput input in Volatile.Read(ref _inputs)) input.MixInto(mix);

        if (_hissFilter) _hiss.Process(mix);

        // Volume and gain multiply; what then passes full scale is held there, as a device would.
        float scale = _volume * _gain;
        for (int i = 0; i < frames; i++)
        {
            float sample = Math.Clamp(mix[i] * scale, -1f, 1f);
            stereoInterleaved[2 * i] = sample;
            stereoInterleaved[2 * i + 1] = sample;
        }
        stereoInterleaved[(2 * frames)..].Clear();      // An odd last float is silence.

        _tap?.OnMixed(stereoInterleaved);
    }
}

/// <summary>One channel's way into the <see cref="AudioMixer"/>: mono audio at the mixer's rate, written by
/// the channel and read by the mix. What comes in while it is full is dropped.</summary>
public sealed class MixerInput
{
    private readonly float[] _ring;
    private long _written;  // Samples ever written: only by Write.
    private long _read;     // Samples ever mixed: only by MixInto.
    private volatile bool _muted;

    internal MixerInput(int length) => _ring = new float[length];

    /// <summary>A muted input is still read, so its audio does not pile up, but is not heard.</summary>
    public bool IsMuted { get => _muted; set => _muted = value; }

    /// <summary>Samples written and not yet mixed.</summary>
    public int Buffered => (int)(Volatile.Read(ref _written) - Volatile.Read(ref _read));

    /// <summary>Adds audio to be played after what is already waiting.</summary>
    public void Write(ReadOnlySpan<float> audio)
    {
        long at = _written;
        // Only what fits in the room left is kept: with 48000 room and 47000 unread, 1000.
        int kept = Math.Min(_ring.Length - (int)(at - Volatile.Read(ref _read)), audio.Length);
        int start = (int)(at % _ring.Length);
        int first = Math.Min(kept, _ring.Length - start);
        audio[..first].CopyTo(_ring.AsSpan(start));
        // The part that wraps goes to the ring's start; it is empty when none does.
        audio[first..kept].CopyTo(_ring);
        // Published after the samples, so the mix never reads ones not yet stored.
        Volatile.Write(ref _written, at + kept);
    }

    /// <summary>Adds what is waiting, up to the length of the mix, into it; an input that runs short
    /// leaves silence.</summary>
    internal void MixInto(Span<float> mix)
    {
        long at = _read;
        int count = Math.Min((int)(Volatile.Read(ref _written) - at), mix.Length);
        if (!_muted)
        {
            for (int i = 0; i < count; i++) mix[i] += _ring[(int)((at + i) % _ring.Length)];
        }
        // After the samples have been used: only then may Write overwrite them.
        Volatile.Write(ref _read, at + count);
    }
}
