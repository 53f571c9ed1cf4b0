using System.Security.Cryptography;

namespace Selrovel.App;

/// <summary>A file fetched over HTTP and hashed as it comes, for the downloads that check what arrived.</summary>
internal static class HashedDownload
{
    /// <summary>
    /// Fetches <paramref name="address"/> into the file <paramref name="path"/>, reporting the share
    /// done of the length the server gives, or of <paramref name="expectedBytes"/> when it gives none.
    /// </summary>
    /// <returns>How many bytes arrived, and their hash in lower-case hex.</returns>
    /// <exception cref="HttpRequestException">The server did not answer with the file.</exception>
    public static async Task<(long Bytes, string Hash)> ToFileAsync(HttpClient connection, Uri address, string path,
        HashAlgorithmName algorithm, long expectedBytes, IProgress<double> progress, CancellationToken cancel)
    {
        using var response = await connection.GetAsync(address, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength ?? expectedBytes;
        using var hash = IncrementalHash.CreateHash(algorithm);
        long done = 0;
        await using (var source = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false))
        await using (var target = File.Create(path))
        {
            var buffer = new byte[81920];
            for (int read; (read = await source.ReadAsync(buffer, cancel).ConfigureAwait(false)) > 0;)
            {
                hash.AppendData(buffer, 0, read);
                await target.WriteAsync(buffer.AsMemory(0, read), cancel).ConfigureAwait(false);
                done += read;
                if (total > 0) progress.Report(Math.Min(1.0, done / (double)total));
            }
        }
        return (done, Convert.ToHexStringLower(hash.GetHashAndReset()));
    }
}
