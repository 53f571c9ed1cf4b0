// Stand-in for the update server's release feed: lists the releases found in the folder it is given as
// the JSON list the program's UpdateClient reads, and serves the files themselves, on loopback only.
// Each file whose name holds a version (2026.7.0 in selrovel-2026.7.0-linux-x64.sh) is a release; its
// size, SHA-256 and date (the file's last change) are worked out from the file at every request.
// Usage: release-feed --folder FOLDER [--port 8470]   (the list is at http://127.0.0.1:PORT/releases)
using System.Globalization;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

string? folder = null;
int port = 8470;
for (int at = 0; at + 1 < args.Length; at++)
{
    switch (args[at])
    {
        case "--folder": folder = args[++at]; break;
        case "--port": port = int.Parse(args[++at], CultureInfo.InvariantCulture); break;
    }
}
if (folder is null || !Directory.Exists(folder))
{
    Console.Error.WriteLine("Usage: release-feed --folder FOLDER [--port 8470]");
    return 2;
}
folder = Path.GetFullPath(folder);

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
var app = builder.Build();

// The list: one entry per release file, with an absolute address on this server.
app.MapGet("/releases", (HttpRequest request) => Results.Json(Releases().Select(release => new
{
    version = release.Version,
    released = File.GetLastWriteTimeUtc(release.Path).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
    url = $"{request.Scheme}://{request.Host}/files/{Uri.EscapeDataString(Path.GetFileName(release.Path))}",
    size = new FileInfo(release.Path).Length,
    sha256 = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(release.Path))),
})));

// A release file; only the files the list names are served.
app.MapGet("/files/{name}", (string name) =>
    Releases().Select(release => release.Path).FirstOrDefault(path => Path.GetFileName(path) == name) is { } path
        ? Results.File(path, "application/octet-stream", name)
        : Results.NotFound());

await app.StartAsync();
Console.WriteLine($"Serving the releases in {folder} at {app.Urls.First()}/releases");
await app.WaitForShutdownAsync();
return 0;

IEnumerable<(string Version, string Path)> Releases() =>
    Directory.EnumerateFiles(folder)
        .Select(path => (Match: Regex.Match(Path.GetFileName(path), @"\d+\.\d+\.\d+"), Path: path))
        .Where(file => file.Match.Success)
        .Select(file => (file.Match.Value, file.Path));
