namespace Selrovel.Audio;

/// <summary>How an <see cref="AudioOutput"/> opens its device.</summary>
public sealed record AudioOutputOptions
{
    /// <summary>The sound system the device is reached through.</summary>
    public AudioBackend Backend { get; init; }

    /// <summary>The device's position in <see cref="AudioOutput.GetDevices"/>; null is the default device.</summary>
    public int? DeviceIndex { get; init; }

    /// <summary>How much audio the device is given at a time, and so how late it plays.</summary>
    public double LatencySeconds { get; init; } = 0.080;
}

/// <summary>The output device could not be opened or started.</summary>
public sealed class AudioDeviceException(string message, Exception? inner = null) : Exception(message, inner);
