using System.Security.Cryptography;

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
            using var response = await connection.GetAsync(model.Url, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            var total = response.Content.Headers.ContentLength ?? model.Bytes;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
            await using (var source = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false))
            await using (var target = File.Create(part))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancel).ConfigureAwait(false)) > 0)
                {
                    hash.AppendData(buffer, 0, read);
                    await target.WriteAsync(buffer.AsMemory(0, read), cancel).ConfigureAwait(false);
                    done += read;
                    if (total > 0) progress.Report(Math.Min(1.0, done / (double)total));
                }
            }
            if (!string.Equals(Convert.ToHexStringLower(hash.GetHashAndReset()), model.Sha1, StringComparison.OrdinalIgnoreCase))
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
