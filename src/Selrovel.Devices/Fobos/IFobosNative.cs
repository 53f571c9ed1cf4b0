namespace Selrovel.Devices.Fobos;

/// <summary>
/// The libfobos host library, one member per C function the receiver uses; each returns libfobos's status
/// (0 for success, -1 no device, -9 in use, other negatives for errors).
/// </summary>
public interface IFobosNative
{
    /// <summary>Whether the library is installed and loads.</summary>
    bool IsAvailable { get; }

    /// <summary>The serials of the devices plugged in, in index order.</summary>
    IReadOnlyList<string> ListDevices();

    /// <summary>Opens the device at this index in <see cref="ListDevices"/>.</summary>
    int Open(uint index, out nint device);

    int Close(nint device);

    string? Serial(nint device);

    int SetSampleRate(nint device, double sampleRateHz);

    int SetFrequency(nint device, double frequencyHz);

    int SetLnaGain(nint device, uint value);

    int SetVgaGain(nint device, uint value);

    /// <summary>Starts synchronous reading in blocks of this many samples.</summary>
    int StartSync(nint device, uint blockSamples);

    /// <summary>Reads one block of interleaved float I and Q, giving how many samples it holds.</summary>
    int ReadSync(nint device, Span<float> block, out uint samples);

    int StopSync(nint device);
}
