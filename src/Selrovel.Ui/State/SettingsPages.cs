using MudBlazor;

namespace Selrovel.Ui.State;

/// <summary>The settings pages, in the rail's order, and which of them holds what.</summary>
public static class SettingsPages
{
    /// <summary>Every page, in the order the rail shows them.</summary>
    public static IReadOnlyList<SettingsPage> All { get; } =
    [
        new("scan", Icons.Material.Filled.Radar),
        new("receivers", Icons.Material.Filled.Router),
        new("recording", Icons.Material.Filled.FiberManualRecord),
        new("transcription", Icons.Material.Filled.Subtitles),
        new("sound", Icons.Material.Filled.VolumeUp),
        new("profiles", Icons.Material.Filled.Bookmarks),
        new("licence", Icons.Material.Filled.Verified),
    ];

    /// <summary>
    /// The page each element id starts with, first match wins: a receiver's rows are on the
    /// receivers page, the bands, what to hear and the exclusions on the scan page.
    /// </summary>
    private static readonly (string Prefix, string Page)[] Places =
    [
        ("receiver", "receivers"),
        ("found", "receivers"),
        ("hear-", "scan"),
        ("scan", "scan"),
        ("band", "scan"),
        ("region", "scan"),
        ("range", "scan"),
        ("exclusion", "scan"),
        ("recording", "recording"),
        ("transcription", "transcription"),
        ("audio-share", "sound"),
        ("raw-", "sound"),
        ("sound", "sound"),
        ("profile", "profiles"),
        ("licence", "licence"),
        ("updates", "licence"),
    ];

    /// <summary>Whether a page of that id exists.</summary>
    public static bool IsKnown(string id) => All.Any(page => page.Id == id);

    /// <summary>The page that holds the element, or <c>null</c> when no page does.</summary>
    public static string? PlaceOf(string fromElementId)
    {
        foreach ((string prefix, string page) in Places)
        {
            if (fromElementId.StartsWith(prefix, StringComparison.Ordinal))
                return page;
        }

        return null;
    }

    /// <summary>
    /// The page shown: the one asked for when it exists, else the receivers page while there is no
    /// receiver to scan with, else the scan page.
    /// </summary>
    public static string Resolve(string page, ScannerSnapshot view)
        => IsKnown(page) ? page : view.Receivers.Count == 0 ? "receivers" : "scan";
}
