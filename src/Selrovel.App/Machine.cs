using Microsoft.Win32;

namespace Selrovel.App;

/// <summary>Whether the Microsoft Visual C++ runtime that Windows receiver libraries are built against is missing.</summary>
public static class VisualCppRuntime
{
    /// <summary>Only Windows is asked: elsewhere no library needs it, so it is never missing.</summary>
    public static bool IsMissingHere() =>
        OperatingSystem.IsWindows()
        && !(File.Exists(Path.Combine(Environment.SystemDirectory, "vcruntime140.dll"))
             && File.Exists(Path.Combine(Environment.SystemDirectory, "msvcp140.dll")));
}

/// <summary>The processor's name as the operating system gives it, for problem reports.</summary>
public static class ProcessorName
{
    /// <summary>The name, or empty when the system does not say.</summary>
    public static string Read()
    {
        try
        {
            if (OperatingSystem.IsWindows())
                return Registry.GetValue(@"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0",
                    "ProcessorNameString", null) is string name ? name.Trim() : string.Empty;
            if (File.Exists("/proc/cpuinfo"))
                return File.ReadLines("/proc/cpuinfo")
                    .Where(line => line.StartsWith("model name", StringComparison.Ordinal) || line.StartsWith("Model", StringComparison.Ordinal))
                    .Select(line => line[(line.IndexOf(':') + 1)..].Trim())
                    .FirstOrDefault() ?? string.Empty;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // A name that cannot be read leaves the report without it.
        }
        return string.Empty;
    }
}

/// <summary>A channel's tags as the lists show them.</summary>
internal static class VocabularyLines
{
    /// <summary>
    /// Each tag on its own line, trimmed: a tag holding line breaks gives one per line, and blank
    /// ones and repeats (by case-insensitive comparison, as the tag list groups them) are left out.
    /// </summary>
    public static IReadOnlyList<string> Of(IEnumerable<string> tags) =>
        [.. tags.SelectMany(tag => tag.Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            .Distinct(StringComparer.OrdinalIgnoreCase)];
}
