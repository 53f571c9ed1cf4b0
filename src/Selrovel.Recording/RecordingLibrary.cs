using System.Globalization;

namespace Selrovel.Recording;

/// <summary>A day that has recordings, and how many.</summary>
public sealed record RecordingDay(string Day, int Count);

/// <summary>A recording and everything the library needs to show and search it.</summary>
public sealed record RecordingFile(string Path, RecordingFacts Facts);

/// <summary>
/// The library over the recordings on disk. A day is a folder, so listing the library is listing
/// directories and finding the new ones — persisting an index as well would be a second copy to
/// keep in step with the files it describes.
/// </summary>
public static class RecordingLibrary
{
    /// <summary>Days that have recordings, newest first. A day with none is not listed.</summary>
    public static IReadOnlyList<RecordingDay> ListDays(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        // No folder yet means no recordings, not an error.
        if (!Directory.Exists(folder)) return Array.Empty<RecordingDay>();

        var days = new List<RecordingDay>();
        // Only direct subfolders are days. Files lying in the top folder itself are never listed.
        foreach (var directory in Directory.GetDirectories(folder))
        {
            var name = Path.GetFileName(directory);
            // Only folders named by a day are days — anything else living beside the recordings
            // is not ours.
            if (!DateTime.TryParseExact(name, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                continue;

            // Files are counted by name without being read, so a day's count can include files
            // that ListDay later drops as unreadable. Files in a day's subfolders count too.
            var count = Directory.EnumerateFiles(directory, "*.opus", SearchOption.AllDirectories).Count();
            if (count > 0) days.Add(new RecordingDay(name, count));
        }
        // ISO dates sort the same as strings, so an ordinal comparison orders the days by date.
        return days.OrderByDescending(day => day.Day, StringComparer.Ordinal).ToArray();
    }

    /// <summary>The recordings of one day, read, newest first.</summary>
    public static IReadOnlyList<RecordingFile> ListDay(string folder, string day)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        ArgumentException.ThrowIfNullOrWhiteSpace(day);

        var directory = Path.Combine(folder, day);
        if (!Directory.Exists(directory)) return Array.Empty<RecordingFile>();

        var files = new List<RecordingFile>();
        // Each call opens and parses every file of the day anew.
        foreach (var path in Directory.EnumerateFiles(directory, "*.opus", SearchOption.AllDirectories))
        {
            var facts = OpusFileReader.ReadInfo(path);
            // A file ReadInfo cannot use is left out, and the rest of the day still lists.
            if (facts is not null) files.Add(new RecordingFile(path, facts));
        }
        // The path breaks ties, so recordings that started at the same moment keep their order
        // between refreshes.
        return files
            .OrderByDescending(file => file.Facts.Info.StartedAt)
            .ThenByDescending(file => file.Path, StringComparer.Ordinal)
            .ToArray();
    }
}
