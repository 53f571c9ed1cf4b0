using System.Buffers.Binary;
using System.Net.Sockets;
using Selrovel.Dsp;

namespace Selrovel.Devices.RtlSdr;

/// <summary>
/// An RTL-SDR dongle served by rtl_tcp, over its protocol: on connecting, a twelve-byte greeting ("RTL0", then
/// the tuner type and the number of gain steps, both big-endian); then unsigned 8-bit I/Q, without end, at the
/// rate set; and five-byte commands the other way (a command byte and a big-endian 32-bit value).
/// </summary>
/// <remarks>
/// Stopping closes the connection, which is how rtl_tcp is told to stop sending; starting again connects again
/// and sends every setting anew, so the server's state never has to be trusted.
/// </remarks>
public sealed class RtlTcpReceiver(string host, int port, RtlTcpOptions? options = null) : IReceiver
{
    /// <summary>The kind of receiver this is.</summary>
    public const string Kind = "rtltcp";

    /// <summary>The gains an R820T offers, in dB, which rtl_tcp rounds the gain asked for to on other tuners too.</summary>
    internal static readonly double[] GainSteps =
        [0.0, 0.9, 1.4, 2.7, 3.7, 7.7, 8.7, 12.5, 14.4, 15.7, 16.6, 19.7, 20.7, 22.9, 25.4, 28.0, 29.7, 32.8, 33.8, 36.4, 37.2, 38.6, 40.2, 42.1, 43.4, 43.9, 44.5, 48.0, 49.6];

    /// <summary>The rates rtl_tcp clocks the dongle at reliably.</summary>
    internal static readonly int[] SampleRates =
        [250_000, 1_024_000, 1_536_000, 1_792_000, 1_920_000, 2_048_000, 2_160_000, 2_400_000, 2_560_000, 2_880_000, 3_200_000];

    /// <summary>The tuner's range, and the range of direct sampling, which bypasses it.</summary>
    internal static readonly FrequencyRange TunerRange = new(24_000_000, 1_766_000_000);
    private static readonly FrequencyRange DirectRange = new(0, 28_800_000);

    /// <summary>Samples a retune leaves in the dongle's and the connection's buffers, taken at the old frequency.</summary>
    private static readonly TimeSpan SettleTime = TimeSpan.FromMilliseconds(100);

    /// <summary>The most samples converted in one go.</summary>
    private const int ChunkSamples = 1 << 16;

    /// <summary>The settings, with the ids every receiver shares for them.</summary>
    private static readonly ReceiverSetting[] SettingList =
    [
        ReceiverSetting.Steps("gain", GainSteps, 29.7, "dB") with { StepsDb = GainSteps, DisabledBy = "tunerAgc" },
        ReceiverSetting.Switch("tunerAgc", false),
        ReceiverSetting.Switch("rtlAgc", false) with { IsAdvanced = true },
        ReceiverSetting.Range("ppm", -200, 200, 1, 0, "ppm") with { IsAdvanced = true },
        ReceiverSetting.Choice("directSampling", [0, 1, 2], 0) with { IsAdvanced = true },
        ReceiverSetting.Switch("biasTee", false) with { NeedsConfirmation = true, IsAdvanced = true },
    ];

    private readonly string _host = host ?? throw new ArgumentNullException(nameof(host));
    private readonly int _port = port;
    private readonly RtlTcpOptions _options = options ?? new RtlTcpOptions();
    private readonly Dictionary<string, double> _settings = SettingList.ToDictionary(setting => setting.Id, setting => setting.Default, StringComparer.Ordinal);
    private readonly byte[] _bytes = new byte[2 * ChunkSamples];

    private TcpClient? _client;
    private NetworkStream? _stream;

    /// <summary>A byte of a sample whose other byte has not arrived yet, where one has: -1 otherwise.</summary>
    private int _halfSample = -1;

    private bool _disposed;

    /// <summary>The server, by its address.</summary>
    public ReceiverInfo Info { get; } = new(Kind, "rtl_tcp", $"{host}:{port}");

