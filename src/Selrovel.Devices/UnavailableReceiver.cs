using Selrovel.Dsp;

namespace Selrovel.Devices;

/// <summary>
/// Stands in the list for a receiver that could not be opened, and says why: it keeps the place, the
/// name and the settings of the one meant, and every attempt to start it gives the reason again.
/// </summary>
/// <param name="info">The receiver that was meant.</param>
/// <param name="reason">Why it could not be opened; a <see cref="ReceiverException"/> carries its <see cref="ReceiverProblem"/>.</param>
public sealed class UnavailableReceiver(ReceiverInfo info, Exception reason) : IReceiver
{
    /// <summary>Why the receiver could not be opened.</summary>
    private readonly Exception _reason = reason ?? throw new ArgumentNullException(nameof(reason));

    public ReceiverInfo Info { get; } = info ?? throw new ArgumentNullException(nameof(info));

    /// <summary>
    /// Takes any tuning a receiver can have, at a usual rate, so that it is given its share of the plan like any
    /// other; its first start then fails with the reason, which hands that share to the others.
    /// </summary>
    public ReceiverCapabilities Capabilities { get; } = new(new FrequencyRange(0, 6_000_000_000), [2_400_000]);

    public bool IsStreaming => false;

    public long CenterFrequencyHz { get; private set; } = 100_000_000;

    public int SampleRateHz => 2_400_000;

    public long SamplesRead => 0;

    /// <summary>Throws the reason again, as a <see cref="ReceiverException"/>, so a caller's retry sees the same problem.</summary>
    public void Start() => throw _reason as ReceiverException ?? new ReceiverException(ReceiverProblem.Other, _reason.Message, _reason);

    public void Stop()
    {
    }

    public void Tune(long centerFrequencyHz) => CenterFrequencyHz = Capabilities.TuningRange.Contains(centerFrequencyHz)
        ? centerFrequencyHz
        : throw new ArgumentOutOfRangeException(nameof(centerFrequencyHz), centerFrequencyHz, $"The receiver {Info.Name} is not available: {_reason.Message}");

    public void SetSampleRate(int sampleRateHz)
    {
        if (sampleRateHz != SampleRateHz)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRateHz), sampleRateHz, $"The receiver {Info.Name} is not available: {_reason.Message}");
        }
    }

    /// <summary>Never streams, so there is never anything to read.</summary>
    public int Read(Span<ComplexF> destination) => throw new InvalidOperationException("The receiver is not streaming.");

    public void Dispose()
    {
    }
}
