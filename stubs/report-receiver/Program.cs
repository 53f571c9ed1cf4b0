// Stand-in for the server problem reports are sent to: takes each report the program's ReportSender posts
// (a multipart form: "subject", "replyTo" when given, and the report as the file "report") and keeps it in
// the folder it is given, one file each, headed by its subject, reply address and file name. A post
// without a report, or with one over the size limit, is refused with the reason in "detail". Loopback only.
// Usage: report-receiver --folder FOLDER [--port 8471] [--limit BYTES]   (reports go to http://127.0.0.1:PORT/reports)
using System.Globalization;
using System.Text;

string? folder = null;
int port = 8471;
long limit = 10_000_000;
for (int at = 0; at + 1 < args.Length; at++)
{
    switch (args[at])
    {
        case "--folder": folder = args[++at]; break;
        case "--port": port = int.Parse(args[++at], CultureInfo.InvariantCulture); break;
        case "--limit": limit = long.Parse(args[++at], CultureInfo.InvariantCulture); break;
    }
}
if (folder is null)
{
    Console.Error.WriteLine("Usage: report-receiver --folder FOLDER [--port 8471] [--limit BYTES]");
    return 2;
}
folder = Directory.CreateDirectory(folder).FullName;

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

app.MapPost("/reports", async (HttpRequest request) =>
{
    if (!request.HasFormContentType)
        return Results.Json(new { detail = "A report is sent as a multipart form." }, statusCode: 400);
    var form = await request.ReadFormAsync();
    if (form.Files.GetFile("report") is not { } report)
        return Results.Json(new { detail = "No report was attached." }, statusCode: 400);
    if (report.Length > limit)
        return Results.Json(new { detail = $"Reports are taken up to {limit} bytes; this one has {report.Length}." }, statusCode: 413);

    var id = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}"[..24];
    var name = Path.GetFileName(report.FileName);
    await using (var file = File.Create(Path.Combine(folder, $"{id}-{name}")))
    {
        await file.WriteAsync(Encoding.UTF8.GetBytes(
            $"Subject: {form["subject"]}\nReply-To: {form["replyTo"]}\nFile: {name}\n\n"));
        await report.CopyToAsync(file);
    }
    Console.WriteLine($"Kept report {id}: {form["subject"]}");
    return Results.Json(new { id }, statusCode: 201);
});

await app.StartAsync();
Console.WriteLine($"Keeping the reports sent to {app.Urls.First()}/reports in {folder}");
await app.WaitForShutdownAsync();
return 0;
