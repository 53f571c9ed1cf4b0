namespace Selrovel.Transcription;

/// <summary>Turns a stretch of speech into its words.</summary>
/// <remarks>Not <see cref="IDisposable"/> itself: a transcriber that holds a model says so by
/// implementing it, and its owner lets go of it once nothing uses it.</remarks>
public interface ITranscriber
{
    /// <summary>The words said in <paramref name="audio16kHz"/>, mono at 16 kHz.</summary>
    /// <param name="language">An ISO 639-1 code, or empty to have the model tell the language.</param>
    string Transcribe(ReadOnlySpan<float> audio16kHz, string language);
}

/// <summary>The model, or the native runtime that runs it, cannot be loaded on this computer.</summary>
public sealed class TranscriptionUnavailableException(string message, Exception? inner = null)
    : Exception(message, inner);
