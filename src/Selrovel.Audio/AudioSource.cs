using Selrovel.Engine;

namespace Selrovel.Audio;

/// <summary>A source of audio for an output device.</summary>
public interface IAudioSource
{
    int SampleRate { get; }

    /// <summary>Fills the entire span with interleaved stereo float samples (left then right).</summary>
    void Read(Span<float> stereoInterleaved);
}

/// <summary>A live output device.</summary>
public interface IAudioOutput : IDisposable
{
    /// <summary>Frames played so far.</summary>
    long FramesPlayed { get; }

    /// <summary>How often the device ran out of audio.</summary>
    int Underruns { get; }

    /// <summary>The device has gone.</summary>
    event Action Lost;

    void Start();
    void Stop();
}

/// <summary>Selects a backend for the live output device(s).</summary>
public enum AudioBackend { Default, Null }
