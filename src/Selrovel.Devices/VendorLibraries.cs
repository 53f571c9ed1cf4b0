using System.Runtime.InteropServices;

namespace Selrovel.Devices;

/// <summary>
/// Where the receivers' vendor libraries are looked for, whether this process may load them at all, and
/// which ones it has loaded.
/// </summary>
public static class VendorLibraries
{
    private static readonly Lock LoadedGate = new();

    private static IReadOnlyList<LoadedLibrary> _loaded = [];

    /// <summary>
    /// The folder the program keeps vendor libraries in (on Windows); null elsewhere, where the system's own
    /// library folders hold them.
    /// </summary>
    public static string? Folder { get; set; }

    /// <summary>The vendor libraries loaded so far, in the order they were loaded.</summary>
    public static IReadOnlyList<LoadedLibrary> Loaded
    {
        get
        {
            using (LoadedGate.EnterScope())
            {
                return _loaded;
            }
        }
    }

    /// <summary>
    /// Whether this process may load device libraries: the program itself may; a test host only where
    /// <c>SELROVEL_HARDWARE_TESTS</c> is set, so that tests never reach a device on the machine by chance.
    /// </summary>
    public static bool MayLoadInProcess(string? entryAssemblyName, string? hardwareTests) =>
        hardwareTests is { Length: > 0 } and not "0"
        || entryAssemblyName is { Length: > 0 } && !entryAssemblyName.StartsWith("testhost", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The full paths to try for the library's file names, in order: in <paramref name="folder"/> where one is
    /// given, otherwise in the loader's search path (<c>LD_LIBRARY_PATH</c>) and then the system's own library
    /// folders. A name that is already a full path is kept as it is.
    /// </summary>
    public static IEnumerable<string> Candidates(string? folder, IEnumerable<string> names)
    {
        ArgumentNullException.ThrowIfNull(names);
        IReadOnlyList<string> folders = folder is { Length: > 0 } ? [folder, AppContext.BaseDirectory] : SystemFolders();
        HashSet<string> given = new(StringComparer.Ordinal);
        foreach (string name in names)
        {
            IEnumerable<string> paths = Path.IsPathRooted(name) ? [name] : folders.Select(each => Path.Join(each, name));
            foreach (string path in paths)
            {
                if (given.Add(path))
                {
                    yield return path;
                }
            }
        }
    }

    /// <summary>
    /// Looks for the library at each candidate in turn and loads the first one there that loads.
    /// </summary>
    /// <param name="exists">Whether there is a file at the candidate.</param>
    /// <param name="tryLoad">Loads it, giving null where it loaded and the loader's message where it did not.</param>
    public static LibraryLookup Lookup(IEnumerable<string> candidates, Func<string, bool> exists, Func<string, string?> tryLoad)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(exists);
        ArgumentNullException.ThrowIfNull(tryLoad);
        List<string> lookedAt = [];
        string? refusedAt = null, refusal = null;
        foreach (string candidate in candidates)
        {
            lookedAt.Add(candidate);
            if (!exists(candidate))
            {
                continue;
            }

            if (tryLoad(candidate) is not { } error)
            {
                return new LibraryLookup(true, candidate, lookedAt, null);
            }

            // The first file found that would not load is what is reported, where no later one loads.
            refusedAt ??= candidate;
            refusal ??= error;
        }

        return new LibraryLookup(false, refusedAt, lookedAt, refusal);
    }

    /// <summary>Notes a library as loaded, with its version as it reports it.</summary>
    public static void NoteLoaded(string name, string path, Func<string?> version)
    {
        ArgumentNullException.ThrowIfNull(version);
        LoadedLibrary library = new(name, path, version() ?? string.Empty);
        using (LoadedGate.EnterScope())
        {
            if (!_loaded.Contains(library))
            {
                _loaded = [.. _loaded, library];
            }
        }
    }

    /// <summary>The loader's search path, then the system's library folders, each once.</summary>
    private static IReadOnlyList<string> SystemFolders()
    {
        string machine = RuntimeInformation.ProcessArchitecture switch
        {
            Architecture.Arm64 => "aarch64-linux-gnu",
            Architecture.Arm => "arm-linux-gnueabihf",
            _ => "x86_64-linux-gnu",
        };
        IEnumerable<string> searchPath = (Environment.GetEnvironmentVariable(OperatingSystem.IsMacOS() ? "DYLD_LIBRARY_PATH" : "LD_LIBRARY_PATH") ?? string.Empty)
            .Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        return [.. searchPath.Concat([AppContext.BaseDirectory, "/usr/local/lib", $"/usr/lib/{machine}", $"/lib/{machine}", "/usr/lib64", "/lib64", "/usr/lib", "/lib"])
            .Select(each => Path.TrimEndingDirectorySeparator(each)).Distinct(StringComparer.Ordinal)];
    }
}

/// <summary>Where a vendor library was looked for, and what came of it.</summary>
/// <param name="IsLoaded">Whether it was loaded.</param>
/// <param name="FoundAt">Where it was loaded from, or, where it would not load, where it was found.</param>
/// <param name="LookedAt">Every path looked at, in order.</param>
/// <param name="LoadError">What the loader said where a file was found but would not load.</param>
public sealed record LibraryLookup(bool IsLoaded, string? FoundAt, IReadOnlyList<string> LookedAt, string? LoadError)
{
    /// <summary>Not looked for at all.</summary>
    public static LibraryLookup None { get; } = new(false, null, [], null);
}
