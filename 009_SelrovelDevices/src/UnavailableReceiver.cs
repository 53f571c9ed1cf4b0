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
    public Exception Reason { get; } = reason ?? throw new ArgumentNullException(nameof(reason));

    /// <summary>What kind of problem it was: the exception's own where it says, otherwise <see cref="ReceiverProblem.Other"/>.</summary>
    public ReceiverProblem Problem => Reason is ReceiverException known ? known.Problem : ReceiverProblem.Other;

    public ReceiverInfo Info { get; } = info ?? throw new ArgumentNullException(nameof(info));

    /// <summary>Nothing to tune and no rate to set.</summary>
    public ReceiverCapabilities Capabilities { get; } = new(new FrequencyRange(0, 0), []);

    public bool IsStreaming => false;

    public long CenterFrequencyHz => 0;

    public int SampleRateHz => 0;

    public long SamplesRead => 0;

    /// <summary>Throws the reason again, as a <see cref="ReceiverException"/>, so a caller's retry sees the same problem.</summary>
    public void Start() => throw Reason as ReceiverException ?? new ReceiverException(ReceiverProblem.Other, Reason.Message, Reason);

    public void Stop()
    {
    }

    /// <summary>Only the frequency it is at, none, is accepted.</summary>
    public void Tune(long centerFrequencyHz) =>
        throw new ArgumentOutOfRangeException(nameof(centerFrequencyHz), centerFrequencyHz, $"The receiver {Info.Name} is not available: {Reason.Message}");

    public void SetSampleRate(int sampleRateHz) =>
        throw new ArgumentOutOfRangeException(nameof(sampleRateHz), sampleRateHz, $"The receiver {Info.Name} is not available: {Reason.Message}");

    /// <summary>Never streams, so there is never anything to read.</summary>
    public int Read(Span<ComplexF> destination) => throw new InvalidOperationException("The receiver is not streaming.");

    public void Dispose()
    {
    }
}
