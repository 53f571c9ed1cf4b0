namespace Selrovel.Devices.HackRf;

using System;

/// <summary>Options for the HackRF plugin's receiver.</summary>
/// <param name="BufferTime">How much recent signal the receiver keeps, in time.</param>
/// <param name="BufferSamples">The receiver's buffer capacity in samples (8 bytes each), overriding BufferTime.</param>
/// <param name="ReadTimeout">How long a read waits for samples before the radio is taken to have stopped, so nothing hangs when the USB connection drops.</param>
public sealed record HackRfOptions
{
    private readonly TimeSpan _bufferTime;

    private readonly int? _bufferSamples;

    private readonly TimeSpan _readTimeout;

    public TimeSpan BufferTime
    {
        get => _bufferTime;
        init => _bufferTime = value;
    }

    public int? BufferSamples
    {
        get => _bufferSamples;
        init => _bufferSamples = value;
    }

    public TimeSpan ReadTimeout
    {
        get => _readTimeout;
        init => _readTimeout = value;
    }

    public HackRfOptions()
    {
        // BufferSamples is left null, so the ring is sized from this time unless a caller sets a
        // sample count.
        _bufferTime = ReceiverRing.DefaultTime;
        // A read waits five seconds of silence before it reports the radio as stopped.
        _readTimeout = TimeSpan.FromSeconds(5d);
    }
}
