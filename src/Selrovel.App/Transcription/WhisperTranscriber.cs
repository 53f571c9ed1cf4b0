using System.Text;
using Whisper.net;

namespace Selrovel.Transcription;

/// <summary>The speech recogniser: a Whisper model in ggml form, run by Whisper.net on this computer.</summary>
public sealed class WhisperTranscriber : ITranscriber, IDisposable
{
    private readonly WhisperFactory _factory;
    // One processor per language, built the first time the language is asked for.
    private readonly Dictionary<string, WhisperProcessor> _processors = new(StringComparer.Ordinal);
    // Where the processors put each segment's words while a stretch is processed; one stretch at a time.
    private readonly StringBuilder _words = new();

    /// <param name="modelPath">The model file.</param>
    /// <exception cref="TranscriptionUnavailableException">The model or the native runtime does not load.</exception>
    public WhisperTranscriber(string modelPath)
    {
        try
        {
            _factory = WhisperFactory.FromPath(modelPath);
            // The factory reads the model only when first asked for a processor: asked here, so a
            // model that does not load says so now, not half-way through a transcription.
            _processors["auto"] = Build("auto");
        }
        catch (Exception e)
        {
            throw new TranscriptionUnavailableException($"The speech model {modelPath} cannot be loaded: {e.Message}", e);
        }
    }

    public string Transcribe(ReadOnlySpan<float> audio16kHz, string language)
    {
        var code = string.IsNullOrEmpty(language) ? "auto" : language;
        if (!_processors.TryGetValue(code, out var processor))
            _processors[code] = processor = Build(code);
        _words.Clear();
        processor.Process(audio16kHz);
        return _words.ToString().Trim();
    }

    private WhisperProcessor Build(string language) =>
        _factory.CreateBuilder().WithLanguage(language).WithSegmentEventHandler(segment => _words.Append(segment.Text)).Build();

    public void Dispose()
    {
        foreach (var processor in _processors.Values)
            processor.Dispose();
        _processors.Clear();
        _factory.Dispose();
    }
}
