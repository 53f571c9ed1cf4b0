using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using static Selrovel.Devices.VendorLibraries;

namespace Selrovel.Devices;

/// <summary>Provider runtimes located by <see cref="NativeLibrary" />.
/// The resolver is registered once, only against their own assembly.
/// <c>SELROVEL_HARDWARE_TESTS</c> switches hardware activation on for the hardware gate; the
/// product assemblies themselves stay quiet so a failure to load a runtime surfaces as the
/// provider falling back to playback rather than as a crash.</summary>
internal static class DeviceLibraries
{
    private static int _resolverSet;
    private static readonly ConcurrentDictionary<string, Func<IntPtr>> Loaders = new(StringComparer.Ordinal);

    /// <summary>
    /// This is read once at type initialization, so later changes to the variable are not seen.
    /// </summary>
    private static readonly bool MayLoad = MayLoadInProcess(
        Assembly.GetEntryAssembly()?.GetName().Name,
        Environment.GetEnvironmentVariable("SELROVEL_HARDWARE_TESTS"));

    /// <summary>Records how to load a device runtime, and asks the runtime to resolve it.</summary>
    public static void Register(string name, Func<IntPtr> load)
    {
        // TryAdd keeps the first loader for a name and ignores duplicates.
        Loaders.TryAdd(name, load);
        // SetDllImportResolver throws if the assembly already has a resolver, so only the first
        // Register call installs it. Loaders registered later are still served because Resolve
        // reads the dictionary on every lookup.
        if (Interlocked.Exchange(ref _resolverSet, 1) == 0)
        {
            NativeLibrary.SetDllImportResolver(typeof(DeviceLibraries).Assembly, Resolve);
        }
    }

    /// <summary>Loads the first complete provider runtime among <paramref name="candidates" />
    /// from the Selrovel folder.</summary>
    public static IntPtr LoadFirst(IEnumerable<string> candidates) => LoadFirst(candidates, out _);

    public static IntPtr LoadFirst(IEnumerable<string> candidates, out LibraryLookup lookup)
    {
        if (!MayLoad)
        {
            lookup = LibraryLookup.None;
            return IntPtr.Zero;
        }

        var loaded = IntPtr.Zero;
        lookup = Lookup(
            Candidates(Folder, candidates),
            candidate => candidate != Path.GetFileName(candidate) && File.Exists(candidate),
            candidate =>
            {
                try
                {
                    loaded = NativeLibrary.Load(
                        candidate,
                        typeof(DeviceLibraries).Assembly,
                        DllImportSearchPath.AssemblyDirectory | DllImportSearchPath.SafeDirectories);
                    // A null result marks success; a failed load yields the loader's message
                    // instead of throwing.
                    return null;
                }
                catch (DllNotFoundException error)
                {
                    return error.Message;
                }
                catch (BadImageFormatException error)
                {
                    return error.Message;
                }
            });
        return lookup.IsLoaded ? loaded : IntPtr.Zero;
    }

    private static IntPtr Resolve(
        string name,
        Assembly assembly,
        DllImportSearchPath? searchPath) =>
        Loaders.TryGetValue(name, out var load) ? load() : IntPtr.Zero;
}
