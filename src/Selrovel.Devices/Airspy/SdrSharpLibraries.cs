using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Selrovel.Devices.Airspy;

/// <summary>
/// Where an existing SDR# install keeps the libraries for one kind of device, and which
/// files make a folder of it.
/// </summary>
public static class SdrSharpLibraries
{
    public static IReadOnlyList<string> AirspyFiles { get; } = ["airspy.dll", "libusb-1.0.dll", "pthreadVC2.dll"];
    public static IReadOnlyList<string> AirspyHfFiles { get; } = ["airspyhf.dll", "libusb-1.0.dll", "pthreadVC2.dll"];

    /// <summary>The files that identify the device KIND, so a folder holding HydraSDR&#8217;s library is never offered to the Airspy plugin.</summary>
    public static IReadOnlyList<string>? FilesOf(string kind) => kind switch
    {
        "airspy" => AirspyFiles,
        "airspyhf" => AirspyHfFiles,
        _ => null,
    };

    /// <summary>
    /// The folders a fresh install on the same mirror is most likely keeping SDR# in,
    /// in probe order. Deliberately no scan of every drive — only the profile&#8217;s own
    /// drive is probed.
    /// </summary>
    public static IReadOnlyList<string> UsualRoots(string? userProfile)
    {
        List<string> roots = [];
        if (!string.IsNullOrWhiteSpace(userProfile))
        {
            // Profile folders are probed before the drive roots, so a copy under the user's own
            // folders wins over one in Program Files.
            roots.AddRange([userProfile + @"\Downloads", userProfile + @"\Desktop",
                            userProfile + @"\Documents", userProfile]);
        }
        // A null, empty or relative profile has no path root, so probing falls back to C:\.
        string drive = Path.GetPathRoot(userProfile ?? string.Empty) is { Length: > 0 } r ? r : @"C:\";
        roots.AddRange([drive, drive + "Program Files", drive + "Program Files (x86)"]);
        return roots;
    }

    /// <summary>
    /// The first folder that holds ALL of <paramref name="files"/> — a root itself, an
    /// SDR#-named folder in it, or an SDR#-named folder one level below that, never deeper.
    /// </summary>
    public static string? FindFolder(
        IEnumerable<string> roots,
        IReadOnlyList<string> files,
        Func<string, IEnumerable<string>> subfolders,
        Func<string, bool> fileExists)
    {
        ArgumentNullException.ThrowIfNull(roots);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(subfolders);
        ArgumentNullException.ThrowIfNull(fileExists);
        foreach (string root in roots)
        {
            // The search goes root first, then SDR#-named children, then their SDR#-named
            // children. The first folder holding every file wins, even if a later root also
            // matches.
            if (HasAll(root, files, fileExists)) return root;
            foreach (string sdr in Named(subfolders, root))
            {
                if (HasAll(sdr, files, fileExists)) return sdr;
                foreach (string below in Named(subfolders, sdr))
                {
                    if (HasAll(below, files, fileExists)) return below;
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Copies each of <paramref name="files"/> into <paramref name="into"/>, returning
    /// the ones that were not there — which is all of them, when <paramref name="from"/>
    /// is not a folder.
    /// </summary>
    public static IReadOnlyList<string> Copy(string from, string into, IReadOnlyList<string> files)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(from);
        ArgumentException.ThrowIfNullOrWhiteSpace(into);
        ArgumentNullException.ThrowIfNull(files);
        // The target folder is created even when nothing ends up being copied.
        Directory.CreateDirectory(into);
        List<string> absent = [];
        foreach (string file in files)
        {
            string source = Path.Combine(from, file);
            // An existing copy in the target folder is overwritten. A missing source is reported
            // in the returned list, not thrown.
            if (File.Exists(source)) File.Copy(source, Path.Combine(into, file), overwrite: true);
            else absent.Add(file);
        }
        return absent;
    }

    private static bool HasAll(string folder, IReadOnlyList<string> files, Func<string, bool> fileExists)
        => files.All(file => fileExists(Join(folder, file)));

    /// <summary>Joins with a backslash when the folder already uses one, otherwise with the native separator.</summary>
    private static string Join(string folder, string file)
    {
        // A backslash in the folder keeps Windows-style paths intact off Windows too. For example,
        // "C:\SDR\" and "airspy.dll" join as "C:\SDR\airspy.dll".
        char separator = folder.Contains('\\') ? '\\' : Path.DirectorySeparatorChar;
        return folder.TrimEnd('\\', '/') + separator + file;
    }

    private static IEnumerable<string> Named(Func<string, IEnumerable<string>> subfolders, string folder)
    {
        IEnumerable<string> children;
        // A folder that cannot be listed yields no children instead of aborting the whole search.
        try { children = subfolders(folder); }
        catch (IOException) { yield break; }
        catch (UnauthorizedAccessException) { yield break; }
        foreach (string child in children)
        {
            // Trailing separators are trimmed first, since GetFileName would otherwise return an
            // empty name.
            string name = Path.GetFileName(child.TrimEnd('\\', '/'));
            // The match is case-insensitive on "sdrsharp" or "sdr#" anywhere in the name, so
            // "SDRSharp-x64" matches.
            if (name.Contains("sdrsharp", StringComparison.OrdinalIgnoreCase)
                || name.Contains("sdr#", StringComparison.OrdinalIgnoreCase))
                yield return child;
        }
    }
}
