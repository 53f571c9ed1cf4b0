using System.Diagnostics;
using Selrovel.Dsp;

namespace Selrovel.Devices.Airspy;

/// <summary>
/// An Airspy receiver of the given <c>family</c> (Airspy by default), streaming
/// 32-bit float IQ samples through libairspy into a ring buffer.
/// </summary>
/// <remarks>
/// libairspy's callback runs on its own thread: it is the ring's only producer and
/// <see cref="Read"/> its only consumer, so the ring stays SPSC.
/// </remarks>
public sealed class AirspyReceiver : IReceiver, IDisposable, IAirspySampleSink
{
    /// <summary>Identifier of the bit packing setting.</summary>
    public const string BitPackingId = "bitPacking";

    /// <summary>Buffers queued ahead of the reader while retune is off.</summary>
    private const int QueuedBuffers = 9;

    /// <summary>Buffers queued ahead of the reader while retune is on.</summary>
    private const int UsualBuffers = 2;

    /// <summary>Samples in one driver buffer, unpacked.</summary>
    private const int BufferSamples = 65536;

    /// <summary>Samples in one driver buffer, bit packed.</summary>
    private const int PackedBufferSamples = 49152;

    private readonly IAirspyNative _native;
    private readonly AirspyFamily _family;
    private readonly AirspyOptions _options;
    private readonly nint _device;
    private readonly ReceiverCapabilities _capabilities;
    private readonly ComplexF[] _ring;
    private readonly Dictionary<string, double> _settings = new(StringComparer.Ordinal);
    private readonly ManualResetEventSlim _arrived = new(initialState: false);

    private long _written;  // Written by the producer; read by the consumer.
    private long _read;     // Advanced by the consumer only.
    private long _dropped;  // Written by the producer; read by the consumer.
    /// <summary>Dropped by the device: the gap in the data the receiver delivered.</summary>
    private long _lostByDevice;
    /// <summary>Lost past a full ring: the data we kept waiting for the reader.</summary>
    private long _lostInBuffer;
    private long _waitedTicks;  // How long Read has waited, written by Read only.
    private long _skipped;      // Written by Tune; Read mirrors it into SamplesRead.
    private bool _streaming;
    private bool _gone;         // Unplugged or failed: the device cannot be used.
    private bool _disposed;

    /// <summary>
    /// Settling after tuning.
    /// </summary>
    private static readonly TimeSpan TunerSettleTime = TimeSpan.FromMilliseconds(5);

    /// <summary>The linearity gain steps the receiver offers.</summary>
    private static readonly double[] GainSteps = Enumerable.Range(0, 22).Select(static step => (double)step).ToArray();

    /// <summary>The gain of each step, in dB.</summary>
    private static readonly double[] GainStepsDb = GainSteps.Select(static step => step * 2).ToArray();

