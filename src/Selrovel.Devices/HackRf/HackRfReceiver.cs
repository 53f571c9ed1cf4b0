namespace Selrovel.Devices.HackRf;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Selrovel.Dsp;

/// <summary>
/// A HackRF One over its libhackrf library.
///
/// <para>Gain is one setting in two-dB steps, split between the LNA (8 dB steps) and the VGA (<see cref="Split"/>).</para>
///
/// <para>Streaming runs on libhackrf's thread, which writes the interleaved <c>int8</c> I/Q straight
/// into a pre-allocated ring and signals arrival, while reads block (with a timeout, so nothing hangs
/// on a dead radio) until samples are there.  When the reads fall behind, the samples that do not fit
/// are counted in <see cref="DroppedSamples"/>.</para>
/// </summary>
public sealed class HackRfReceiver : IReceiver, IHackRfSampleSink
{
    /// <summary>The setting id of the RF amplifier — the only receiver switch that can <em>take</em> power rather than give it.</summary>
    public const string RfAmpId = "rfAmp";

    /// <summary>The transfers libhackrf keeps in flight.</summary>
    private const int TransfersInFlight = 4;

    /// <summary>libhackrf delivers 131 072 interleaved samples per callback.</summary>
    private const int TransferSamples = 131_072;
    /// <summary>
    /// LNA 0–40 dB plus VGA 0–62 dB give 102 dB, which is the top step of GainSteps (51 × 2).
    /// </summary>
    private const int MaxLnaDb = 40;
    private const int LnaStepDb = 8;
    private const int MaxVgaDb = 62;

    /// <summary>The supported sample rates in Hz.</summary>
    public static readonly int[] SampleRates = [2_000_000, 4_000_000, 8_000_000, 10_000_000, 16_000_000, 20_000_000];

    /// <summary>
    /// The time allowed for the tuner to settle after a retune.
    /// </summary>
    private static readonly TimeSpan TunerSettleTime = TimeSpan.FromMilliseconds(2);

    /// <summary>52 steps of two dB covering the whole LNA-then-VGA range, split by <see cref="Split"/>.</summary>
    private static readonly double[] GainSteps = Enumerable.Range(0, 52).Select(step => step * 2d).ToArray();

    /// <summary>Signalled when more samples have arrived, so a blocked read re-checks; a 50 ms wait in <see cref="WaitForSamples"/> keeps both sides live if a signal is ever missed.</summary>
    private readonly ManualResetEventSlim _arrived = new(initialState: false);

    private readonly IHackRfNative _native;

    private readonly HackRfOptions _options;

    private readonly nint _device;

    private readonly ReceiverCapabilities _capabilities;

    /// <summary>The pre-allocated ring, the one thing allocated on the whole capture path.</summary>
    private readonly ComplexF[] _ring;

    /// <summary>The samples written so far; the ring keeps the most recent <see cref="BufferCapacity"/> of them.</summary>
    private long _written;

    /// <summary>The samples passed over unread because a retune made them stale.</summary>
    private long _skipped;

    /// <summary>The next sample the consumers take, on their own thread.</summary>
    private long _read;

    /// <summary>Every setting's current value by its id, kept whether or not streaming so one set while stopped takes effect at the next start.</summary>
    private readonly Dictionary<string, double> _settings = new(StringComparer.Ordinal);

    public ReceiverInfo Info { get; }

    /// <summary>The device's firmware version string.</summary>
    public string Firmware { get; }

    public long CenterFrequencyHz { get; private set; } = 100_000_000;

    /// <summary>
    /// Samples already queued in libhackrf's four in-flight transfers still come from the old
    /// frequency, and the tuner needs its settling time on top. At 10 MHz that is 4 × 131 072 / 10
    /// 000 000 = 52.4 ms, plus 2 ms, giving 54.4 ms. At 2 MHz it is about 264 ms.
    /// </summary>
    public ReceiverCapabilities Capabilities => _capabilities with { RetuneSettleTime = TimeSpan.FromSeconds(TransfersInFlight * TransferSamples / (double)SampleRateHz) + TunerSettleTime };

    public bool IsStreaming => _streaming;

    public int SampleRateHz { get; private set; }

    public long SamplesRead { get; private set; }

    public long SamplesSkipped => Interlocked.Read(ref _skipped);

    /// <summary>The samples rejected by a full ring.</summary>
    public long DroppedSamples => Interlocked.Read(ref _dropped);

