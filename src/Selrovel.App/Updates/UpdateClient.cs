using System.Diagnostics;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using Selrovel.Licensing;

namespace Selrovel.App.Updates;

/// <summary>
/// The program's own updates: the list of releases at <paramref name="feed"/> (a JSON list of
/// version, release date, download address, size and SHA-256), the newest one the licence's update
/// period covers fetched into <paramref name="folder"/>, and started in place of this program.
/// </summary>
/// <param name="currentVersion">The running version; the assembly's own when not given.</param>
public sealed class UpdateClient(Uri feed, string folder, string? currentVersion = null, HttpClient? connection = null)
    : IAppUpdates
{
    // A download may take up to ten minutes before it is given up on.
    private static readonly Lazy<HttpClient> SharedConnection =
        new(() => new HttpClient { Timeout = TimeSpan.FromMinutes(10) });

    private Release? _chosen;
    private string? _downloaded;

    /// <inheritdoc />
    public string CurrentVersion { get; } = currentVersion
        ?? typeof(UpdateClient).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0]
        ?? "0.0.0";

    /// <inheritdoc />
    public bool CanUpdate => true;

    private HttpClient Connection => connection ?? SharedConnection.Value;

    /// <inheritdoc />
    /// <remarks>
    /// A release is covered as the licence judges it: when its month (<see cref="ReleaseMonth"/>) is
    /// not after the month <paramref name="coveredThrough"/> falls in, or when it has no month. No
    /// date (no licence) covers every release.
    /// </remarks>
    public async Task<(string? Target, string? Beyond)> CheckAsync(DateOnly? coveredThrough, bool allowDowngrade, CancellationToken cancel)
    {
        var releases = await Connection.GetFromJsonAsync<List<Release>>(feed, cancel).ConfigureAwait(false) ?? [];
        var current = Numbers(CurrentVersion);
        // Newest first; a release whose version is not numbers is passed over.
        var known = releases.Where(release => Numbers(release.Version) is not null)
            .OrderByDescending(release => Numbers(release.Version)).ToList();

        bool Covered(Release release) =>
            coveredThrough is not { } until
            || ReleaseMonth.Of(release.Version) is not { } month
            || month <= new DateOnly(until.Year, until.Month, 1);

        // The newest covered release is the one to move to when it is newer, or, going back to a
        // covered version, when it is not the one running.
        var newest = known.FirstOrDefault(Covered);
        _chosen = newest is not null && (Numbers(newest.Version) > current || allowDowngrade && Numbers(newest.Version) != current)
            ? newest
            : null;
        var beyond = known.FirstOrDefault(release => !Covered(release) && Numbers(release.Version) > current);
        return (_chosen?.Version, beyond?.Version);
    }

    /// <inheritdoc />
    /// <exception cref="InvalidDataException">What arrived is not the size or SHA-256 the list gave.</exception>
    public async Task DownloadAsync(IProgress<double> progress, CancellationToken cancel)
    {
        var release = _chosen ?? throw new InvalidOperationException("No release was chosen: check first.");
        var address = new Uri(feed, release.Url);
        Directory.CreateDirectory(folder);
        var path = Path.Combine(folder, Path.GetFileName(Uri.UnescapeDataString(address.AbsolutePath)));
        _downloaded = null;

        var (done, hash) = await HashedDownload.ToFileAsync(Connection, address, path, HashAlgorithmName.SHA256, release.Size,
            progress, cancel).ConfigureAwait(false);
        if (done != release.Size || !hash.Equals(release.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(path);
            throw new InvalidDataException($"The download of {release.Version} is not the file the list of releases describes.");
        }
        // The release is a program to run: outside Windows it is made executable.
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, File.GetUnixFileMode(path) | UnixFileMode.UserExecute);
        _downloaded = path;
    }

    /// <inheritdoc />
    /// <remarks>The release starts on its own; the caller stops this program.</remarks>
    public void ApplyAndRestart()
    {
        var path = _downloaded ?? throw new InvalidOperationException("No release was downloaded.");
        Process.Start(new ProcessStartInfo(path) { UseShellExecute = true })?.Dispose();
    }

    // A version's numbers, with any pre-release or build suffix cut off: 2026.7.0-beta is 2026.7.0.
    private static Version? Numbers(string version) =>
        Version.TryParse(version.Split('-', '+')[0], out var numbers) ? numbers : null;

    /// <summary>One release in the list.</summary>
    private sealed record Release(string Version, string Url, long Size, string Sha256);
}
