using System.Security.Cryptography;
using Selrovel.App;

namespace Selrovel.Transcription;

/// <summary>How a model download ended.</summary>
public enum ModelDownload { Downloaded, HashMismatch, Failed, Cancelled }

/// <summary>The folder the speech models are downloaded into.</summary>
public sealed class ModelStore(string folder, HttpClient connection)
{
    public string PathOf(WhisperModel model) => Path.Combine(folder, model.FileName);

    public bool IsDownloaded(WhisperModel model) => File.Exists(PathOf(model));

    public void Delete(WhisperModel model) => File.Delete(PathOf(model));

    /// <summary>
    /// Fetches the model into a part file beside its place, checking its hash as it comes, and
    /// puts it in place only when the hash matches; nothing is left behind otherwise.
    /// </summary>
    public async Task<ModelDownload> DownloadAsync(WhisperModel model, IProgress<double> progress, CancellationToken cancel)
    {
        var part = PathOf(model) + ".part";
        try
        {
            Directory.CreateDirectory(folder);
            var (_, hash) = await HashedDownload.ToFileAsync(connection, new Uri(model.Url, UriKind.RelativeOrAbsolute), part,
                HashAlgorithmName.SHA1, model.Bytes, progress, cancel).ConfigureAwait(false);
            if (!string.Equals(hash, model.Sha1, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(part);
                return ModelDownload.HashMismatch;
            }
            File.Move(part, PathOf(model), overwrite: true);
            return ModelDownload.Downloaded;
        }
        catch (Exception e) when (e is OperationCanceledException or HttpRequestException or IOException or UnauthorizedAccessException)
        {
            try { File.Delete(part); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            return e is OperationCanceledException && cancel.IsCancellationRequested ? ModelDownload.Cancelled : ModelDownload.Failed;
        }
    }
}
