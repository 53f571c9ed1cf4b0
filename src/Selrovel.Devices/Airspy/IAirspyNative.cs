using Selrovel.Dsp;

namespace Selrovel.Devices.Airspy;

/// <summary>
/// An Airspy-family host library (libairspy, libhydrasdr), one member per C function the receiver uses.
/// Each call returns the library's status, <see cref="AirspyStatus.Ok"/> or one of the errors.
/// </summary>
public interface IAirspyNative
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

    int SetSampleType(nint device, AirspySampleType sampleType);

    int SetFrequency(nint device, uint frequencyHz);

    int SetLinearityGain(nint device, byte value);

    int SetRfBias(nint device, byte value);

    int SetPacking(nint device, byte value);

    /// <summary>Starts streaming to the sink, on the library's own thread, until <see cref="StopRx"/>.</summary>
    int StartRx(nint device, IAirspySampleSink sink);

    int StopRx(nint device);

    /// <summary>1 while the device is streaming.</summary>
    int IsStreaming(nint device);

    string? VersionString(nint device);
}

/// <summary>Takes the samples an Airspy-family library delivers, on the library's thread.</summary>
public interface IAirspySampleSink
{
    /// <summary>One transfer: the samples, valid only during the call, and how many the device dropped before them.</summary>
    void OnSamples(ReadOnlySpan<ComplexF> samples, ulong droppedSamples);
}
