using System.Diagnostics;
using System.Globalization;
using Selrovel.Dsp;

namespace Selrovel.Devices.AirspyHf;

/// <summary>
/// An Airspy HF+ (or HF+ Discovery), streaming 32-bit float IQ through libairspyhf into a ring
/// buffer, as <see cref="Airspy.AirspyReceiver"/> does for its sibling.
/// </summary>
/// <remarks>
/// libairspyhf's callback runs on its own thread: it is the ring's only producer and
/// <see cref="Read"/> its only consumer. The library answers every failure with -1, so what went
/// wrong is told from what the device list still shows.
/// </remarks>
public sealed class AirspyHfReceiver : IReceiver, IAirspyHfSampleSink
{
    /// <summary>The id of the HF LNA switch.</summary>
    public const string HfLnaId = "hfLna";

    /// <summary>The transfers the library keeps in flight, and the samples in each.</summary>
    private const int QueuedTransfers = 4, TransferSamples = 1024;

    /// <summary>The attenuator's steps as gain: 0 dB is 48 dB of attenuation, 48 dB is none.</summary>
    private static readonly double[] GainSteps = [.. Enumerable.Range(0, 9).Select(step => step * 6.0)];

    private static readonly TimeSpan TunerSettleTime = TimeSpan.FromMilliseconds(5);

    private readonly IAirspyHfNative _native;
    private readonly AirspyHfOptions _options;
    private readonly nint _device;
    private readonly ReceiverCapabilities _capabilities;
    private readonly ComplexF[] _ring;
    private readonly Dictionary<string, double> _settings = new(StringComparer.Ordinal);
    private readonly ManualResetEventSlim _arrived = new(initialState: false);

    private long _written;  // Written by the producer; read by the consumer.
    private long _read;     // Advanced by the consumer only.
    private long _lostByDevice;
    private long _lostInBuffer;
    private long _waitedTicks;
    private long _skipped;
    private bool _streaming;
    private bool _disposed;

    /// <param name="serial">Which device to take, by serial number; <c>0</c> takes the first one found.</param>
    /// <exception cref="ReceiverException">libairspyhf is missing, or the device is not plugged in, or is in use.</exception>
    public AirspyHfReceiver(IAirspyHfNative native, ulong serial = 0, AirspyHfOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(native);
        _native = native;
        _options = options ?? new AirspyHfOptions();

        if (!native.IsAvailable)
            throw new ReceiverException(ReceiverProblem.LibraryMissing,
                "libairspyhf is not installed, so an Airspy HF+ cannot be used. Install it (on a Mac: brew install airspyhf) and try again.");

        if (native.Open(serial, out _device) != 0)
        {
            // A device listed that would not open is held by another program.
            IReadOnlyList<string> listed = List(native);
            throw (serial == 0 ? listed.Count > 0 : listed.Contains(Format(serial)))
                ? new ReceiverException(ReceiverProblem.InUse, "The Airspy HF+ is in use by another program. Close that program and try again.")
                : new ReceiverException(ReceiverProblem.NotFound, serial == 0 ? "No Airspy HF+ is plugged in." : $"The Airspy HF+ {Format(serial)} is not plugged in.")
                {
                    Said = listed.Count > 0 ? string.Join(", ", listed) : null,
                };
        }

        try
        {
            Check(native.ReadSerial(_device, out ulong deviceSerial), "read its serial number");
            Check(native.GetSampleRateCount(_device, out int rateCount), "read its sample rates");
            uint[] rates = new uint[rateCount];
            Check(native.GetSampleRates(_device, rates), "read its sample rates");
            if (rateCount == 0)
                throw new ReceiverException(ReceiverProblem.Other, "The Airspy HF+ offers no sample rates.");

            int[] available = [.. rates.Select(rate => (int)rate).Order()];
            Info = new ReceiverInfo("airspyhf", "Airspy HF+", Format(deviceSerial));
            Firmware = native.VersionString(_device);
            SampleRateHz = available[^1];
            // HF up to 31 MHz and VHF from 60 to 260 MHz, as one range.
            _capabilities = new ReceiverCapabilities(new FrequencyRange(9_000, 260_000_000), available)
            {
                Settings =
                [
                    // The attenuator takes effect only with the AGC off.
                    ReceiverSetting.Steps("gain", GainSteps, 48, "dB") with { StepsDb = GainSteps, DisabledBy = "tunerAgc" },
                    ReceiverSetting.Switch("tunerAgc", true),
                    ReceiverSetting.Switch(HfLnaId, false) with { IsAdvanced = true },
                    ReceiverSetting.Range("ppm", -100, 100, 0.1, 0, "ppm") with { IsAdvanced = true },
                ],
            };
        }
        catch
        {
            native.Close(_device);
            throw;
        }

        foreach (ReceiverSetting setting in _capabilities.Settings)
            _settings[setting.Id] = setting.Default;
        _ring = new ComplexF[_options.BufferSamples ?? ReceiverRing.SamplesFor(_capabilities.SampleRatesHz.Max(), _options.BufferTime)];
    }