    /// <summary>The total time reads have spent waiting for samples.</summary>
    public TimeSpan? TimeWaitedForSamples => Stopwatch.GetElapsedTime(0L, Volatile.Read(in _waitedTicks));

    /// <summary>The samples in the ring not yet read.</summary>
    public int Buffered => (int)(Volatile.Read(ref _written) - _read);

    /// <summary>The ring's capacity in samples.</summary>
    public int BufferCapacity => _ring.Length;

    /// <summary>The serials of the HackRFs plugged in, or none when libhackrf is missing.</summary>
    public static IReadOnlyList<string> List(IHackRfNative native)
    {
        ArgumentNullException.ThrowIfNull(native);
        return native.IsAvailable ? native.ListDevices() : [];
    }

    /// <summary><paramref name="gainDb"/> split as <c>(lna, vga)</c> — LNA in 8 dB steps up to 40 dB, VGA the rest up to 62 dB.</summary>
    public static (int Lna, int Vga) Split(int gainDb)
    {
        // Integer division rounds down to the LNA step. 36 dB gives LNA 32 and VGA 4; 50 dB gives
        // 48, capped to 40, with VGA 10; 102 dB gives LNA 40 and VGA 62.
        int lna = Math.Min(MaxLnaDb, (gainDb / LnaStepDb) * LnaStepDb);
        return (lna, Math.Min(MaxVgaDb, gainDb - lna));
    }