    /// <param name="serial">
    /// Which device to take, by serial number; <c>0</c> takes whichever device it finds
    /// first, which is what a host with a single device expects.
    /// </param>
    public AirspyReceiver(
        IAirspyNative native,
        ulong serial = 0,
        AirspyOptions? options = null,
        AirspyFamily? family = null)
    {
        ArgumentNullException.ThrowIfNull(native);
        _native = native;

        _family = family ?? AirspyFamily.Airspy;
        _options = options ?? new AirspyOptions();
        string product = _family.ProductName;

        if (!native.IsAvailable)
        {
            throw new AirspyException(
                AirspyProblem.LibraryMissing,
                $"{_family.LibraryHint.Split(' ')[0]} is not installed, so a {product} cannot be used. " +
                $"Install it ({_family.LibraryHint}) and try again.");
        }

        int status = native.Open(serial, out _device);
        if (status == AirspyStatus.NotFound && serial != 0)
        {
            // A serial the driver did not open, but maybe one it does list: opening by
            // serial compares their text, which an unpacked number does not always match.
            Span<ulong> serials = stackalloc ulong[16];
            // The driver's count may exceed the span or be negative on failure; clamping keeps the
            // slice below in range.
            int count = Math.Clamp(native.ListDevices(serials), 0, serials.Length);
            // The serial is listed but did not open, so some other process holds it.
            if (serials[..count].Contains(serial))
            {
                throw new AirspyException(
                    AirspyProblem.InUse,
                    $"The {product} {Format(serial)} is in use by another program. " +
                    "Close that program and try again.");
            }

            // With exactly one device listed, it is taken as the one meant, its listed serial
            // being the text the driver opens by.
            if (count == 1)
            {
                // If this open fails as well, the status is reported by the switch below.
                status = native.Open(serials[0], out _device);
            }
            else if (count > 1)
            {
                string others = string.Join(", ", serials[..count].ToArray().Select(Format));
                throw new AirspyException(
                    AirspyProblem.AnotherSerial,
                    $"The {product} {Format(serial)} is not plugged in. Plugged in: {others}.")
                {
                    Said = others,
                };
            }
        }

        // Reached with NotFound also when no device is listed at all.
        if (status != AirspyStatus.Ok)
        {
            throw status switch
            {
                AirspyStatus.NotFound => new AirspyException(
                    AirspyProblem.NotFound,
                    serial == 0
                        ? $"No {product} is plugged in."
                        : $"The {product} {Format(serial)} is not plugged in."),
                AirspyStatus.Busy => new AirspyException(
                    AirspyProblem.InUse,
                    $"The {product} is in use by another program. Close that program and try again."),
                _ => new AirspyException(
                    AirspyProblem.Other,
                    $"The {product} could not be opened ({ErrorName(status)})."),
            };
        }

        try
        {
            // Any failure from here on closes the device in the catch below before the exception
            // leaves the constructor.
            Check(native.ReadSerial(_device, out ulong deviceSerial), "read its serial number");

            Check(native.GetSampleRateCount(_device, out int rateCount), "read its sample rates");
            uint[] rates = new uint[rateCount];
            Check(native.GetSampleRates(_device, rates), "read its sample rates");

            // Checked after the call so an empty array is still passed; availableRates[^1] below
            // needs at least one rate.
            if (rateCount == 0)
            {
                throw new AirspyException(
                    AirspyProblem.Other,
                    $"The {product} offers no sample rates.");
            }

            int[] availableRates = rates
                .Select(static rate => (int)rate)
                .Order()
                .ToArray();

            Info = new ReceiverInfo(_family.Kind, _family.ModelName(availableRates), Format(deviceSerial));
            Firmware = native.VersionString(_device);
            // The fastest rate is the default, so the ring, sized for the fastest rate, holds at
            // least the buffer time.
            SampleRateHz = availableRates[^1];

            _capabilities = new ReceiverCapabilities(_family.TuningRange, availableRates)
            {
                Settings =
                [
                    ReceiverSetting.Steps("gain", GainSteps, 14, "") with
                    {
                        StepsDb = GainStepsDb,
                    },
                    ReceiverSetting.Switch("biasTee", false) with
                    {
                        NeedsConfirmation = true,
                        IsAdvanced = true,
                    },
                    ReceiverSetting.Switch(BitPackingId, false) with
                    {
                        IsAdvanced = true,
                    },
                    ReceiverSetting.Choice("retune", [0, 1], 0, "") with
                    {
                        IsAdvanced = true,
                    },
                ],
            };
        }
        catch
        {
            // The device is claimed if it was opened, and nothing else holds it yet.
            native.Close(_device);
            // Rethrows the original exception, keeping its stack and type.
            throw;
        }

        // Every setting has a value from here on, so indexing _settings by a known id never
        // throws.
        foreach (ReceiverSetting setting in _capabilities.Settings)
        {
            _settings[setting.Id] = setting.Default;
        }

        // Fix the whole ring up front, sized for the fastest rate the device offers,
        // unless the options give a size.
        _ring = new ComplexF[_options.BufferSamples ?? ReceiverRing.SamplesFor(_capabilities.SampleRatesHz.Max(), _options.BufferTime)];
    }

    /// <summary>
    /// The identity this receiver reports.
    /// </summary>
    public ReceiverInfo Info { get; }

