namespace Selrovel.Devices;

using Dsp;

/// <summary>
/// An I/Q receive device. Used through an interface rather than hard-wired device code because a
/// device is talked <i>to</i> (it has settings and state), not merely <i>described</i>.
/// </summary>
public interface IReceiver : IDisposable
{
    /// <summary>Identifies the device.</summary>
    ReceiverInfo Info { get; }

    /// <summary>What the device can do.</summary>
    ReceiverCapabilities Capabilities { get; }

    /// <summary>Whether <see cref="Read"/> is currently delivering samples.</summary>
    bool IsStreaming { get; }

    /// <summary>The centre frequency the device is tuned to, in hertz.</summary>
    long CenterFrequencyHz { get; }

    /// <summary>The IQ sample rate in hertz — the rate <see cref="Read"/> delivers.</summary>
    int SampleRateHz { get; }

    /// <summary>
    /// The number of samples <see cref="Read"/> has actually delivered since <see cref="Start"/>.
    /// </summary>
    long SamplesRead { get; }

    /// <summary>The number of samples the device could not keep up with and dropped.</summary>
    /// <remarks>
    /// <see cref="SamplesRead"/> only counts what reached a <see cref="Read"/> call, so samples
    /// dropped on the way are not visible there. This exposes the count rather than hiding it.
    /// <para>Zero by default — a device with nothing to report about its own discontinuities.</para>
    /// </remarks>
    long SamplesSkipped => 0;

    /// <summary>The number of samples the device itself dropped because its callback could not
    /// deliver them in time.</summary>
    /// <remarks>
    /// <para>Zero by default; the samples are inside <see cref="SamplesSkipped"/>, not in addition
    /// to it.</para>
    /// </remarks>
    long SamplesLostByDevice => 0;

    /// <summary>The number of samples dropped because the handoff to the processor was full.</summary>
    /// <remarks>
    /// Zero by default, and inside <see cref="SamplesSkipped"/> rather than added to it.
    /// </remarks>
    long SamplesLostInBuffer => 0;

    /// <summary>The longest time spent waiting for samples, or <see langword="null"/>
    /// when the device does not measure it.</summary>
    System.TimeSpan? TimeWaitedForSamples => null;

    /// <summary>Reads one of this receiver's own settings by its <see cref="ReceiverSetting.Id"/>.</summary>
    /// <remarks>
    /// Defaults to throwing, since a device with no settings at all cannot be asked for one.
    /// </remarks>
    double GetSetting(string id) =>
        throw new System.ArgumentException($"This receiver has no setting '{id}'.", nameof(id));

    /// <summary>Writes one of this receiver's own settings by its
    /// <see cref="ReceiverSetting.Id"/>.</summary>
    void SetSetting(string id, double value) =>
        throw new System.ArgumentException($"This receiver has no setting '{id}'.", nameof(id));

    /// <summary>Starts conveying samples.</summary>
    void Start();

    /// <summary>Stops conveying samples.</summary>
    void Stop();

    /// <summary>
    /// Changes the centre frequency.
    /// </summary>
    /// <exception cref="System.ArgumentOutOfRangeException">The value is outside
    /// <see cref="ReceiverCapabilities.TuningRange"/>.</exception>
    void Tune(long centerFrequencyHz);

    /// <summary>
    /// Changes the IQ sample rate.
    /// </summary>
    void SetSampleRate(int sampleRateHz);

    /// <summary>
    /// Conveys the captured samples into <paramref name="destination"/>, returning how many were
    /// written.
    /// </summary>
    int Read(System.Span<ComplexF> destination);
}