    public ReceiverInfo Info { get; }

    /// <summary>The firmware version the device reports.</summary>
    public string? Firmware { get; }

    /// <summary>The settle time: the transfers queued at the current rate, plus the tuner's own.</summary>
    public ReceiverCapabilities Capabilities => _capabilities with
    {
        RetuneSettleTime = TimeSpan.FromSeconds(QueuedTransfers * TransferSamples / (double)SampleRateHz) + TunerSettleTime,
    };

    public bool IsStreaming => _streaming;

    public int SampleRateHz { get; private set; }

    public long CenterFrequencyHz { get; private set; } = 7_100_000;

    public long SamplesRead { get; private set; }

    public long SamplesSkipped => Interlocked.Read(in _skipped);

    public long SamplesLostByDevice => Interlocked.Read(in _lostByDevice);

    public long SamplesLostInBuffer => Interlocked.Read(in _lostInBuffer);

    public TimeSpan? TimeWaitedForSamples => Stopwatch.GetElapsedTime(0, Volatile.Read(in _waitedTicks));

    /// <summary>Every Airspy HF+ plugged in, by serial number as hex text.</summary>
    public static IReadOnlyList<string> List(IAirspyHfNative native)
    {
        ArgumentNullException.ThrowIfNull(native);
        if (!native.IsAvailable)
            return [];
        Span<ulong> serials = stackalloc ulong[16];
        int count = native.ListDevices(serials);
        return count <= 0 ? [] : [.. serials[..Math.Min(count, serials.Length)].ToArray().Select(Format)];
    }

    /// <exception cref="ReceiverException">The device could not be set up, or would not stream.</exception>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_streaming)
            throw new InvalidOperationException("The receiver is already streaming.");

