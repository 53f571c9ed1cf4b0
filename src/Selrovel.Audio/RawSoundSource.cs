using Selrovel.Engine;

namespace Selrovel.Audio;

/// <summary>Passes the mix on to an audio device's callback through a shared circular buffer: the
/// mix only ever writes and the callback only ever reads, so neither needs to be made to wait behind
/// the other, which an audio thread must not be. What comes in while the buffer is full is dropped.</summary>
public sealed class RawSoundSource : IMixTap, IAudioSource
{
    /// <summary>The gain applied to every sample on the way out.</summary>
    public const float Scale = 0.25f;

    /// <summary>
    /// One channel only: Read plays each sample on both left and right.
    /// </summary>
    private readonly float[] _ring;     // Samples, in the order they were mixed.
    private long _written;              // Samples ever written: only by the mix.
    private long _read;                 // Samples ever given out: only by the callback.
    private long _dropped;

    /// <param name="holdSeconds">How much may wait unread before what comes in is dropped.</param>
    public RawSoundSource(int sampleRate = 48_000, double holdSeconds = 1)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(holdSeconds);

        SampleRate = sampleRate;
        // At least one sample, so the modulo below never divides by zero.
        _ring = new float[Math.Max(1, (int)Math.Round((sampleRate * holdSeconds)))];
    }

    public int SampleRate { get; }

    /// <summary>What is in it now, for watching how far behind the device has fallen.</summary>
    public int Buffered => (int)(Volatile.Read(ref _written) - Volatile.Read(ref _read));
    /// <summary>Samples never played, because the buffer was full when they came.</summary>
    public long DroppedFrames => Interlocked.Read(ref _dropped);

    /// <summary>Mix-thread entry: one cycle of the mix, which is why the callback needs
    /// to do no more than copy.</summary>
    public void OnMixed(ReadOnlySpan<float> interleaved)
    {
        long at = _written;
        // Free space is the ring less what is unread; what does not fit is dropped, not
        // overwritten.
        int kept = Math.Min(_ring.Length - (int)(at - Volatile.Read(ref _read)), interleaved.Length);
        if (kept < interleaved.Length) Interlocked.Add(ref _dropped, interleaved.Length - kept);
        for (int i = 0; i < kept; i++) _ring[(int)((at + i) % _ring.Length)] = interleaved[i];
        // Published after the samples, so Read never sees ones not yet stored.
        Volatile.Write(ref _written, at + kept);
    }

    /// <summary>Callback-thread entry: must not allocate or block.</summary>
    public void Read(Span<float> stereoInterleaved)
    {
        // One mono sample fills one frame; an odd last float is left to the silence below.
        int frames = stereoInterleaved.Length / 2;
        long at = _read;
        // Never more than was written, so Read only ever gives out what the mix has stored.
        int available = Math.Min((int)(Volatile.Read(ref _written) - at), frames);
        for (int i = 0; i < available; i++)
        {
            float s = _ring[(int)((at + i) % _ring.Length)] * Scale;
            stereoInterleaved[2 * i] = s;
            stereoInterleaved[2 * i + 1] = s;
        }
        stereoInterleaved[(available * 2)..].Clear();       // Silence where the mix has nothing.
        Volatile.Write(ref _read, at + available);          // After it has been given out: what is
                                                            // overwritten never has been.
    }
}
