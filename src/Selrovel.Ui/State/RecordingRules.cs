using System;
using System.IO;

namespace Selrovel.Ui.State;

public static class RecordingRules
{
    public const double DefaultLimitMb = 2000;
    public const double MinLimitMb = 1;
    public const double MaxLimitMb = 10_000_000;

    /// The recorded bytes per minute the shown hours of a recording limit
    /// are reckoned with.
    public const double BytesPerMinute = 180_000;

    /// The digital path's recorded megabytes per minute of WAV.
    public const double DigitalWavMbPerMinute = 5.76;

    /// The digital path's recorded megabytes per minute of raw IQ.
    public const double DigitalIqMbPerMinute = 11.52;

    /// <summary>
    /// For example, 2000 MB is 2,000,000,000 bytes, about 11,111 minutes at 180,000 bytes each, or
    /// about 185 hours.
    /// </summary>
    public static double HoursHeldBy(double megabytes) => megabytes * 1_000_000 / BytesPerMinute / 60;

    /// A path that names a file, or lies under one, can't be a folder:
    /// the nearest part of it that exists decides.
    private static bool FileInTheWay(string folder)
    {
        // Walks up toward the root until GetDirectoryName gives null; a path with no existing part
        // passes.
        for (var part = folder; !string.IsNullOrEmpty(part); part = Path.GetDirectoryName(part))
        {
            if (File.Exists(part)) return true;
            if (Directory.Exists(part)) return false;
        }
        return false;
    }

    public static string? Problem(RecordingSettingsView settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        if (string.IsNullOrWhiteSpace(settings.Folder) || Path.IsPathFullyQualified(settings.Folder.Trim()) is false)
            return "Recording_Error_Folder";
        if (FileInTheWay(settings.Folder.Trim()))
            return "Recording_Error_NotAFolder";
        var limit = settings.LimitMb;
        // This pattern also rejects NaN, since every comparison with it is false.
        if (limit is not (>= MinLimitMb and <= MaxLimitMb))
            return "Recording_Error_Limit";
        return null;
    }
}