    public ReceiverCapabilities Capabilities => new(_settings.GetValueOrDefault("directSampling") != 0 ? DirectRange : TunerRange, SampleRates)
    {
        RetuneSettleTime = SettleTime,
        Settings = SettingList,
    };

    public bool IsStreaming => _stream is not null;

    public long CenterFrequencyHz { get; private set; } = 100_000_000;

    public int SampleRateHz { get; private set; } = 2_048_000;

    public long SamplesRead { get; private set; }

    /// <summary>The tuner the server said it drives (1 E4000, 2 FC0012, 3 FC0013, 4 FC2580, 5 R820T, 6 R828D); 0 before the first connection.</summary>
    public int TunerType { get; private set; }

    /// <summary>Connects, reads the greeting and sends every setting.</summary>
    /// <exception cref="IOException">Nothing answers at the address, or what answers is not rtl_tcp (a <see cref="ReceiverException"/>).</exception>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (IsStreaming)
        {
            throw new InvalidOperationException("The receiver is already streaming.");
        }

        TcpClient client = new() { NoDelay = true };
        byte[] greeting = new byte[12];
        try
        {
            if (_options.ReceiveBufferBytes is { } bytes)
            {
                client.ReceiveBufferSize = bytes;
            }

            // The patience bounds the connecting and the greeting together.
            using CancellationTokenSource patience = new(_options.ConnectTimeout);
            client.ConnectAsync(_host, _port, patience.Token).AsTask().GetAwaiter().GetResult();
            client.GetStream().ReadExactlyAsync(greeting, patience.Token).AsTask().GetAwaiter().GetResult();
        }
        catch (Exception cause) when (cause is SocketException or OperationCanceledException or IOException)
        {
            // A SocketException is no IOException, which is what callers retry on.
            client.Dispose();
            throw new ReceiverException(ReceiverProblem.NotFound, $"No rtl_tcp answers at {_host}:{_port}.", cause);
        }

        if (!greeting.AsSpan(0, 4).SequenceEqual("RTL0"u8))
        {
            client.Dispose();
            throw new ReceiverException(ReceiverProblem.Other, $"What answers at {_host}:{_port} is not rtl_tcp.");
        }

        TunerType = (int)BinaryPrimitives.ReadUInt32BigEndian(greeting.AsSpan(4));
        client.ReceiveTimeout = (int)_options.ReadTimeout.TotalMilliseconds;
        _client = client;
        _stream = client.GetStream();
        SamplesRead = 0;

