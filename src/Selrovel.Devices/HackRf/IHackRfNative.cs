namespace Selrovel.Devices.HackRf;

/// <summary>
/// The libhackrf host library, one member per C function the receiver uses; each returns libhackrf's status
/// (0 for success, -5 not found, -6 busy, other negatives for errors).
/// </summary>
public interface IHackRfNative
{
    /// <summary>Whether the library is installed and loads.</summary>
    bool IsAvailable { get; }

    /// <summary>The serials of the devices plugged in.</summary>
    IReadOnlyList<string> ListDevices();

    /// <summary>Opens the device with this serial; null opens the first one found.</summary>
    int Open(string? serial, out nint device);

    int Close(nint device);

    string? SerialNumber(nint device);

    string VersionString(nint device);

    int SetSampleRate(nint device, double sampleRateHz);

    int SetFrequency(nint device, ulong frequencyHz);

    int SetLnaGain(nint device, uint gainDb);

    int SetVgaGain(nint device, uint gainDb);

    int SetAmpEnable(nint device, byte on);

    int SetAntennaEnable(nint device, byte on);

    /// <summary>Starts streaming to the sink, on the library's own thread, until <see cref="StopRx"/>.</summary>
    int StartRx(nint device, IHackRfSampleSink sink);

    int StopRx(nint device);

    /// <summary>1 while the device is streaming.</summary>
    int IsStreaming(nint device);
}

/// <summary>Takes the samples libhackrf delivers, on the library's thread.</summary>
public interface IHackRfSampleSink
{
    /// <summary>One transfer of interleaved signed 8-bit I and Q, valid only during the call.</summary>
    void OnSamples(ReadOnlySpan<sbyte> interleaved);
}
