using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Selrovel.App;

/// The channel-list CSV as a browser download, same Selrovel.Data.ChannelListCsv shape.
/// GET /channels.csv streams the saved channels as UTF-8 with a BOM;
/// GET /channels-template.csv streams the template. No CORS needed —
/// it's the same origin as the shell page.
internal static class ChannelListExport
{
    public const string Path = "/channels.csv";
    public const string TemplatePath = "/channels-template.csv";

    public static Task HandleAsync(HttpContext context)
    {
        var app = context.RequestServices.GetRequiredService<ScannerHost>();
        var now = context.RequestServices.GetRequiredService<TimeProvider>();
        // Rows end in CRLF whatever the host platform.
        var sw = new StringWriter(CultureInfo.InvariantCulture){NewLine = "\r\n"}; // CRLF
        Selrovel.Data.ChannelListCsv.Write(sw, app.SavedChannelsForFile());
        // Local date names the file, e.g. selrovel-channels-2024-05-01.csv; invariant culture keeps
        // the digits Western.
        var date = now.GetLocalNow().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        return SendAsync(context, sw.ToString(), $"selrovel-channels-{date}.csv");
    }

    public static Task HandleTemplateAsync(HttpContext context) =>
        SendAsync(context, Selrovel.Data.ChannelListCsv.Template(), "selrovel-channels-template.csv");

    internal static async Task SendAsync(HttpContext context, string csv, string fileName)
    {
        context.Response.ContentType = "text/csv; charset=utf-8";
        context.Response.Headers.ContentDisposition =
            $"attachment; filename=\"{fileName}\"";
        // Each request rebuilds the file from the current saved channels, so a cached copy would
        // be stale.
        context.Response.Headers.CacheControl = "no-store";
        // Without the BOM, spreadsheet apps may read the UTF-8 text in a legacy code page and
        // garble non-ASCII names.
        var preamble = System.Text.Encoding.UTF8.GetPreamble();                // the UTF-8 BOM
        var text = System.Text.Encoding.UTF8.GetBytes(csv);
        // BOM and body go out in one write; for UTF-8 the preamble is three bytes, so a 100-byte
        // body sends 103.
        var bytes = new byte[preamble.Length + text.Length];
        preamble.CopyTo(bytes, 0);
        text.CopyTo(bytes, preamble.Length);
        await context.Response.Body.WriteAsync(bytes, context.RequestAborted);
    }
}