        Send(0x02, (uint)SampleRateHz);
        Send(0x01, (uint)CenterFrequencyHz);
        // The gain goes with the tuner's automatic gain, so it is sent once for both.
        foreach (string id in SettingList.Select(setting => setting.Id).Where(id => id != "tunerAgc"))
        {
            Apply(id);
        }
    }

    public void Stop() => Close();

    /// <exception cref="ArgumentOutOfRangeException">The frequency is outside <see cref="ReceiverCapabilities.TuningRange"/>.</exception>
    public void Tune(long centerFrequencyHz)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        FrequencyRange range = Capabilities.TuningRange;
        if (!range.Contains(centerFrequencyHz))
        {
            throw new ArgumentOutOfRangeException(nameof(centerFrequencyHz), centerFrequencyHz, $"Frequency must be within {range.MinHz}–{range.MaxHz} Hz.");
        }

        CenterFrequencyHz = centerFrequencyHz;
        if (IsStreaming)
        {
            Send(0x01, (uint)centerFrequencyHz);
        }
    }

    public void SetSampleRate(int sampleRateHz)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!SampleRates.Contains(sampleRateHz))
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRateHz), sampleRateHz, "Not a sample rate this receiver offers.");
        }

        SampleRateHz = sampleRateHz;
        if (IsStreaming)
        {
            Send(0x02, (uint)sampleRateHz);
        }
    }

    public double GetSetting(string id)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return _settings.TryGetValue(id, out double value) ? value : throw new ArgumentException($"This receiver has no setting '{id}'.", nameof(id));
    }

    /// <summary>Sets one of the settings; sent at once while streaming, otherwise on the next <see cref="Start"/>.</summary>
    public void SetSetting(string id, double value)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ReceiverSetting setting = SettingList.FirstOrDefault(candidate => candidate.Id == id)
            ?? throw new ArgumentException($"This receiver has no setting '{id}'.", nameof(id));
        if (!setting.IsValid(value))
        {
            throw new ArgumentOutOfRangeException(nameof(value), value, $"Not a value that '{id}' allows.");
        }

        _settings[id] = value;
        if (IsStreaming)
        {
            Apply(id);
        }
    }

    /// <summary>Converts the samples that have arrived, waiting for at least one.</summary>
    /// <exception cref="ReceiverException">The stream dropped, or nothing came within the read timeout.</exception>
    public int Read(Span<ComplexF> destination)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        NetworkStream stream = _stream ?? throw new InvalidOperationException("The receiver is not streaming.");
        if (destination.IsEmpty)
        {
            return 0;
        }

        int wanted = Math.Min(destination.Length, ChunkSamples);
        int have = 0;
        if (_halfSample >= 0)
        {
            _bytes[0] = (byte)_halfSample;
            have = 1;
        }

        try
        {
            // At least one whole sample; after that, only what has already arrived.
            do
            {
                int read = stream.Read(_bytes, have, (2 * wanted) - have);
                if (read == 0)
                {
                    throw new EndOfStreamException("The server closed the connection.");
                }

                have += read;
            }
            while (have < 2);
        }
        catch (IOException cause)
        {
            Close();
            throw new ReceiverException(ReceiverProblem.Unplugged, $"rtl_tcp at {_host}:{_port} stopped sending samples: {cause.Message}", cause);
        }

        int samples = have / 2;
        _halfSample = have % 2 == 1 ? _bytes[have - 1] : -1;
        // 127.5 is zero: 0 and 255 are the two ends of the scale.
        for (int index = 0; index < samples; index++)
        {
            destination[index] = new ComplexF((_bytes[2 * index] - 127.5f) / 127.5f, (_bytes[(2 * index) + 1] - 127.5f) / 127.5f);
        }

        SamplesRead += samples;
        return samples;
    }

    public void Dispose()
    {
        Close();
        _disposed = true;
    }

    /// <summary>Sends one setting to the server.</summary>
    private void Apply(string id)
    {
        double value = _settings[id];
        switch (id)
        {
            case "gain" or "tunerAgc":
                // Gain mode 0 is the tuner's automatic gain, 1 the gain given, in tenths of a dB.
                bool automatic = _settings["tunerAgc"] != 0;
                Send(0x03, automatic ? 0u : 1u);
                if (!automatic)
                {
                    Send(0x04, (uint)Math.Round(_settings["gain"] * 10));
                }
                break;
            case "rtlAgc":
                Send(0x08, value != 0 ? 1u : 0u);
                break;
            case "ppm":
                Send(0x05, unchecked((uint)(int)value));
                break;
            case "directSampling":
                Send(0x09, (uint)value);
                break;
            case "biasTee":
                Send(0x0e, value != 0 ? 1u : 0u);
                break;
        }
    }

    /// <summary>Sends one command.</summary>
    private void Send(byte command, uint value)
    {
        Span<byte> message = stackalloc byte[5];
        message[0] = command;
        BinaryPrimitives.WriteUInt32BigEndian(message[1..], value);
        try
        {
            _stream!.Write(message);
        }
        catch (IOException cause)
        {
            Close();
            throw new ReceiverException(ReceiverProblem.Unplugged, $"rtl_tcp at {_host}:{_port} could not be told a setting: {cause.Message}", cause);
        }
    }

    /// <summary>Closes the connection, which tells the server to stop sending.</summary>
    private void Close()
    {
        _stream?.Dispose();
        _client?.Dispose();
        _stream = null;
        _client = null;
        _halfSample = -1;
    }
}
