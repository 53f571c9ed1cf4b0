using System.Globalization;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Selrovel.Data;
using Selrovel.Licensing;

namespace Selrovel.App;

/// <summary>
/// The activity log as a browser download: GET /activity.csv?stretch=custom&amp;from=…&amp;to=…, the
/// times local, as <c>yyyy-MM-ddTHH:mm</c> with seconds optional. Sent as <see cref="ChannelListExport"/>
/// sends the channel list; only an edition with <see cref="Feature.CsvExport"/> gets it.
/// </summary>
internal static class ActivityExport
{
    public const string Header =
        "ended_at,duration_s,frequency_hz,name,band,modulation,bandwidth_hz,peak_snr_db,ctcss_hz,dcs_code,had_voice,receiver,protocol,system,talkgroup,radio,encrypted,text,recording";

    private static readonly string[] LocalTime = ["yyyy-MM-dd'T'HH:mm", "yyyy-MM-dd'T'HH:mm:ss"];

    public static Task HandleAsync(HttpContext context)
    {
        var host = context.RequestServices.GetRequiredService<ScannerHost>();
        var time = context.RequestServices.GetRequiredService<TimeProvider>();
        if (!host.Allows(Feature.CsvExport))
        {
            context.Response.StatusCode = StatusCodes.Status403Forbidden;
            return Task.CompletedTask;
        }
        var query = context.Request.Query;
        if (query["stretch"] != "custom" || Local(query["from"], time) is not { } from || Local(query["to"], time) is not { } to)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return Task.CompletedTask;
        }

        var sw = new StringWriter(CultureInfo.InvariantCulture) { NewLine = "\r\n" };
        sw.WriteLine(Header);
        foreach (var a in host.ReadActivity(int.MaxValue, from, to).OrderBy(entry => entry.EndedAt))
        {
            sw.WriteLine(string.Join(',', new[]
            {
                TimeZoneInfo.ConvertTime(a.EndedAt, time.LocalTimeZone).ToString("yyyy-MM-dd'T'HH:mm:sszzz", CultureInfo.InvariantCulture),
                a.Duration.TotalSeconds.ToString("0.###", CultureInfo.InvariantCulture),
                a.FrequencyHz.ToString(CultureInfo.InvariantCulture), Quote(a.Name), Quote(a.Band), Quote(a.Modulation),
                a.BandwidthHz.ToString(CultureInfo.InvariantCulture), a.PeakSnrDb.ToString("0.#", CultureInfo.InvariantCulture),
                a.CtcssHz?.ToString("0.0", CultureInfo.InvariantCulture) ?? "", a.DcsCode?.ToString("D3", CultureInfo.InvariantCulture) ?? "",
                a.HadVoice ? "yes" : "no", a.Receiver.ToString(CultureInfo.InvariantCulture), Quote(a.Protocol), Quote(a.System),
                Quote(a.Talkgroup), Quote(a.Radio), a.Encrypted is { } locked ? (locked ? "yes" : "no") : "", Quote(a.Text),
                Quote(a.RecordingPath),
            }));
        }
        var date = time.GetLocalNow().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return ChannelListExport.SendAsync(context, sw.ToString(), $"selrovel-activity-{date}.csv");
    }

    /// <summary>A local time of the form the page sends, at the offset this computer's zone had then.</summary>
    private static DateTimeOffset? Local(string? text, TimeProvider time) =>
        DateTime.TryParseExact(text, LocalTime, CultureInfo.InvariantCulture, DateTimeStyles.None, out var local)
            ? new DateTimeOffset(local, time.LocalTimeZone.GetUtcOffset(local))
            : null;

    /// <summary>A field in quotes where it holds a comma, a quote or a line break (RFC 4180).</summary>
    private static string Quote(string? text) =>
        text is null ? "" : text.IndexOfAny([',', '"', '\r', '\n']) < 0 ? text : $"\"{text.Replace("\"", "\"\"")}\"";
}
