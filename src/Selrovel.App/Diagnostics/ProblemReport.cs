/*
 * Builds a plain-text problem report from a ProblemReportInput and reads header fields back out of
 * such text. Write flags each log line as important or plain, then calls Build again and again,
 * each time keeping fewer log lines or dropping receiver settings, until the UTF-8 size fits
 * MaxBytes. Build writes a fixed header and then sections on the computer, the failure, the
 * receivers, recent per-second history (through WriteLastMinutes), listeners, chart services,
 * devices and the log. It ends by replacing the home folder path with "~". IdOf and KindOf parse
 * the header that Build writes, and they stop at the first blank line.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Selrovel.Devices;
using Selrovel.Devices.Usb;
using Selrovel.Ui.State;

namespace Selrovel.App.Diagnostics;

public static class ProblemReport
{
    /// <summary>
    /// Cap on history lines: it is shared by all receivers in the usual mode and applies to each
    /// receiver when EverySecond is set.
    /// </summary>
    public const int HistoryLines = 300;

    /// <summary>
    /// HeaderValue rejects any text that does not start with this, so IdOf returns null and KindOf
    /// returns Other for such text.
    /// </summary>
    public const string FirstLine = "SelrovelSDR problem report";

    /// <summary>
    /// The limit is counted in UTF-8 bytes of the finished text after the home folder is replaced,
    /// not in characters.
    /// </summary>
    public const int MaxBytes = 200_000;

    /// <summary>
    /// Written above the log when any error, warning or critical line was dropped.
    /// </summary>
    private const string Trimmed = "(the oldest lines left out to fit)";

    /// <summary>
    /// Written instead when only plain lines were dropped; having more than PlainLogLines plain
    /// lines is enough to show it, even if the text fits.
    /// </summary>
    public const string TrimmedKeepingErrors = "(the oldest ordinary lines left out; every error and warning of the day is kept)";

    /// <summary>
    /// Starting cap on plain log lines; important lines start with no cap.
    /// </summary>
    public const int PlainLogLines = 200;

    public const int LogLinesToRead = 50_000;

    /// <summary>
    /// Eight bytes from the cryptographic generator, giving 16 lowercase hex characters.
    /// </summary>
    public static string NewId() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(8));

    public static string? IdOf(string text) => HeaderValue(text, "Id");

    public static ProblemReportKind KindOf(string text)
    {
        // Parsing ignores case because Build writes the kind in lowercase; a missing header line
        // or an unknown name gives Other.
        return Enum.TryParse(HeaderValue(text, "Kind"), true, out ProblemReportKind kind) ? kind : ProblemReportKind.Other;
    }

    public static string Write(ProblemReportInput input, string id)
    {
        ArgumentNullException.ThrowIfNull(input);
        ArgumentException.ThrowIfNullOrWhiteSpace(id);

        // GetFolderPath can return an empty string, and Build then skips the replacement.
        string home = input.HomeFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

        // The flags are computed once and passed to every Build, so important[i] always matches
        // LogLines[i].
        bool[] important = input.LogLines.Select(IsImportant).ToArray();
        int keepPlain = Math.Min(PlainLogLines, important.Count(each => !each));
        int keepImportant = important.Count(each => each);
        bool withSettings = true;

        string text;
        while (true)
        {
            // Each pass rebuilds the whole text, so the size check sees every cut and the home
            // folder replacement.
            text = Build(input, id, important, keepPlain, keepImportant, withSettings, home);

            if (Encoding.UTF8.GetByteCount(text) <= MaxBytes) return text;

            if (keepPlain > 0)
            {
                // Halving above 20 and then stepping by one turns 200 into 100, 50, 25, 12, then
                // 11, 10 and so on down to 0. A few passes get close, and the last steps keep as
                // many lines as fit.
                keepPlain = keepPlain > 20 ? keepPlain / 2 : keepPlain - 1;
            }
            else if (keepImportant > 0)
            {
                // Important lines are cut only after every plain line is gone.
                keepImportant = keepImportant > 20 ? keepImportant / 2 : keepImportant - 1;
            }
            else if (withSettings)
            {
                // Receiver settings are the last thing given up.
                withSettings = false;
            }
            else break;
        }

        // Reached only when nothing more can be cut; the text is returned even if it is still over
        // MaxBytes.
        return text;
    }

    /// <summary>
    /// Ordinal match on the bracketed level names anywhere in the line.
    /// </summary>
    private static bool IsImportant(string line) =>
        line.Contains("[Error]", StringComparison.Ordinal) ||
        line.Contains("[Warning]", StringComparison.Ordinal) ||
        line.Contains("[Critical]", StringComparison.Ordinal);

    /// <summary>
    /// keepPlain and keepImportant count the lines kept from the end of LogLines for each kind;
    /// withSettings controls the per-receiver Settings lines.
    /// </summary>
    private static string Build(ProblemReportInput input, string id, bool[] important, int keepPlain, int keepImportant, bool withSettings, string home)
    {
        var text = new StringBuilder();

        // Header: one "Name: value" line each, ending at the blank line before the first section.
        // HeaderValue depends on this layout and on FirstLine coming first.
        text.Append(FirstLine).Append('\n');
        text.Append("Id: ").Append(id).Append('\n');
        text.Append("Kind: ").Append(input.Kind.ToString().ToLowerInvariant()).Append('\n');
        text.Append("When: ").Append(input.When.ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture)).Append('\n');
        text.Append("Version: ").Append(input.Version).Append('\n');
        text.Append("Edition: ").Append(input.Edition).Append('\n');
        text.Append("Licence: ").Append(input.Licence).Append('\n');
        text.Append("Seen in: ").Append(input.InWindow ? "the app's window" : "a browser").Append('\n');

        text.Append("\n## This computer\n");
        text.Append("System: ").Append(RuntimeInformation.OSDescription).Append(" (").Append(RuntimeInformation.OSArchitecture).Append(")\n");
        if (!string.IsNullOrEmpty(input.ProcessorName))
        {
            text.Append("Processor: ").Append(input.ProcessorName).Append('\n');
        }
        text.Append("Processors: ").Append(Environment.ProcessorCount.ToString(CultureInfo.InvariantCulture)).Append('\n');
        text.Append(".NET: ").Append(Environment.Version).Append('\n');
        text.Append("Language: ").Append(CultureInfo.CurrentUICulture.Name).Append('\n');

        text.Append("\n## What happened\n");
        // The index is checked against Receivers and written one-based, so index 0 appears as
        // Receiver 1.
        if (input.FailedReceiver is int failed && failed >= 0 && failed < input.Receivers.Count)
        {
            ReceiverView receiver = input.Receivers[failed];
            text.Append("Receiver ").Append(failed + 1)
                .Append(" (").Append(receiver.Kind).Append(" \"").Append(receiver.Name).Append("\") stopped: ")
                .Append(receiver.Problem ?? "unknown").Append('\n');
        }

        if (input.Error is Exception error)
        {
            // The exception's line endings are normalised so the report uses \n throughout.
            text.Append(error.ToString().ReplaceLineEndings("\n")).Append('\n');
        }
        else if (input.FailedReceiver is null)
        {
            // Written only when there is neither an error nor a failed receiver index.
            text.Append("(no error: the user's own report)\n");
        }

        text.Append("\n## In the user's words\n").Append(ReportText.NoWords).Append('\n');

        text.Append("\n## Receivers\n");
        if (input.Receivers.Count == 0)
        {
            text.Append("(none on the list)\n");
        }
        foreach (ReceiverView receiver in input.Receivers)
        {
            // Uses the view's own Index, one-based, not its place in the list.
            text.Append("Receiver ").Append(receiver.Index + 1).Append(": ").Append(receiver.Kind).Append(" \"").Append(receiver.Name).Append('"');
            if (receiver.IsSimulated) text.Append(" (simulated)");

            // Precedence: a failure wins over switched off, which wins over scanning. A scanning
            // receiver counts as holding a channel when any VFO has its index.
            text.Append(", ").Append(receiver.HasFailed ? "stopped after an error (" + (receiver.Problem ?? "unknown") + ")" : (!receiver.IsEnabled ? "switched off" : (receiver.IsScanning ? (input.Vfos.Any(vfo => vfo.ReceiverIndex == receiver.Index) ? "scanning, holding a channel" : "scanning") : "not scanning")));

            text.Append(", ").Append(receiver.SampleRateHz.ToString(CultureInfo.InvariantCulture)).Append(" S/s");
            if (receiver.SampleRatesHz.Count > 0)
            {
                text.Append(" (offers ").Append(string.Join(", ", receiver.SampleRatesHz.Select(rate => rate.ToString(CultureInfo.InvariantCulture)))).Append(')');
            }
            if (receiver.DataRatePercent is int percent) text.Append(", data ").Append(percent.ToString(CultureInfo.InvariantCulture)).Append(" %");
            // Loss times appear whenever the data rate is known or anything was lost.
            if (receiver.DataRatePercent is not null || receiver.SamplesLostByDevice > 0 || receiver.SamplesLostInBuffer > 0)
            {
                // Seconds divides samples by the sample rate. For example, 48,000 samples at
                // 2,400,000 S/s is 0.02 s, which this one-decimal format writes as 0.0.
                text.Append(", lost ").Append(Seconds(receiver.SamplesLostByDevice, receiver.SampleRateHz)).Append(" s before SelrovelSDR and ").Append(Seconds(receiver.SamplesLostInBuffer, receiver.SampleRateHz)).Append(" s at its buffer");
            }
            if (receiver.BusyPercent is int busy) text.Append(", working ").Append(busy.ToString(CultureInfo.InvariantCulture)).Append(" % of the time");
            if (receiver.PeakDbfs is double peak) text.Append(", peak ").Append(peak.ToString("0", CultureInfo.InvariantCulture)).Append(" dBFS");
            text.Append(", ").Append(receiver.SweepsPerSecond.ToString("0.0", CultureInfo.InvariantCulture)).Append(" sweeps/s");
            text.Append(", ").Append(receiver.ScanSpeedMhzPerSecond.ToString("0.0", CultureInfo.InvariantCulture)).Append(" MHz/s");
            text.Append(", ").Append(receiver.ScreenCount.ToString(CultureInfo.InvariantCulture)).Append(" tunings, ").Append(receiver.ChannelCount.ToString(CultureInfo.InvariantCulture)).Append(" channels");
            if (receiver.LocalPort > 0) text.Append(", local port ").Append(receiver.LocalPort.ToString(CultureInfo.InvariantCulture));
            text.Append('\n');

            // Write drops this as its last resort for size; bands are always written.
            if (withSettings && receiver.Settings.Count > 0)
            {
                text.Append("  Settings: ").Append(string.Join(", ", receiver.Settings.Select(Setting))).Append('\n');
            }
            foreach (ReceiverBandView band in receiver.Bands)
            {
                text.Append("  Band: ").Append(band.Name).Append(' ').Append(band.StartHz.ToString(CultureInfo.InvariantCulture)).Append('-').Append(band.EndHz.ToString(CultureInfo.InvariantCulture)).Append(" Hz (").Append(band.TuningCount.ToString(CultureInfo.InvariantCulture)).Append(" tunings)\n");
            }
        }

        WriteLastMinutes(text, input);

        text.Append("\n## Listening\n");
        if (input.Listening.Count == 0)
        {
            text.Append("(not known)\n");
        }
        foreach ((string app, string verdict) in input.Listening)
        {
            text.Append(app).Append(": ").Append(verdict).Append('\n');
        }

        text.Append("\n## Chart\n");
        if (input.Chart.Count == 0)
        {
            text.Append("(not known)\n");
        }
        foreach ((string service, string reason) in input.Chart)
        {
            text.Append(service).Append(": ").Append(reason).Append('\n');
        }

        text.Append("\n## Devices seen\n");
        // The placeholder ignores Libraries, which are listed below whether or not any device was
        // seen.
        if (input.Devices.Count == 0 && input.Survey.Count == 0 && input.UsbFailedToStart == 0)
        {
            text.Append("(the app has not looked, or this computer cannot be asked)\n");
        }
        foreach (UsbDevice device in input.Devices)
        {
            // IDs are written as four lowercase hex digits; HasUsbDriver is a nullable bool
            // written as yes, no or unknown.
            text.Append("USB ").Append(device.VendorId.ToString("x4", CultureInfo.InvariantCulture)).Append(':').Append(device.ProductId.ToString("x4", CultureInfo.InvariantCulture)).Append(" \"").Append(device.Product).Append("\", driver: ").Append(device.HasUsbDriver is true ? "yes" : (device.HasUsbDriver is false) ? "no" : ("unknown")).Append('\n');
        }
        if (input.UsbFailedToStart > 0)
        {
            text.Append("Windows could not start ").Append(input.UsbFailedToStart.ToString(CultureInfo.InvariantCulture)).Append(input.UsbFailedToStart == 1 ? " USB device\n" : " USB devices\n");
        }
        foreach (ReceiverSurvey survey in input.Survey)
        {
            text.Append(survey.Kind).Append(": plugged in ").Append(survey.PluggedIn?.ToString(CultureInfo.InvariantCulture) ?? "unknown").Append(", driver installed ").Append(survey.DriverInstalled ? "yes" : "no").Append(", offered ").Append(survey.Offered.ToString(CultureInfo.InvariantCulture)).Append(", on the list ").Append(survey.OnList.ToString(CultureInfo.InvariantCulture)).Append(", without USB driver ").Append(survey.NoUsbDriver.ToString(CultureInfo.InvariantCulture)).Append('\n');
        }
        foreach (LoadedLibrary library in input.Libraries)
        {
            text.Append("Library ").Append(library.Name).Append(": ").Append(library.Path).Append(", version ").Append(library.Version ?? "unknown").Append('\n');
        }

        text.Append("\n## The log\n");
        int importantTotal = important.Count(each => each);
        int plainTotal = important.Length - importantTotal;
        // Write cuts important lines only after keepPlain reaches 0, so this marker wins whenever
        // any important line is missing.
        if (keepImportant < importantTotal)
        {
            text.Append(Trimmed).Append('\n');
        }
        else if (keepPlain < plainTotal)
        {
            text.Append(TrimmedKeepingErrors).Append('\n');
        }

        // Lines are dropped from the start of LogLines, with one counter for each kind. For
        // example, 5 plain lines with keepPlain 2 skip the first 3 plain lines, while important
        // lines between them stay.
        int plainToSkip = plainTotal - keepPlain;
        int importantToSkip = importantTotal - keepImportant;
        for (int i = 0; i < input.LogLines.Count; i++)
        {
            // The post-decrement runs for every line of its kind, so the counter goes below zero
            // once its skips are spent, which keeps the test false.
            if (important[i] ? importantToSkip-- > 0 : plainToSkip-- > 0) continue;

            text.Append(input.LogLines[i].ReplaceLineEndings("\n")).Append('\n');
        }

        string result = text.ToString();

        // Skipped for an empty or one-character home path: Replace throws on an empty value, and a
        // lone "/" would turn every separator into "~".
        return home.Length <= 1 ? result : result.Replace(home, "~", StringComparison.Ordinal);
    }

    private static void WriteLastMinutes(StringBuilder text, ProblemReportInput input)
    {
        text.Append("\n## The last minutes\n");
        if (input.History.Count == 0)
        {
            text.Append("(nothing measured yet)\n");
            return;
        }

        // Reference equality picks out only the exact instances chosen below; record value
        // equality would also match another entry with the same values.
        var lines = new HashSet<ReceiverSecondView>(ReferenceEqualityComparer.Instance);
        int oldestShown = 0;

        if (input.EverySecond)
        {
            text.Append("One line for every second measured (asked for with SELROVEL_REPORT_EVERY_SECOND), newest ")
                .Append(HistoryLines.ToString(CultureInfo.InvariantCulture)).Append(" a receiver.\n");
        }
        else
        {
            // Usual mode: only seconds worth writing, pooled over every receiver and sorted by
            // time, so the newest HistoryLines share one budget.
            ReceiverSecondView[] all = input.History.Where(second => second.IsWorthWriting).OrderBy(second => second.At).ToArray();
            // For example, 450 such seconds give oldestShown 150: the first 150 are left out and
            // the newest 300 are kept.
            oldestShown = Math.Max(0, all.Length - HistoryLines);
            lines.UnionWith(all.Skip(oldestShown));

            // This 90 and the one below are literals of their own, while
            // ReceiverSecondView.BusyWorthWriting decides which seconds count, so both must change
            // together.
            text.Append("One line a second, for the seconds in which samples were lost or SelrovelSDR was working ")
                .Append(90.ToString(CultureInfo.InvariantCulture)).Append(" % of the time or more. Times are the computer's.\n");
            if (oldestShown > 0)
            {
                text.Append('(').Append(oldestShown.ToString(CultureInfo.InvariantCulture)).Append(" older seconds left out)\n");
            }
        }

        // Groups hold every recorded second, quiet ones included, in receiver index order.
        foreach (IGrouping<int, ReceiverSecondView> group in input.History.GroupBy(second => second.ReceiverIndex).OrderBy(group => group.Key))
        {
            // The rate comes from the receiver view with the same Index; if there is none it is 0,
            // and every loss is written as 0.00 s.
            int rate = input.Receivers.FirstOrDefault(view => view.Index == group.Key)?.SampleRateHz ?? 0;
            ReceiverSecondView[] all = group.OrderBy(second => second.At).ToArray();
            // In the usual mode, quiet seconds show up only in these summary counts and never as
            // lines of their own.
            ReceiverSecondView[] quiet = all.Where(second => !second.IsWorthWriting).ToArray();

            text.Append("Receiver ").Append(group.Key + 1).Append(": ").Append(all.Length.ToString(CultureInfo.InvariantCulture))
                .Append(all.Length == 1 ? " second measured, " : " seconds measured, ")
                .Append((all.Length - quiet.Length).ToString(CultureInfo.InvariantCulture))
                .Append(" with losses or working ").Append(90.ToString(CultureInfo.InvariantCulture)).Append(" % of the time or more");
            if (quiet.Length != 0)
            {
                text.Append("; the other seconds");
                // The busy maximum is written only if some quiet second has a value;
                // GetValueOrDefault counts missing values as 0.
                if (quiet.Any(second => second.BusyPercent is not null))
                {
                    text.Append(" working at most ").Append(quiet.Max(second => second.BusyPercent.GetValueOrDefault()).ToString(CultureInfo.InvariantCulture)).Append(" % of the time,");
                }
                // quiet is non-empty inside this branch, so Max cannot throw on an empty sequence.
                text.Append(" up to ").Append(quiet.Max(second => second.OpenChannels).ToString(CultureInfo.InvariantCulture)).Append(" channels open");
            }
            text.Append('\n');

            if (input.EverySecond)
            {
                // EverySecond mode: the newest HistoryLines seconds of this receiver, whether
                // worth writing or not.
                int skip = Math.Max(0, all.Length - HistoryLines);
                lines.UnionWith(all.Skip(skip));
                if (skip > 0)
                {
                    text.Append('(').Append(skip.ToString(CultureInfo.InvariantCulture)).Append(" older seconds left out)\n");
                }
            }

            // Filtering all keeps this receiver's time order.
            foreach (ReceiverSecondView second in all.Where(lines.Contains))
            {
                text.Append(second.At.ToString("HH:mm:ss", CultureInfo.InvariantCulture)).Append("  ");
                if (second.DataRatePercent is int data) text.Append("data ").Append(data.ToString(CultureInfo.InvariantCulture)).Append(" %, ");
                text.Append("lost ").Append(Seconds(second.LostByDevice, rate, "0.00")).Append(" s before SelrovelSDR and ").Append(Seconds(second.LostInBuffer, rate, "0.00")).Append(" s at its buffer, ");
                if (second.BusyPercent is int busy) text.Append("working ").Append(busy.ToString(CultureInfo.InvariantCulture)).Append(" % of the time, ");
                text.Append(second.OpenChannels.ToString(CultureInfo.InvariantCulture)).Append(second.OpenChannels == 1 ? " channel open\n" : " channels open\n");
            }
        }
    }

    /// <summary>
    /// A zero or negative rate gives 0 instead of a division by zero.
    /// </summary>
    private static string Seconds(long samples, int sampleRateHz, string format = "0.0")
    {
        return (sampleRateHz > 0 ? (double)samples / sampleRateHz : 0).ToString(format, CultureInfo.InvariantCulture);
    }

    private static string Setting(ReceiverSettingView setting)
    {
        // Gives "Id = value unit", leaving out the unit when it is empty and adding "(taken over)"
        // when the setting is not enabled.
        return setting.Id + " = " + setting.Value.ToString(CultureInfo.InvariantCulture) +
               (setting.Unit.Length > 0 ? " " + setting.Unit : string.Empty) +
               (setting.IsEnabled ? string.Empty : " (taken over)");
    }

    private static string? HeaderValue(string? text, string name)
    {
        if (string.IsNullOrEmpty(text) || !text.StartsWith(FirstLine, StringComparison.Ordinal)) return null;

        // At most 12 pieces cover the header, which ends by the ninth line; the last piece holds
        // the rest of the text unsplit.
        foreach (string line in text.Split('\n', 12))
        {
            // The value is everything after "Name: ", trimmed.
            if (line.StartsWith(name + ": ", StringComparison.Ordinal)) return line[(name.Length + 2)..].Trim();
            // The blank line that ends the header stops the search, so lines further down with the
            // same name are never read.
            if (line.Length == 0) break;
        }

        return null;
    }
}

/// <summary>
/// Pairs a report's text with the path it was saved to and its Id and Kind.
/// </summary>
public sealed record SavedReport(string Path, string Id, ProblemReportKind Kind, string Text);