        Check(_native.SetSampleRate(_device, (uint)SampleRateHz), "set its sample rate");
        Check(_native.SetFrequency(_device, (uint)CenterFrequencyHz), "tune");
        Apply("tunerAgc");
        Apply("gain");
        Apply(HfLnaId);
        Apply("ppm");
        // Samples left from before the stop are counted as skipped rather than served.
        long end = Volatile.Read(in _written);
        Interlocked.Add(ref _skipped, end - _read);
        _read = end;
        Check(_native.Start(_device, this), "start streaming");
        _streaming = true;
    }

    public void Stop()
    {
        if (_streaming)
        {
            _native.Stop(_device);
            _streaming = false;
        }
    }

    /// <summary>Tunes the receiver; while streaming, what is buffered from the old frequency is skipped.</summary>
    public void Tune(long centerFrequencyHz)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_capabilities.TuningRange.Contains(centerFrequencyHz))
            throw new ArgumentOutOfRangeException(nameof(centerFrequencyHz), centerFrequencyHz, $"Frequency must be within {_capabilities.TuningRange.MinHz}–{_capabilities.TuningRange.MaxHz} Hz.");

        CenterFrequencyHz = centerFrequencyHz;
        if (_streaming)
        {
            Check(_native.SetFrequency(_device, (uint)centerFrequencyHz), "tune");
            long end = Volatile.Read(in _written);
            Interlocked.Add(ref _skipped, end - _read);
            _read = end;
        }
    }

    public void SetSampleRate(int sampleRateHz)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_streaming)
            throw new InvalidOperationException("The sample rate can only be changed while the receiver is stopped.");
        if (!_capabilities.SampleRatesHz.Contains(sampleRateHz))
            throw new ArgumentOutOfRangeException(nameof(sampleRateHz), sampleRateHz, "Not a sample rate this receiver offers.");
        SampleRateHz = sampleRateHz;
    }

    public double GetSetting(string id)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _settings.TryGetValue(id, out double value) ? value : throw new ArgumentException($"This receiver has no setting '{id}'.", nameof(id));
    }

    public void SetSetting(string id, double value)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ReceiverSetting setting = _capabilities.Settings.FirstOrDefault(candidate => candidate.Id == id)
            ?? throw new ArgumentException($"This receiver has no setting '{id}'.", nameof(id));
        if (!setting.IsValid(value))
            throw new ArgumentOutOfRangeException(nameof(value), value, $"Not a value that '{id}' allows.");
        _settings[id] = value;
        if (_streaming)
            Apply(id);
    }

    /// <summary>Reads buffered samples, waiting only while none are there. One consumer thread only.</summary>
    /// <exception cref="ReceiverException">The device stopped streaming, or sent nothing for the read timeout.</exception>
    public int Read(Span<ComplexF> destination)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_streaming)
            throw new InvalidOperationException("The receiver is not streaming.");
        if (destination.IsEmpty)
            return 0;

        long available = Volatile.Read(in _written) - _read;
        if (available == 0)
            available = WaitForSamples();

        int take = (int)Math.Min(available, destination.Length);
        int position = (int)(_read % _ring.Length);
        int first = Math.Min(take, _ring.Length - position);
        _ring.AsSpan(position, first).CopyTo(destination);
        _ring.AsSpan(0, take - first).CopyTo(destination[first..]);
        Volatile.Write(ref _read, _read + take);
        SamplesRead += take;
        return take;
    }

    /// <summary>libairspyhf's thread: stores what fits and counts the rest as lost.</summary>
    void IAirspyHfSampleSink.OnSamples(ReadOnlySpan<ComplexF> samples, ulong droppedSamples)
    {
        long w = _written;
        long free = _ring.Length - (w - Volatile.Read(in _read));
        int take = (int)Math.Min(samples.Length, free);
        Interlocked.Add(ref _lostByDevice, (long)droppedSamples);
        Interlocked.Add(ref _lostInBuffer, samples.Length - take);

        int position = (int)(w % _ring.Length);
        int first = Math.Min(take, _ring.Length - position);
        samples[..first].CopyTo(_ring.AsSpan(position));
        samples[first..take].CopyTo(_ring);
        Volatile.Write(ref _written, w + take);
        _arrived.Set();
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        Stop();
        _native.Close(_device);
        _arrived.Dispose();
        _disposed = true;
    }

    /// <summary>Waits for samples, for at most the read timeout, in 50 ms slices; a stream the library ended is an unplug.</summary>
    private long WaitForSamples()
    {
        long waited = 0;
        while (true)
        {
            _arrived.Reset();
            long available = Volatile.Read(in _written) - _read;
            if (available > 0)
                return available;
            if (_native.IsStreaming(_device) != 1)
                throw Gone("The Airspy HF+ stopped sending samples: it may have been unplugged, or its USB connection failed.");
            if (waited >= _options.ReadTimeout.TotalMilliseconds)
                throw Gone($"The Airspy HF+ sent nothing for {_options.ReadTimeout.TotalSeconds:0} seconds: it may have been unplugged, or its USB connection failed.");
            long start = Stopwatch.GetTimestamp();
            _arrived.Wait(50);
            _waitedTicks += Stopwatch.GetTimestamp() - start;
            waited += 50;
        }
    }

    private ReceiverException Gone(string message)
    {
        _streaming = false;
        _native.Stop(_device);
        return new ReceiverException(ReceiverProblem.Unplugged, message);
    }

    /// <summary>Sends one setting to the device.</summary>
    private void Apply(string id)
    {
        double value = _settings[id];
        switch (id)
        {
            case "tunerAgc":
                Check(_native.SetHfAgc(_device, (byte)value), "switch its automatic gain");
                break;
            case "gain":
                Check(_native.SetHfAtt(_device, (byte)((48 - value) / 6)), "set its attenuator");
                break;
            case HfLnaId:
                Check(_native.SetHfLna(_device, (byte)value), "switch its preamplifier");
                break;
            case "ppm":
                Check(_native.SetCalibration(_device, (int)Math.Round(value * 1000)), "set its frequency correction");
                break;
        }
    }

    private static void Check(int status, string what)
    {
        if (status < 0)
            throw new ReceiverException(ReceiverProblem.Other, $"The Airspy HF+ could not {what} (AIRSPYHF_ERROR {status}).");
    }

    private static string Format(ulong serial) => serial.ToString("X16", CultureInfo.InvariantCulture);
}
