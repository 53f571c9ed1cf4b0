namespace Selrovel.Devices;

using System;
using Dsp;

/// <summary>
/// A receiver with one of its settings added to every frequency it is tuned to — the way an
/// up-converter preserves the signals it brings in but moves the whole picture by a common offset.
/// </summary>
/// <remarks>
/// <para>
/// Being a decorator rather than a modification to each device means a frequency offset works the
/// same way for every receiver.
/// </para>
/// <para>
/// The offset is exposed as an ordinary <see cref="ReceiverSetting"/> of the device rather than a
/// constructor argument, so that it can be changed while streaming.
/// </para>
/// </remarks>
public sealed class OffsetReceiver : IReceiver
{
    /// <summary>
    /// The identifier of the one setting this adds to
    /// <see cref="IReceiver.Capabilities"/>'s — the same string everywhere it is exposed, so a
    /// caller asking <see cref="GetSetting"/> by name and the one reading
    /// <see cref="ReceiverCapabilities.Settings"/> looking for a control to show both find it.
    /// </summary>
    public const string OffsetId = "frequencyOffset";

    /// <summary>The largest offset, in megahertz, in either direction.</summary>
    public const double MaxOffsetMHz = 10_000;

    /// <summary>
    /// Appended to the inner receiver's settings so that it is listed alongside them.
    /// </summary>
    private static readonly ReceiverSetting OffsetSetting =
        ReceiverSetting.Range(OffsetId, -MaxOffsetMHz, MaxOffsetMHz, step: 0.001, defaultValue: 0, unit: "MHz")
            with { IsAdvanced = true };

    private readonly IReceiver _inner;
    private long _offsetHz;

    /// <param name="inner">The receiver whose frequencies to offset.</param>
    public OffsetReceiver(IReceiver inner)
    {
        // A null inner receiver is rejected up front, since every member forwards to it.
        ArgumentNullException.ThrowIfNull(inner);
        _inner = inner;
    }

    /// <summary>The receiver being offset.</summary>
    public IReceiver Inner => _inner;

    /// <summary>The offset currently applied, in hertz, signed as <see cref="Tune"/> adds it.</summary>
    public long OffsetHz => _offsetHz;

    /// <inheritdoc />
    public ReceiverInfo Info => _inner.Info;

    /// <inheritdoc />
    /// <remarks>
    /// The tuning range is shown <i>at the antenna</i> rather than the device's own, and its lower
    /// end is never below zero.
    /// </remarks>
    public ReceiverCapabilities Capabilities
    {
        get
        {
            var inner = _inner.Capabilities;

            // Computed on every read from the current offset, so the range shown follows an offset
            // changed while streaming.
            return inner with
            {
                TuningRange = new FrequencyRange(
                    Math.Max(0, inner.TuningRange.MinHz - _offsetHz),
                    inner.TuningRange.MaxHz - _offsetHz),

                Settings = [.. inner.Settings, OffsetSetting],
            };
        }
    }

    /// <inheritdoc />
    public bool IsStreaming => _inner.IsStreaming;

    /// <summary>The centre frequency <b>at the antenna</b> — the inner receiver's own, minus
    /// <see cref="OffsetHz"/>, which is what <see cref="Tune"/> added to it.</summary>
    public long CenterFrequencyHz => _inner.CenterFrequencyHz - _offsetHz;

    /// <inheritdoc />
    /// <remarks>Unchanged: a frequency offset does not change the sample rate.</remarks>
    public int SampleRateHz => _inner.SampleRateHz;

    /// <inheritdoc />
    public long SamplesRead => _inner.SamplesRead;

    /// <inheritdoc />
    public long SamplesSkipped => _inner.SamplesSkipped;

    /// <inheritdoc />
    public long SamplesLostByDevice => _inner.SamplesLostByDevice;

    /// <inheritdoc />
    public long SamplesLostInBuffer => _inner.SamplesLostInBuffer;

    /// <inheritdoc />
    public TimeSpan? TimeWaitedForSamples => _inner.TimeWaitedForSamples;

    /// <inheritdoc />
    public void Start() => _inner.Start();

    /// <inheritdoc />
    public void Stop() => _inner.Stop();

    /// <inheritdoc />
    /// <remarks>
    /// The validity check is done here, against <b>this receiver's</b> <see cref="Capabilities"/>
    /// and an <b>antenna</b> frequency, rather than being left to the inner receiver — otherwise
    /// the error would be about a range the caller was never shown.
    /// </remarks>
    public void Tune(long centerFrequencyHz)
    {
        // The range is in antenna frequencies, so checking it here also keeps the sum passed to
        // the inner device inside the inner device's own range.
        if (!Capabilities.TuningRange.Contains(centerFrequencyHz))
        {
            throw new ArgumentOutOfRangeException(
                nameof(centerFrequencyHz),
                centerFrequencyHz,
                $"Frequency must be within {Capabilities.TuningRange.MinHz}–{Capabilities.TuningRange.MaxHz} Hz at the antenna.");
        }

        // The inner device is tuned to antenna plus offset; with a 125 MHz offset, tuning to 7 MHz
        // at the antenna puts the inner device at 132 MHz.
        _inner.Tune(centerFrequencyHz + _offsetHz);
    }

    /// <inheritdoc />
    public void SetSampleRate(int sampleRateHz) => _inner.SetSampleRate(sampleRateHz);

    /// <inheritdoc />
    public int Read(Span<ComplexF> destination) => _inner.Read(destination);

    /// <inheritdoc />
    public double GetSetting(string id) =>
        id == OffsetId ? _offsetHz / 1_000_000.0 : _inner.GetSetting(id);

    /// <inheritdoc />
    public void SetSetting(string id, double value)
    {
        // Every setting but the offset belongs to the inner receiver and passes through unchanged.
        if (id != OffsetId)
        {
            _inner.SetSetting(id, value);

            return;
        }

        // The offset's own permitted range is checked here, since this setting belongs to this
        // receiver rather than the inner one.
        if (!OffsetSetting.IsValid(value))
        {
            // Thrown before the offset is touched, so an invalid value leaves both the offset and
            // the tuning as they were.
            throw new ArgumentOutOfRangeException(nameof(value), value, $"Not a value that '{id}' allows.");
        }

        // Keep the antenna frequency where it was by retuning the inner device to match the new
        // offset.
        var antenna = CenterFrequencyHz;

        // The setting is in megahertz and the field in hertz; rounding avoids truncation error, so
        // 1.5 MHz becomes exactly 1500000 Hz and 0.001 MHz becomes 1000 Hz.
        _offsetHz = (long)Math.Round(value * 1_000_000.0);

        // Only retune when the inner receiver can actually reach the resulting frequency.
        if (_inner.Capabilities.TuningRange.Contains(antenna + _offsetHz))
        {
            _inner.Tune(antenna + _offsetHz);
        }
    }

    /// <inheritdoc />
    public void Dispose() => _inner.Dispose();
}
