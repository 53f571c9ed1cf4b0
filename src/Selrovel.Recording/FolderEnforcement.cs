namespace Selrovel.Recording;

/// <summary>A capacity limit for a recording folder, and what to do when it is reached.</summary>
public sealed record FolderLimit(long Bytes, WhenFull WhenFull)
{
  /// <summary>
  /// The estimated recording rate, in bytes per minute, used to turn a limit into hours.
  /// </summary>
  public const double BytesPerMinute = 180_000d;

  /// <summary>The folder right now. Missing is empty, and not an error: there is nothing to enforce.</summary>
  public static long Measure(string folder)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(folder);
    if(!Directory.Exists(folder))
    {
      return 0L;
    }

    DirectoryInfo root = new(folder);
    // A file is counted once for each pattern it matches. The patterns shown here have different
    // endings, so no file matches two of them.
    return Patterns.SelectMany(pattern => root.EnumerateFiles(pattern, SearchOption.AllDirectories))
                   .Sum(file => file.Length);
  }

  /// <summary>
  /// Holds a folder within its limit. With <see cref="WhenFull.StopRecording" /> nothing is
  /// deleted and the result reports the folder as full; otherwise the oldest recorded files
  /// are deleted until it fits again, never the newest one.
  /// </summary>
  /// <remarks>Only files matching the recording patterns count, in every subfolder.</remarks>
  public static FolderCheck Enforce(string folder, FolderLimit limit)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(folder);
    ArgumentNullException.ThrowIfNull(limit);

    if(!Directory.Exists(folder))
    {
      return new FolderCheck(0L, false, Array.Empty<string>());
    }

    DirectoryInfo root = new(folder);
    // Files are sorted oldest first, with ties broken by ordinal full name so the order is stable.
    // The last entry is the most recently written file.
    List<FileInfo> recordings = Patterns.SelectMany(pattern => root.EnumerateFiles(pattern, SearchOption.AllDirectories))
                                        .OrderBy(file => file.LastWriteTimeUtc).ThenBy(file => file.FullName, StringComparer.Ordinal)
                                        .ToList();
    long used = recordings.Sum(file => file.Length);
    // A folder exactly at its limit still fits.
    if(used <= limit.Bytes)
    {
      return new FolderCheck(used, false, Array.Empty<string>());
    }

    // StopRecording does not touch anything that is already there - the caller decides whether
    // writing continues at all.
    if(limit.WhenFull == WhenFull.StopRecording)
    {
      return new FolderCheck(used, true, Array.Empty<string>());
    }

    // Oldest first, and never the newest of all: that is the file still being written.
    List<string> deleted = new();
    // The loop stops once the folder fits or only the newest file is left. With a single oversized
    // file nothing is deleted and used stays above the limit.
    for(int index = 0; index < recordings.Count - 1 && used > limit.Bytes; index++)
    {
      try
      {
        // The size is taken before the delete so that used drops by exactly what was removed.
        long size = recordings[index].Length;
        recordings[index].Delete();
        used -= size;
        // A path is listed only after its delete succeeded.
        deleted.Add(recordings[index].FullName);
      }
      catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
      {
        // In use, locked or read-only: skip it. Refusing to delete is safe; an unhandled
        // exception out of the recorder thread would crash the process.
      }
    }

    return new FolderCheck(used, false, deleted);
  }

  /// <summary>How many hours a limit holds - the thing the operator actually has in hand.</summary>
  public static double HoursHeldBy(double megabytes) => megabytes * 1_000_000d / BytesPerMinute / 60d;

  private static readonly string[] Patterns = ["*.opus", "*_IQ.wav", "*.disc.wav", "*.sigmf-data", "*.sigmf-meta"];
}

/// <summary>What one pass of <see cref="FolderLimit.Enforce" /> found and, if anything, what it deleted.</summary>
public sealed record FolderCheck(long Bytes, bool IsFull, IReadOnlyList<string> Deleted);
