namespace Selrovel.Transcription;

/// <summary>A speech model the settings offer: what it is called, how big it is and where it is fetched from.</summary>
/// <param name="Id">The key the settings and the page know it by.</param>
/// <param name="Bytes">The size of its file.</param>
/// <param name="FileName">The name it is kept under in the models folder.</param>
/// <param name="Url">Where it is downloaded from.</param>
/// <param name="Sha1">The SHA-1 of the file, in hex; a download that does not match is thrown away.</param>
public sealed record WhisperModel(string Id, long Bytes, string FileName, string Url, string Sha1);

/// <summary>The models the program ships knowing of.</summary>
public static class WhisperModels
{
    private const string Source = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/";

    /// <summary>The catalogue, the default first; every model here understands every language Whisper does.</summary>
    public static IReadOnlyList<WhisperModel> All { get; } =
    [
        new("base", 147_951_465, "ggml-base.bin", Source + "ggml-base.bin", "465707469ff3a37a2b9b8d8f89f2f99de7299dac"),
        new("small", 487_601_967, "ggml-small.bin", Source + "ggml-small.bin", "55356645c2b361a969dfd0ef2c5a50d530afd8d5"),
        new("medium", 1_533_763_059, "ggml-medium.bin", Source + "ggml-medium.bin", "fd9727b6e1217c2f614f9b698455c4ffd82463b4"),
    ];

    /// <summary>Models once offered and no longer: their files are deleted. None yet.</summary>
    public static IReadOnlyList<WhisperModel> Retired { get; } = [];
}
