// The start: reads the arguments, builds the host on this computer's folders and devices, opens the
// page in the browser and runs until the program is told to stop (or its last page has gone).
using System.ComponentModel;
using System.Diagnostics;
using Selrovel.App;
using Selrovel.App.Diagnostics;
using Selrovel.App.Updates;
using Selrovel.Devices.RtlSdr;
using Selrovel.Devices.Usb;
using Microsoft.Extensions.DependencyInjection;

var receivers = ReceiverArguments.Parse(args);
var error = receivers.Error ?? receivers.IqFiles.Select(ReceiverArguments.IqFileProblem).FirstOrDefault(problem => problem is not null);
// --data FOLDER keeps everything in one folder; without it each kind of file goes to its per-user place.
var at = Array.IndexOf(args, "--data");
string? data = at < 0 ? null : at + 1 < args.Length && !args[at + 1].StartsWith("--", StringComparison.Ordinal) ? args[at + 1] : "";
if (data == "")
    error ??= "--data: the folder is missing. For example: --data ./selrovel-data";
var log = new FileLog(SelrovelHost.LogsPath(data));
var options = error is null
    ? SimulatedFaults.Apply(new ScannerHostOptions
    {
        RtlTcp = receivers.Endpoints,
        IqFiles = receivers.IqFiles,
        DataFolder = Path.GetDirectoryName(SelrovelHost.DatabasePath(data)),
        RecordingsFolder = SelrovelHost.RecordingsPath(data),
        LogsFolder = SelrovelHost.LogsPath(data),
        ModelsFolder = SelrovelHost.ModelsPath(data),
        LibrariesFolder = SelrovelHost.LibrariesPath(data),
        ProgramsFolder = SelrovelHost.ProgramsPath(data),
        Programs = new ProgramRunner([SelrovelHost.ProgramsPath(data)]),
        UsbDevices = new LinuxUsbDevices(),
        Reports = new ProblemReports(SelrovelHost.ReportsPath(data)),
        LogLines = log.LogLines,
        ErrorsToday = log.ErrorsToday,
        OpenLink = Open,
        OpenFolder = Open,
        // --updates-feed URL lists the releases, --reports-to URL takes problem reports; without them neither is offered.
        Updates = Argument("--updates-feed") is { } feed ? new UpdateClient(new Uri(feed), Path.Combine(Path.GetDirectoryName(SelrovelHost.DatabasePath(data))!, "Updates")) : null,
        ReportSender = Argument("--reports-to") is { } reportsTo ? new ReportSender(new Uri(reportsTo)) : null,
    }, args, out error)
    : null;
if (options is null)
{
    Console.Error.WriteLine(error);
    return 2;
}
options = SimulatedDigital.Apply(options, args, out _);

// Disposed at the end, so the receivers close with it and an rtl_tcp the program started stops too.
await using var app = SelrovelHost.Create(args, scanner: options, databasePath: SelrovelHost.DatabasePath(data), fileLog: log);
// Closing the last page stops the program, once the grace for a reload has passed.
app.Services.GetRequiredService<PageWatch>().LastPageGone += app.Lifetime.StopApplication;
await app.StartAsync();
var url = SelrovelHost.LaunchUrl(app).ToString();
Console.WriteLine($"Selrovel is running at {url}");
Open(url);
await app.WaitForShutdownAsync();
return 0;

// The value given after the option name, or null.
string? Argument(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

// Hands a link or a folder to the desktop; a computer without a browser or file manager just has
// the address printed above.
static void Open(string target)
{
    try
    {
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true })?.Dispose();
    }
    catch (Exception e) when (e is Win32Exception or InvalidOperationException or PlatformNotSupportedException)
    {
    }
}
