using Selrovel.Dsp;

namespace Selrovel.Devices.AirspyHf;

/// <summary>
/// The AirspyHF host library, one member per C function the receiver uses; each returns the library's status
/// (0 for success, -1 for an error).
/// </summary>
public interface IAirspyHfNative
{
    /// <summary>Whether the library is installed and loads.</summary>
    bool IsAvailable { get; }

    /// <summary>Writes the serials of the devices plugged in, and returns how many there are.</summary>
    int ListDevices(Span<ulong> serials);

    /// <summary>Opens the device with this serial; 0 opens the first one found.</summary>
    int Open(ulong serial, out nint device);

    int Close(nint device);

    int ReadSerial(nint device, out ulong serial);

    int GetSampleRateCount(nint device, out int count);

    int GetSampleRates(nint device, Span<uint> rates);

    int SetSampleRate(nint device, uint sampleRateHz);

    int SetFrequency(nint device, uint frequencyHz);

    int SetHfAgc(nint device, byte on);

    int SetHfAgcThreshold(nint device, byte high);

    int SetHfAtt(nint device, byte index);

    int SetHfLna(nint device, byte on);

    int SetCalibration(nint device, int partsPerBillion);

    /// <summary>Starts streaming to the sink, on the library's own thread, until <see cref="Stop"/>.</summary>
    int Start(nint device, IAirspyHfSampleSink sink);

    int Stop(nint device);

    /// <summary>1 while the device is streaming.</summary>
    int IsStreaming(nint device);

    string? VersionString(nint device);
}

/// <summary>Takes the samples the AirspyHF library delivers, on the library's thread.</summary>
public interface IAirspyHfSampleSink
{
    /// <summary>One transfer: the samples, valid only during the call, and how many the device dropped before them.</summary>
    void OnSamples(ReadOnlySpan<ComplexF> samples, ulong droppedSamples);
}