    /// <summary>
    /// Every attached receiver of this family, by serial number (each as hex text): the
    /// ones a host with more than one device chooses between.
    /// </summary>
    public static IReadOnlyList<string> List(IAirspyNative native)
    {
        ArgumentNullException.ThrowIfNull(native);

        if (!native.IsAvailable)
        {
            return Array.Empty<string>();
        }

        Span<ulong> serials = stackalloc ulong[16];
        int count = native.ListDevices(serials);
        if (count <= 0)
        {
            return Array.Empty<string>();
        }

        List<string> found = new();
        // At most 16 serials fit; the rest the driver reports are not listed.
        found.AddRange(serials[..Math.Min(count, serials.Length)].ToArray().Select(Format));
        return found;
    }

    /// <summary>
    /// Firmware version reported by the device.
    /// </summary>
    public string Firmware { get; }

    /// <summary>
    /// What this receiver can be asked for, filled in when it is opened.
    /// </summary>
    public ReceiverCapabilities Capabilities =>
        // The gap after a retune: the buffers queued ahead of the reader at the current
        // rate, plus the tuner's settling.
        _capabilities with
        {
            RetuneSettleTime =
                TimeSpan.FromSeconds(((double)(_settings["retune"] != 0 ? UsualBuffers : QueuedBuffers) *
                    (_settings[BitPackingId] != 0 ? PackedBufferSamples : BufferSamples))
                    / SampleRateHz) + TunerSettleTime,
        };

    /// <summary>
    /// Whether <see cref="Start"/> has been called and <see cref="Stop"/> has not.
    /// </summary>
    public bool IsStreaming => _streaming;

    /// <summary>
    /// Sample rate in samples per second, one of those the device offers.
    /// </summary>
    public int SampleRateHz { get; private set; }

    /// <summary>
    /// Frequency to which the receiver is tuned, in Hertz.
    /// </summary>
    public long CenterFrequencyHz { get; private set; } = 100_000_000;

    /// <summary>
    /// Samples returned by <see cref="Read"/> so far.
    /// </summary>
    public long SamplesRead { get; private set; }

    /// <summary>
    /// Samples never returned, because they were dropped when a new frequency was given.
    /// </summary>
    public long SamplesSkipped => Interlocked.Read(in _skipped);

    /// <summary>
    /// Samples dropped so far: lost by the device in transfer, and lost past a full
    /// ring. Authoritative while the receiver runs.
    /// </summary>
    public long DroppedSamples => Interlocked.Read(in _dropped);

    /// <summary>
    /// The part of <see cref="DroppedSamples"/> the driver reported as dropped by the
    /// device. Together with <see cref="SamplesRead"/> and
    /// <see cref="TimeWaitedForSamples"/>, it tells a full buffer apart from a
    /// processor too slow for the stream.
    /// </summary>
    public long SamplesLostByDevice => Interlocked.Read(in _lostByDevice);

    /// <summary>
    /// The part of <see cref="DroppedSamples"/> lost past a full ring: samples the
    /// driver delivered but <see cref="Read"/> had not kept up with. The rest of
    /// <see cref="DroppedSamples"/> is a gap in the data itself.
    /// </summary>
    public long SamplesLostInBuffer => Interlocked.Read(in _lostInBuffer);

    /// <summary>
    /// How long <see cref="Read"/> has spent waiting for samples to arrive, in total.
    /// </summary>
    public TimeSpan? TimeWaitedForSamples => Stopwatch.GetElapsedTime(0, Volatile.Read(in _waitedTicks));

    /// <summary>
    /// Samples already delivered but not yet read.
    /// </summary>
    public int Buffered => (int)(Volatile.Read(in _written) - _read);

    /// <summary>
    /// The most that can be buffered; the most <see cref="Read"/> can return at once.
    /// </summary>
    public int BufferCapacity => _ring.Length;

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (_streaming)
        {
            throw new InvalidOperationException("The receiver is already streaming.");
        }

        // Float IQ must be chosen before streaming, as OnSamples takes ComplexF samples.
        Check(_native.SetSampleType(_device, AirspySampleType.Float32Iq), "set its sample format");
        Check(_native.SetSampleRate(_device, (uint)SampleRateHz), "set its sample rate");
        // The frequency set while stopped is sent only here; Tune sends it at once only while
        // streaming.
        Check(_native.SetFrequency(_device, (uint)CenterFrequencyHz), "tune");

