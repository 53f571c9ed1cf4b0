namespace Selrovel.App.Updates;

/// <summary>How a newer release of the program is found, fetched and put in place.</summary>
public interface IAppUpdates
{
    /// <summary>The running version, spelled as the website spells it.</summary>
    string CurrentVersion { get; }

    /// <summary>Whether this installation can update itself at all.</summary>
    bool CanUpdate { get; }

    /// <summary>
    /// The release to move to within what the licence covers (<paramref name="coveredThrough"/>), or
    /// null when there is none, and the newest release past that cover, or null.
    /// </summary>
    /// <param name="allowDowngrade">Whether an older release counts, for going back to a covered one.</param>
    Task<(string? Target, string? Beyond)> CheckAsync(DateOnly? coveredThrough, bool allowDowngrade, CancellationToken cancel);

    /// <summary>Fetches the release the last check chose.</summary>
    Task DownloadAsync(IProgress<double> progress, CancellationToken cancel);

    /// <summary>Installs the fetched release and starts it; this process ends.</summary>
    void ApplyAndRestart();
}
