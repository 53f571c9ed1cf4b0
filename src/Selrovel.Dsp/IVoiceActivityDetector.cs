using System;

namespace Selrovel.Dsp;

/// <summary>
/// Detects speech.
/// </summary>
public interface IVoiceActivityDetector : IDisposable
{
    /// <summary>
    /// Sample rate the detector runs at.
    /// </summary>
    int SampleRate { get; }

    /// <summary>
    /// Whether the most recently added audio is speech.
    /// </summary>
    bool IsVoice { get; }

    /// <summary>
    /// Runs a frame of audio through the detector.
    /// </summary>
    void Add(ReadOnlySpan<float> audio);

    /// <summary>Clears the accumulated state.</summary>
    void Reset();
}
