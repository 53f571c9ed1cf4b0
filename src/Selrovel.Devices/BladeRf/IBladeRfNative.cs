namespace Selrovel.Devices.BladeRf;

/// <summary>
/// The libbladeRF host library, one member per C function the receiver uses; each returns libbladeRF's status
/// (0 for success, negative for errors).
/// </summary>
public interface IBladeRfNative
{
    /// <summary>Whether the library is installed and loads.</summary>
    bool IsAvailable { get; }

    /// <summary>The serials of the boards plugged in.</summary>
    IReadOnlyList<string> ListDevices();

    /// <summary>Opens the board with this serial; null opens the first one found.</summary>
    int Open(string? serial, out nint device);

    void Close(nint device);

    string? Serial(nint device);

    string BoardName(nint device);

    /// <summary>1 when the FPGA is loaded.</summary>
    int IsFpgaConfigured(nint device);

    int GetFrequencyRange(nint device, out long minHz, out long maxHz);

    int GetGainRange(nint device, out int minDb, out int maxDb);

    int SetSampleRate(nint device, uint sampleRateHz);

    int SetBandwidth(nint device, uint bandwidthHz);

    int SetFrequency(nint device, ulong frequencyHz);

    int SetGainMode(nint device, int mode);

    int SetGain(nint device, int gainDb);

    int SetBiasTee(nint device, bool on);

    int SyncConfig(nint device, uint buffers, uint bufferSamples, uint transfers, uint timeoutMs);

    int EnableModule(nint device, bool on);

    /// <summary>Reads interleaved signed 16-bit I and Q (SC16 Q11) into the span, waiting at most the timeout.</summary>
    int SyncRx(nint device, Span<short> interleaved, uint timeoutMs);
}
