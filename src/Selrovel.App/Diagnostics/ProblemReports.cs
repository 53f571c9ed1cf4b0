using Selrovel.Ui.State;

namespace Selrovel.App.Diagnostics;

/// <summary>How a finished problem report leaves the computer.</summary>
public interface IProblemReportSender
{
    /// <summary>Sends <paramref name="attachment"/> as the file <paramref name="fileName"/>, answered at <paramref name="replyTo"/> when given.</summary>
    Task SendAsync(string subject, string attachment, string fileName, string? replyTo, CancellationToken cancel);
}

/// <summary>
/// The folder problem reports are saved in, one file each. A report stays unseen until it is sent
/// or dismissed, so one the program could not show before it went down is offered at the next start.
/// </summary>
public sealed class ProblemReports(string folder)
{
    private const string Prefix = "selrovel-report-", Fresh = ".txt", Seen = ".seen.txt";

    /// <summary>Saves a report's text as a new unseen report.</summary>
    /// <exception cref="IOException">The folder cannot be written.</exception>
    public SavedReport Save(ProblemReportKind kind, string text)
    {
        Directory.CreateDirectory(folder);
        var id = ProblemReport.IdOf(text) ?? ProblemReport.NewId();
        var path = PathOf(id);
        File.WriteAllText(path, text);
        return new SavedReport(path, id, kind, text);
    }

    /// <summary>Marks the report <paramref name="id"/> seen, as one being sent.</summary>
    public void MarkSent(string id) => MarkSeen([PathOf(id)]);

    /// <summary>Marks every unseen report seen.</summary>
    public void Dismiss() => MarkSeen(UnseenFiles());

    /// <summary>The newest report nobody has seen, or null.</summary>
    public SavedReport? Unseen()
    {
        foreach (var file in UnseenFiles().OrderByDescending(File.GetLastWriteTimeUtc))
        {
            try
            {
                var text = File.ReadAllText(file);
                return new SavedReport(file, IdOf(file), ProblemReport.KindOf(text), text);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // An unreadable report is passed over for the next.
            }
        }
        return null;
    }

    private IEnumerable<string> UnseenFiles() => Directory.Exists(folder)
        ? [.. Directory.EnumerateFiles(folder, Prefix + "*" + Fresh).Where(file => !file.EndsWith(Seen, StringComparison.Ordinal))]
        : [];

    /// <summary>The file an unseen report is kept in.</summary>
    private string PathOf(string id) => Path.Combine(folder, Prefix + id + Fresh);

    /// <summary>The id a report's file is named by.</summary>
    private static string IdOf(string file) => Path.GetFileName(file)[Prefix.Length..^Fresh.Length];

    private static void MarkSeen(IEnumerable<string> files)
    {
        foreach (var file in files)
        {
            try { File.Move(file, file[..^Fresh.Length] + Seen, overwrite: true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }
}
