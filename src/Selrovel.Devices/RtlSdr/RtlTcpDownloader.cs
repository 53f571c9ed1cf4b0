/*
 * Streams the release archive to a randomly named file in the programs folder, hashing and
 * counting the bytes as they arrive and reporting the fraction done. Where the release gives a
 * size or a SHA-256, it checks them. It then opens the archive as a zip, picks the rtl_tcp.exe
 * entry whose path contains "64" first, and extracts the .exe and .dll files from that same
 * archive folder, overwriting any already there. Network, file and archive failures become result
 * values, and the temporary archive is deleted in the finally block.
 */
using System.IO.Compression;
using System.Security.Cryptography;

namespace Selrovel.Devices.RtlSdr;

/// <summary>
/// Downloads a release of rtl_tcp for Windows into the program's own folder for programs: rtl_tcp.exe, with the
/// libraries it needs from the same folder of the archive, the 64-bit build where the archive holds several.
/// </summary>
/// <param name="programsFolder">Where the program keeps the programs it runs.</param>
/// <param name="connection">What the release is fetched over.</param>
public sealed class RtlTcpDownloader(string programsFolder, HttpClient connection)
{
    private readonly string _folder = programsFolder ?? throw new ArgumentNullException(nameof(programsFolder));
    private readonly HttpClient _connection = connection ?? throw new ArgumentNullException(nameof(connection));

    /// <summary>Where rtl_tcp.exe is once downloaded.</summary>
    public string RtlTcpPath => Path.Join(_folder, RtlTcpProgram.Name + ".exe");

    /// <summary>Fetches the release, checks it, and puts its rtl_tcp in place; progress goes from 0 to 1.</summary>
    public async Task<ProgramDownload> DownloadAsync(RtlTcpRelease release, IProgress<double> progress, CancellationToken cancel)
    {
        ArgumentNullException.ThrowIfNull(release);
        // The archive lives in the target folder under a random name, so the finally block can
        // remove it whatever happens.
        string archive = Path.Join(_folder, Path.GetRandomFileName());
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        long written = 0;
        try
        {
            Directory.CreateDirectory(_folder);
            using (HttpResponseMessage response = await _connection.GetAsync(release.Address, HttpCompletionOption.ResponseHeadersRead, cancel).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode)
                {
                    return ProgramDownload.NotDownloaded;
                }

                // The release's own size wins over Content-Length; with neither, total is 0 and no
                // progress is reported until the end. With Bytes 0 and a Content-Length of
                // 4,000,000, the first 65,536 bytes report about 0.016.
                long total = release.Bytes > 0 ? release.Bytes : response.Content.Headers.ContentLength ?? 0;
                await using Stream body = await response.Content.ReadAsStreamAsync(cancel).ConfigureAwait(false);
                await using FileStream file = File.Create(archive);
                byte[] buffer = new byte[1 << 16];
                for (int read; (read = await body.ReadAsync(buffer, cancel).ConfigureAwait(false)) > 0;)
                {
                    hash.AppendData(buffer, 0, read);
                    await file.WriteAsync(buffer.AsMemory(0, read), cancel).ConfigureAwait(false);
                    written += read;
                    if (total > 0)
                    {
                        progress?.Report(Math.Min(1, (double)written / total));
                    }
                }
            }

            // && binds tighter than ||, so the size is checked only when it is known and the hash
            // only when one is given, compared as hex without regard to case.
            if (release.Bytes > 0 && written != release.Bytes
                || release.Sha256 is { } expected && !Convert.ToHexString(hash.GetHashAndReset()).Equals(expected, StringComparison.OrdinalIgnoreCase))
            {
                return ProgramDownload.Mismatch;
            }

            using ZipArchive zip = ZipFile.OpenRead(archive);
            // The 64-bit build first, as ProgramSearch ranks them.
            ZipArchiveEntry? program = zip.Entries
                .Where(entry => entry.Name.Equals(RtlTcpProgram.Name + ".exe", StringComparison.OrdinalIgnoreCase))
                .OrderBy(entry => entry.FullName.Contains("64", StringComparison.Ordinal) ? 0 : 1)
                .FirstOrDefault();
            if (program is null)
            {
                return ProgramDownload.Mismatch;
            }

            // This is the entry's folder prefix with its trailing slash, so "x64/rtl_tcp.exe"
            // gives "x64/". An entry at the archive root gives an empty prefix.
            string beside = program.FullName[..^program.Name.Length];
            // An empty Name excludes folder entries, and a '/' after the prefix excludes files in
            // subfolders, so only files directly beside rtl_tcp.exe are taken.
            foreach (ZipArchiveEntry entry in zip.Entries.Where(entry => entry.FullName.StartsWith(beside, StringComparison.Ordinal)
                && entry.Name.Length > 0 && entry.FullName.IndexOf('/', beside.Length) < 0
                && (entry.Name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) || entry.Name.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))))
            {
                entry.ExtractToFile(Path.Join(_folder, entry.Name), overwrite: true);
            }

            progress?.Report(1);
            return ProgramDownload.Done;
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // Only the caller's own cancellation counts as Cancelled. Any other
            // OperationCanceledException falls through to NotDownloaded.
            return ProgramDownload.Cancelled;
        }
        catch (Exception cause) when (cause is HttpRequestException or IOException or UnauthorizedAccessException or InvalidDataException or OperationCanceledException)
        {
            return ProgramDownload.NotDownloaded;
        }
        finally
        {
            if (File.Exists(archive))
            {
                File.Delete(archive);
            }
        }
    }
}