    /// <exception cref="ReceiverException">libhackrf is missing, or the device could not be opened.</exception>
    public HackRfReceiver(IHackRfNative native, string? serial = null, HackRfOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(native);
        _native = native;
        _options = options ?? new();
        if (!native.IsAvailable)
        {
            throw new ReceiverException(ReceiverProblem.LibraryMissing, "libhackrf is not installed, so a HackRF cannot be used. Install it (on a Mac: brew install hackrf) and try again.");
        }

        // -5 and -6 get their own problems (not found, busy); any other nonzero status is reported
        // by name.
        int status = native.Open(serial, out _device);
        if (status != 0)
        {
            ReceiverException problem = status switch
            {
                -5 => new(ReceiverProblem.NotFound, serial is null ? "No HackRF is plugged in." : "The HackRF " + serial + " is not plugged in."),
                -6 => new ReceiverException(ReceiverProblem.InUse, "The HackRF is in use by another program. Close that program and try again."),
                _ => new ReceiverException(ReceiverProblem.Other, "The HackRF could not be opened (" + ErrorName(status) + ").")
            };
            throw problem;
        }

        Info = new("hackrf", "HackRF One", native.SerialNumber(_device) ?? serial ?? string.Empty);
        Firmware = native.VersionString(_device);
        SampleRateHz = 10_000_000;
        _capabilities = new(
            new(1_000_000, 6_000_000_000),
            SampleRates)
        {
            Settings =
            [
                ReceiverSetting.Steps("gain", GainSteps, 36, "dB") with { StepsDb = GainSteps },
                ReceiverSetting.Switch(RfAmpId, false) with { NeedsConfirmation = true, IsAdvanced = true },
                ReceiverSetting.Switch("biasTee", false) with { NeedsConfirmation = true, IsAdvanced = true },
            ]
        };
        // Every declared setting gets its default here, because Apply indexes _settings directly
        // and Start applies gain and both switches.
        foreach (ReceiverSetting setting in _capabilities.Settings)
        {
            _settings[setting.Id] = setting.Default;
        }

        // The ring is sized once, for the highest offered rate, so the configured buffer time
        // holds at every rate without reallocating. BufferSamples overrides this.
        _ring = new ComplexF[_options.BufferSamples ?? ReceiverRing.SamplesFor(_capabilities.SampleRatesHz.Max(), _options.BufferTime)];
    }

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_streaming)
        {
            throw new InvalidOperationException("The receiver is already streaming.");
        }

        // Rate, frequency and every stored setting go out before streaming starts, so values set
        // while stopped take effect here. _streaming becomes true only after StartRx succeeds; any
        // failing Check throws and leaves it false.
        Check(_native.SetSampleRate(_device, SampleRateHz), "set its sample rate");
        Check(_native.SetFrequency(_device, (ulong)CenterFrequencyHz), "tune");
        Apply("gain");
        Apply(RfAmpId);
        Apply("biasTee");
        // Samples left from before the stop are counted as skipped rather than served.
        long filled = Volatile.Read(ref _written);
        Interlocked.Add(ref _skipped, filled - _read);
        _read = filled;
        Check(_native.StartRx(_device, this), "start streaming");
        _streaming = true;
    }

    public void Stop()
    {
        if (_streaming)
        {
            _native.StopRx(_device);
            _streaming = false;
        }
    }

    public void Tune(long centerFrequencyHz)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_capabilities.TuningRange.Contains(centerFrequencyHz))
        {
            throw new ArgumentOutOfRangeException(nameof(centerFrequencyHz), centerFrequencyHz, $"Frequency must be within {_capabilities.TuningRange.MinHz}–{_capabilities.TuningRange.MaxHz} Hz.");
        }

        CenterFrequencyHz = centerFrequencyHz;
        if (_streaming)
        {
            Check(_native.SetFrequency(_device, (ulong)centerFrequencyHz), "tune");
            // Samples captured at the old frequency are counted as skipped rather than served.
            long filled = Volatile.Read(ref _written);
            // Everything written but not yet read moves to the skipped count, and _read jumps to
            // the write position, so the next read waits for fresh samples. Transfers already in
            // flight can still deliver old-frequency samples, and RetuneSettleTime allows for
            // them.
            Interlocked.Add(ref _skipped, filled - _read);
            _read = filled;
        }
    }

    public void SetSampleRate(int sampleRateHz)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_streaming)
        {
            throw new InvalidOperationException("The sample rate can only be changed while the receiver is stopped.");
        }

        if (!_capabilities.SampleRatesHz.Contains(sampleRateHz))
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRateHz), sampleRateHz, "Not a sample rate this receiver offers.");
        }

        SampleRateHz = sampleRateHz;
    }

    public double GetSetting(string id)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _settings.TryGetValue(id, out double value)
            ? value
            : throw new ArgumentException("This receiver has no setting '" + id + "'.", nameof(id));
    }

    public void SetSetting(string id, double value)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ReceiverSetting descriptor = _capabilities.Settings.FirstOrDefault(candidate => candidate.Id == id)
            ?? throw new ArgumentException("This receiver has no setting '" + id + "'.", nameof(id));
        if (!descriptor.IsValid(value))
        {
            throw new ArgumentOutOfRangeException(nameof(value), value, "Not a value that '" + id + "' allows.");
        }

        // The value is kept while stopped as well, so Start applies it.
        _settings[id] = value;
        if (_streaming)
        {
            Apply(id);
        }
    }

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

        long filled = Volatile.Read(ref _written);
        long available = filled - _read;
        // Waits only when nothing is buffered. Otherwise it returns what is there, possibly fewer
        // samples than the destination holds.
        if (available == 0)
        {
            available = WaitForSamples();
        }

        int count = (int)Math.Min(available, destination.Length);
        int start = (int)(_read % _ring.Length);
        // The copy splits at the ring's end. With a 1000-sample ring, _read at 900 and count 250,
        // it takes 100 samples from 900–999 and then 150 from 0. Without a wrap the second copy is
        // empty.
        int first = Math.Min(count, _ring.Length - start);
        _ring.AsSpan(start, first).CopyTo(destination);
        _ring.AsSpan(0, count - first).CopyTo(destination[first..]);
        // _read is published after the copy, so the callback counts those slots as free only once
        // they have been read out.
        Volatile.Write(ref _read, _read + count);
        SamplesRead += count;
        return count;
    }

    // --- libhackrf's thread ---

    /// <summary>libhackrf's thread: writes the block into the ring in place — a straight converting copy, no per-sample allocation, no queue — then wakes any blocked read.  Samples that do not fit (consumers behind) are counted as <see cref="DroppedSamples"/>.</summary>
    void IHackRfSampleSink.OnSamples(ReadOnlySpan<sbyte> interleaved)
    {
        int fitting = interleaved.Length / 2;
        long write = _written;
        // Free space is the capacity less what is unread. Incoming samples beyond it are dropped
        // rather than overwriting unread ones.
        long free = _ring.Length - (write - Volatile.Read(ref _read));
        int accepted = (int)Math.Min(fitting, free);
        if (accepted < fitting)
        {
            Interlocked.Add(ref _dropped, fitting - accepted);
        }

        // i8 → float at 1/127, so ±127 counts are full scale.
        int destination = (int)(write % _ring.Length);
        for (int sample = 0; sample < accepted; sample++)
        {
            // 127 maps to 1.0, and -128 maps to about -1.008.
            _ring[destination] = new(interleaved[2 * sample] * (1f / 127f), interleaved[(2 * sample) + 1] * (1f / 127f));
            if (++destination == _ring.Length)
            {
                destination = 0;
            }
        }

        // _written advances only after the samples are stored, so a reader never sees a slot
        // counted before it is filled. Only then does the event wake the reader.
        Volatile.Write(ref _written, write + accepted);
        _arrived.Set();
    }

    // --- waiting ---

    /// <summary>Blocks until samples exist (<see cref="HackRfOptions.ReadTimeout"/> at most, in 50 ms parts so a radio that stopped streaming is noticed), returning how many; waiting is tallied in <see cref="TimeWaitedForSamples"/>.</summary>
    private long WaitForSamples()
    {
        long waitedMs = 0;
        while (true)
        {
            // Reset comes before the check. A sample arriving between the check and Wait sets the
            // event again, so Wait returns at once. Resetting after the check could lose that
            // signal.
            _arrived.Reset();
            long filled = Volatile.Read(ref _written);
            if (filled > _read)
            {
                return filled - _read;
            }

            // Any value other than 1 is taken to mean streaming has ended.
            if (_native.IsStreaming(_device) != 1)
            {
                throw new ReceiverException(ReceiverProblem.Unplugged, "The HackRF stopped sending samples: it may have been unplugged, or its USB connection failed.");
            }

            // waitedMs adds a nominal 50 on every pass, even when Wait returns early on a signal,
            // so the timeout counts passes. Five seconds is 100 of them.
            if (waitedMs >= _options.ReadTimeout.TotalMilliseconds)
            {
                throw new ReceiverException(ReceiverProblem.Unplugged, $"The HackRF sent nothing for {_options.ReadTimeout.TotalSeconds:0} seconds: it may have been unplugged, or its USB connection failed.");
            }

            long start = Stopwatch.GetTimestamp();
            _arrived.Wait(50);
            _waitedTicks += Stopwatch.GetTimestamp() - start;
            waitedMs += 50;
        }
    }

    // --- settings ---

    private void Apply(string id)
    {
        double value = _settings[id];
        switch (id)
        {
            case "gain":
                (int lna, int vga) = Split((int)value);
                Check(_native.SetLnaGain(_device, (uint)lna), "set its gain");
                Check(_native.SetVgaGain(_device, (uint)vga), "set its gain");
                break;
            case RfAmpId:
                Check(_native.SetAmpEnable(_device, (byte)value), "switch its RF amplifier");
                break;
            case "biasTee":
                Check(_native.SetAntennaEnable(_device, (byte)value), "switch the power to the antenna");
                break;
        }
    }

    private static void Check(int status, string what)
    {
        if (status < 0)
        {
            // -5 after opening is taken to mean the device has gone.
            ReceiverProblem problem = status == -5 ? ReceiverProblem.Unplugged : ReceiverProblem.Other;
            throw new ReceiverException(problem, $"The HackRF could not {what} ({ErrorName(status)}).");
        }
    }

    private static string ErrorName(int status) => status switch
    {
        -2000 => "HACKRF_ERROR_NOT_LAST_DEVICE",
        -1000 => "HACKRF_ERROR_LIBUSB",
        -1001 => "HACKRF_ERROR_THREAD",
        -11 => "HACKRF_ERROR_NO_MEM",
        -2 => "HACKRF_ERROR_INVALID_PARAM",
        -5 => "HACKRF_ERROR_NOT_FOUND",
        -6 => "HACKRF_ERROR_BUSY",
        -1002 => "HACKRF_ERROR_STREAMING_THREAD_ERR",
        -1003 => "HACKRF_ERROR_STREAMING_STOPPED",
        -1004 => "HACKRF_ERROR_STREAMING_EXIT_CALLED",
        -1005 => "HACKRF_ERROR_USB_API_VERSION",
        _ => string.Create(CultureInfo.InvariantCulture, $"HACKRF_ERROR {status}")
    };

    public long SamplesLostInBuffer => Interlocked.Read(ref _dropped);

    private long _dropped;

    private long _waitedTicks;

    private bool _streaming;

    private bool _disposed;

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Streaming stops before the device closes and before the event is disposed. A second
        // Dispose returns at once.
        Stop();
        _native.Close(_device);
        _arrived.Dispose();
        _disposed = true;
    }
}
