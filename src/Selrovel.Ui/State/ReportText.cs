/*
 * Puts the user's words, and an optional reply line, under a fixed report heading, replacing what
 * sat there up to the next section.
 */
using System;

namespace Selrovel.Ui.State;

public static class ReportText
{
    public const string WordsHeading = "## In the user's words";
    public const string NoWords = "(nothing written)";

    public static string WithWords(string report, string words, string? replyTo = null)
    {
        ArgumentNullException.ThrowIfNull(report);
        var body = (words ?? string.Empty).Trim();
        var reply = (replyTo ?? string.Empty).Trim();
        if (reply.Length > 0)
            body = body.Length == 0 ? ReplyTo + reply : body + "\n\nReply to: " + reply;
        if (body.Length == 0)
            return report;
        // The heading must follow a newline, so a report lacking it, or starting with it, comes
        // back unchanged.
        var heading = report.IndexOf($"\n{WordsHeading}\n", StringComparison.Ordinal);
        if (heading < 0)
            return report;
        // Adding 2 skips the newlines around the heading, so start is the first character below
        // it.
        var start = heading + WordsHeading.Length + 2;
        var next = report.IndexOf("\n\n## ", start, StringComparison.Ordinal);
        if (next < 0)
            next = report.Length;
        return report[..start] + body.ReplaceLineEndings("\n") + report[next..];
    }

    public const string ReplyTo = "Reply to: ";
}
