using System.Runtime.InteropServices;

namespace Selrovel.Devices.RtlSdr;

/// <summary>
/// A place to look for a program: a folder, how deep below it to look, and whether it is a drive root,
/// where some of the folders it holds are not looked in at all.
/// </summary>
public sealed record SearchFolder(string Path, int Depth, bool IsDriveRoot = false);

/// <summary>
/// Finds a program somewhere else on this computer.
/// </summary>
/// <remarks>
/// The folders are searched in the order given, and the first folder to turn the file up decides. Among
/// the files under it, one in a 64-bit folder comes first, then one in no 32-bit folder, then the one
/// written last, so neither the enumeration order of subfolders nor the platform decides.
/// </remarks>
public static partial class ProgramSearch
{
    /// <summary>
    /// The known folder id of this user's Downloads folder (FOLDERID_Downloads).
    /// </summary>
    private static readonly Guid DownloadsFolder = new("374de290-123f-4565-9164-39c4925e467b");

    /// <summary>
    /// Folders on a drive root that are not searched.
    /// </summary>
    private static readonly HashSet<string> NotSearchedOnADrive = new(StringComparer.OrdinalIgnoreCase)
    {
        "Windows", "Program Files", "Program Files (x86)", "ProgramData", "Users", "Recovery", "PerfLogs",
        "Intel", "AMD", "NVIDIA",
    };

    /// <summary>
    /// The file of that name in the first of the folders to hold one, or nothing.
    /// </summary>
    public static string? Find(string file, IEnumerable<SearchFolder> folders)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(file);
        ArgumentNullException.ThrowIfNull(folders);

        // Each folder is collected on its own, so an earlier folder wins even where a later one
        // holds more or newer copies.
        foreach ((string folder, int depth, bool isDriveRoot) in folders)
        {
            List<string> found = [];
            Collect(file, folder, depth, isDriveRoot, found);
            if (found.Count > 0)
            {
                // Under D, D\tool\x64\rtl_tcp.exe ranks 0, D\tool\rtl_tcp.exe ranks 1 and
                // D\tool\x86\rtl_tcp.exe ranks 2. Among equal ranks, the most recently written
                // file wins.
                return found.OrderBy(path => BitsRank(folder, path)).ThenByDescending(File.GetLastWriteTimeUtc).First();
            }
        }

        return null;
    }

    /// <summary>
    /// The program's own folder, then this user's Downloads folder, then the given drives; folders
    /// without a path are left out.
    /// </summary>
    public static IReadOnlyList<SearchFolder> WindowsFolders(string? app, string? downloads, IEnumerable<string> drives)
    {
        ArgumentNullException.ThrowIfNull(drives);

        // A null app gives a folder with a null path, which the filter below removes. The app
        // folder is searched 1 level deep, and Downloads and drive roots 3 levels deep.
        IEnumerable<SearchFolder> candidates =
        [
            new(app!, 1),
            .. string.IsNullOrEmpty(downloads) ? [] : new[] { new SearchFolder(downloads, 3) },
            .. drives.Select(path => new SearchFolder(path, 3, true)),
        ];

        return [.. candidates.Where(folder => !string.IsNullOrEmpty(folder.Path))];
    }

    /// <summary>WindowsFolders for this computer: the folder this program runs from, the
    /// user's Downloads folder, and every fixed drive that is ready.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static IReadOnlyList<SearchFolder> WindowsFoldersHere() => WindowsFolders(AppContext.BaseDirectory, KnownFolder(DownloadsFolder), DriveInfo.GetDrives()
        .Where(drive => drive.DriveType == DriveType.Fixed && drive.IsReady)
        .Select(drive => drive.RootDirectory.FullName));

    /// <summary>Collects every file of that name under the folder, to the depth given; depth 0 looks at
    /// the folder's own.</summary>
    private static void Collect(string file, string folder, int depth, bool isDriveRoot, List<string> found)
    {
        // A negative depth, given or reached, searches nothing.
        if (depth < 0)
        {
            return;
        }

        try
        {
            // The folder's own file is checked before any subfolder, so depth 0 still finds it.
            string release = Path.Join(folder, file);
            if (File.Exists(release))
            {
                found.Add(release);
            }

            if (depth == 0)
            {
                return;
            }

            // Reparse points are skipped so that junctions and links neither loop nor lead into
            // the same folder twice. Folders that cannot be opened are passed over during
            // enumeration.
            EnumerationOptions options = new()
            {
                AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint,
                IgnoreInaccessible = true,
            };

            foreach (string subfolder in Directory.EnumerateDirectories(folder, "*", options))
            {
                // The exclusion list applies only to a drive root's own subfolders. The false
                // passed down lets a deeper folder named, say, Users be searched.
                if (!isDriveRoot || !NotSearchedOnADrive.Contains(Path.GetFileName(subfolder)))
                {
                    Collect(file, subfolder, depth - 1, false, found);
                }
            }
        }
        catch (Exception cause) when (cause is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // A folder that cannot be looked in is only skipped.
        }
    }

    /// <summary>0 where a folder between the searched one and the file says 64-bit, 1 where none says 32-bit, otherwise 2.</summary>
    private static int BitsRank(string searched, string path)
    {
        // Only folders below the searched one count, so a searched folder that is itself named x86
        // does not lower a file's rank. A file directly in it gives ".", which ranks 1. '\\' is
        // split on too, so Windows-style names split on any platform.
        string[] between = Path.GetRelativePath(searched, Path.GetDirectoryName(path)!)
            .Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, '\\' }, StringSplitOptions.RemoveEmptyEntries);

        // The 64-bit test comes first, so a path with both an x64 and an x86 folder ranks 0. "x64"
        // must be the whole name, while the other parts may appear anywhere in it, as in
        // "rtlsdr-win64".
        if (between.Any(name => name.Equals("x64", StringComparison.OrdinalIgnoreCase) ||
            ContainsAny(name, "64bit", "64-bit", "win64", "amd64")))
        {
            return 0;
        }
        if (!between.Any(name => name.Equals("x86", StringComparison.OrdinalIgnoreCase) ||
            ContainsAny(name, "32bit", "32-bit", "win32")))
        {
            return 1;
        }
        return 2;
    }

    /// <summary>Whether the name holds any of the given parts, in any case.</summary>
    private static bool ContainsAny(string name, params string[] parts) => parts.Any(part => name.Contains(part, StringComparison.OrdinalIgnoreCase));

    /// <summary>The path a known folder is on this account on this computer, or nothing where there is none.</summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string? KnownFolder(Guid id)
    {
        // The buffer this call returns has to be freed with CoTaskMemFree even when the call
        // fails. Flags 0 and token 0 ask for the current user's default path.
        if (SHGetKnownFolderPath(in id, 0, 0, out nint path) != 0)
        {
            Marshal.FreeCoTaskMem(path);
            return null;
        }

        try
        {
            // The text is copied into a managed string before the buffer is freed below.
            return Marshal.PtrToStringUni(path);
        }
        finally
        {
            Marshal.FreeCoTaskMem(path);
        }
    }

    /// <summary>A known folder's path on this account.</summary>
    [LibraryImport("shell32.dll")]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static partial int SHGetKnownFolderPath(in Guid id, uint flags, nint token, out nint path);
}