        // Settings given while stopped are sent to the device now.
        Apply("gain");
        // The retune setting is not applied; it only changes RetuneSettleTime.
        Apply("biasTee");
        Apply(BitPackingId);

        // Samples left from before the stop are counted as skipped rather than served.
        long end = Volatile.Read(in _written);
        Interlocked.Add(ref _skipped, end - _read);
        _read = end;
        StartStreaming();
    }

    public void Stop()
    {
        if (_streaming)
        {
            // Stop leaves the device open; Dispose closes it.
            _native.StopRx(_device);
            _streaming = false;
        }
    }

    /// <summary>
    /// Tunes the receiver, synchronously. While streaming, what is already buffered
    /// was received at the old frequency and is dropped, counted in
    /// <see cref="SamplesSkipped"/>.
    /// </summary>
    public void Tune(long centerFrequencyHz)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (!_capabilities.TuningRange.Contains(centerFrequencyHz))
        {
            throw new ArgumentOutOfRangeException(
                nameof(centerFrequencyHz),
                centerFrequencyHz,
                $"Frequency must be within {_capabilities.TuningRange.MinHz}–{_capabilities.TuningRange.MaxHz} Hz.");
        }

        CenterFrequencyHz = centerFrequencyHz;

        if (_streaming)
        {
            // Everything up to the write cursor was delivered at the old frequency:
            // skipping it lets the next Read start with samples from the new one.
            Check(_native.SetFrequency(_device, (uint)centerFrequencyHz), "tune");

            // Read before _read is moved; samples written after this read are kept and may still
            // be from the old frequency.
            long end = Volatile.Read(in _written);
            // Added before _read moves, so SamplesSkipped never lags the skip it counts.
            Interlocked.Add(ref _skipped, end - _read);
            // Tune moves the consumer's cursor, so it must run on the reader's thread or while no
            // Read is in progress.
            _read = end;
        }
    }

    /// <summary>
    /// Changes the sample rate, while stopped. Call before Start.
    /// </summary>
    public void SetSampleRate(int sampleRateHz)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (_streaming)
        {
            throw new InvalidOperationException(
                "The sample rate can only be changed while the receiver is stopped.");
        }

        if (!_capabilities.SampleRatesHz.Contains(sampleRateHz))
        {
            throw new ArgumentOutOfRangeException(
                nameof(sampleRateHz),
                sampleRateHz,
                "Not a sample rate this receiver offers.");
        }

        SampleRateHz = sampleRateHz;
    }

    /// <summary>
    /// The value of the setting with this identifier.
    /// </summary>
    public double GetSetting(string id)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        return _settings.TryGetValue(id, out double value)
            ? value
            : throw new ArgumentException($"This receiver has no setting '{id}'.", nameof(id));
    }

    /// <summary>
    /// Sets the setting with this identifier, validating against the receiver's own
    /// limits. Applied at once while streaming; otherwise on the next
    /// <see cref="Start"/>.
    /// </summary>
    public void SetSetting(string id, double value)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var setting = _capabilities.Settings.FirstOrDefault(candidate => candidate.Id == id)
            ?? throw new ArgumentException($"This receiver has no setting '{id}'.", nameof(id));

        if (!setting.IsValid(value))
        {
            throw new ArgumentOutOfRangeException(nameof(value), value, $"Not a value that '{id}' allows.");
        }

        _settings[id] = value;

        if (!_streaming)
        {
            return;
        }

        // The data layout changes with it: restart at once, so no half-and-half samples.
        if (id == BitPackingId)
        {
            // Stopping first keeps packed and unpacked buffers from reaching the ring in one
            // stream.
            _native.StopRx(_device);
            _streaming = false;
            Apply(id);
            StartStreaming();
            return;
        }

        Apply(id);
    }

    /// <summary>
    /// Reads already buffered samples, and waits only while none are ready: blocks until
    /// at least one sample is available; made to wait, <see cref="TimeWaitedForSamples"/>
    /// counts how long. Owned by a single consumer thread: do not call concurrently
    /// with other instance members or Dispose.
    /// </summary>
    public int Read(Span<ComplexF> destination)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        if (!_streaming)
        {
            throw new InvalidOperationException("The receiver is not streaming.");
        }

        if (destination.IsEmpty)
        {
            return 0;
        }

        // One volatile read: everything written before this cursor value is visible in the ring.
        long written = Volatile.Read(in _written);
        long available = written - _read;
        if (available == 0)
        {
            available = WaitForSamples();
        }

        // Never more than the ring holds, since available is at most the ring length.
        int take = (int)Math.Min(available, destination.Length);
        int position = (int)(_read % _ring.Length);
        int first = Math.Min(take, _ring.Length - position);

        _ring.AsSpan(position, first).CopyTo(destination);
        // Copies the wrapped part from the start of the ring; empty when the run did not wrap.
        _ring.AsSpan(0, take - first).CopyTo(destination[first..]);

        // Published after the copy, so the producer cannot reuse these slots while they are still
        // being read.
        Volatile.Write(ref _read, _read + take);
        SamplesRead += take;

        return take;
    }

    /// <summary>
    /// Receiver thread: store what fits, count the rest as dropped, resume the reader.
    /// </summary>
    void IAirspySampleSink.OnSamples(ReadOnlySpan<ComplexF> samples, ulong droppedSamples)
    {
        long w = _written;              // Only this thread writes it.
        // _read may lag by a stale value, which only makes free look smaller, never larger, so the
        // producer never overwrites unread samples.
        long free = _ring.Length - (w - Volatile.Read(in _read));

        // Whatever does not fit is dropped from the end of this buffer; the ring keeps the oldest
        // unread samples rather than the newest.
        int take = (int)Math.Min(samples.Length, free);
        // Example: 1000 dropped by the device and a 65536-sample buffer with 60000 free gives 1000
        // + 5536 = 6536 dropped.
        long drop = (long)droppedSamples + (samples.Length - take);
        if (drop > 0)
        {
            Interlocked.Add(ref _dropped, drop);
            Interlocked.Add(ref _lostByDevice, (long)droppedSamples);
            Interlocked.Add(ref _lostInBuffer, samples.Length - take);
        }

        // The cursors only grow, so the ring index is the cursor modulo the length; a write may
        // wrap once, split at the end of the array.
        int position = (int)(w % _ring.Length);
        int first = Math.Min(take, _ring.Length - position);

        samples[..first].CopyTo(_ring.AsSpan(position));
        // Empty when nothing wraps: first equals take and this slice has no samples.
        samples[first..take].CopyTo(_ring);

        // Published only after the copy, so the reader never sees a cursor ahead of the data
        // behind it.
        Volatile.Write(ref _written, w + take);
        // Set after every buffer, even one fully dropped, so a waiting reader wakes and rechecks.
        _arrived.Set();
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Stop is called before Close so the driver's thread ends before the device handle is
        // freed.
        Stop();
        // A device marked gone is no longer counted as streaming, but its driver thread may still
        // run, so it is stopped here before the handle is closed.
        if (_gone)
        {
            _native.StopRx(_device);
        }

        _native.Close(_device);

        // Disposed only after the stream has stopped, so the callback cannot set a disposed event.
        _arrived.Dispose();
        _disposed = true;
    }

    /// <summary>
    /// Marks the receiver gone and writes its exception in one place.
    /// </summary>
    private AirspyException Gone(string message)
    {
        // Set before the exception is thrown, so Read rejects further calls as not streaming.
        _gone = true;
        _streaming = false;
        return new AirspyException(AirspyProblem.Unplugged, message);
    }

    private static string Format(ulong serial) =>
        serial.ToString("X16", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Waits until the receiver has written something, for at most the read timeout.
    /// </summary>
    private long WaitForSamples()
    {
        long waited = 0;
        while (true)
        {
            // Reset before reading the cursor, never after: a reset after the check could erase a
            // set made in between and leave the reader waiting a full slice.
            _arrived.Reset();

            // Read again after the reset, so no write slips between it and the next
            // wait: whichever way the two race, one of them sets the event.
            long available = Volatile.Read(in _written) - _read;
            if (available > 0)
            {
                return available;
            }

            // A status other than 1 means the driver's thread has ended, so no more samples will
            // come and waiting longer is useless.
            if (_native.IsStreaming(_device) != 1)
            {
                throw Gone($"The {_family.ProductName} stopped sending samples: it may have been unplugged, or its USB connection failed.");
            }

            // Counted in 50 ms slices, not wall time, so a wait that ends early still counts 50 ms
            // and the timeout may come somewhat sooner.
            if (waited >= _options.ReadTimeout.TotalMilliseconds)
            {
                throw Gone($"The {_family.ProductName} sent nothing for {_options.ReadTimeout.TotalSeconds:0} seconds: it may have been unplugged, or its USB connection failed.");
            }

            long start = Stopwatch.GetTimestamp();
            _arrived.Wait(50);
            // Only the time spent inside the wait adds to TimeWaitedForSamples; the polling around
            // it is not counted.
            _waitedTicks += Stopwatch.GetTimestamp() - start;
            waited += 50;
        }
    }

    /// <summary>
    /// Starts capture.
    /// </summary>
    private void StartStreaming()
    {
        Check(_native.StartRx(_device, this), "start streaming");
        _streaming = true;
    }

    /// <summary>
    /// Sends one setting to the device: gain, bias tee or bit packing. The
    /// <c>retune</c> setting is not sent to the device.
    /// </summary>
    private void Apply(string id)
    {
        double value = _settings[id];

        switch (id)
        {
            case "gain":
                Check(_native.SetLinearityGain(_device, (byte)value), "set its gain");
                break;
            case "biasTee":
                Check(_native.SetRfBias(_device, (byte)value), "switch the power to the antenna");
                break;
            case BitPackingId:
                Check(_native.SetPacking(_device, (byte)value), "switch bit packing");
                break;
        }
    }

    /// <summary>
    /// Turns a failed driver call into a typed exception. A USB error or a device not
    /// found counts as a lost connection when the receiver is stopped, or when
    /// streaming is seen to stop shortly after.
    /// </summary>
    private void Check(int status, string what)
    {
        if (status is AirspyStatus.LibUsb or AirspyStatus.NotFound)
        {
            // While streaming, a USB error may be transient: the device counts as gone only if
            // streaming also stops within about 300 ms.
            if (!_streaming || StreamingHasStopped())
            {
                throw Gone(
                    $"The {_family.ProductName} could not {what} ({ErrorName(status)}): it may have been unplugged, or its USB connection failed.");
            }
        }

        // Any other negative status is a failure too; zero and positive values pass.
        if (status < 0)
        {
            throw new AirspyException(
                status == AirspyStatus.NotFound ? AirspyProblem.NotFound : AirspyProblem.Other,
                $"The {_family.ProductName} could not {what} ({ErrorName(status)}).");
        }
    }

    /// <summary>
    /// Whether the driver reports streaming stopped within about 300 ms.
    /// </summary>
    private bool StreamingHasStopped()
    {
        const int GapMs = 10;   // Poll interval.

        // Polls every 10 ms, about 31 checks, sleeping on the caller's thread for up to roughly
        // 310 ms.
        for (int waited = 0; waited <= 300; waited += GapMs)
        {
            if (_native.IsStreaming(_device) != 1)
            {
                return true;
            }
            Thread.Sleep(GapMs);
        }

        return false;
    }

    /// <summary>
    /// What a driver status is called, for error messages.
    /// </summary>
    private static string ErrorName(int status) => status switch
    {
        AirspyStatus.InvalidParam => "AIRSPY_ERROR_INVALID_PARAM",
        AirspyStatus.NotFound => "AIRSPY_ERROR_NOT_FOUND",
        AirspyStatus.Busy => "AIRSPY_ERROR_BUSY",
        AirspyStatus.NoMem => "AIRSPY_ERROR_NO_MEM",
        AirspyStatus.Unsupported => "AIRSPY_ERROR_UNSUPPORTED",
        AirspyStatus.LibUsb => "AIRSPY_ERROR_LIBUSB",
        AirspyStatus.Thread => "AIRSPY_ERROR_THREAD",
        AirspyStatus.StreamingThreadErr => "AIRSPY_ERROR_STREAMING_THREAD_ERR",
        AirspyStatus.StreamingStopped => "AIRSPY_ERROR_STREAMING_STOPPED",
        _ => FormattableString.Invariant($"AIRSPY_ERROR {status}"),
    };
}
