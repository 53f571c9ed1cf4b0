using System.Diagnostics;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Selrovel.App;
using Selrovel.App.Diagnostics;
using Selrovel.App.Updates;
using Selrovel.Ui.State;

namespace Selrovel.Tests;

/// <summary>
/// Updates and problem reports: the scanner with the program's <see cref="UpdateClient"/> and
/// <see cref="ReportSender"/>, against the stand-in release feed and report receiver in stubs/, each run
/// on loopback. No licence key exists, so the scanner passes no date of cover: the client's rule for
/// one is tested on its own.
/// </summary>
public sealed class UpdatesTests : IAsyncLifetime
{
    private readonly string _folder = Directory.CreateTempSubdirectory("selrovel-updates-").FullName;
    private readonly List<Process> _standIns = [];
    private readonly List<WebApplication> _scanners = [];

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        foreach (WebApplication scanner in _scanners)
        {
            await scanner.StopAsync();
            await scanner.DisposeAsync();
        }
        foreach (Process standIn in _standIns)
        {
            standIn.Kill(entireProcessTree: true);
            standIn.WaitForExit();
            standIn.Dispose();
        }
        Directory.Delete(_folder, recursive: true);
    }

    [Theory]
    // A newer release within the licence is the target; the newest, past it, is named beyond.
    [InlineData("2026.5.0", "2026-09-30", false, "2026.8.0", "2026.11.0")]
    // The only newer release is past the month the licence covers.
    [InlineData("2026.8.0", "2026-09-15", false, null, "2026.11.0")]
    // Going back from an uncovered version to the newest covered one.
    [InlineData("2026.11.0", "2026-09-30", true, "2026.8.0", null)]
    public async Task CheckChoosesTheNewestCoveredRelease(string running, string? covered, bool downgrade, string? target, string? beyond)
    {
        Uri feed = StartFeed("selrovel-2026.5.0.sh", "selrovel-2026.8.0.sh", "selrovel-2026.11.0.sh");
        UpdateClient updates = new(feed, Path.Join(_folder, "downloads"), running);

        var found = await updates.CheckAsync(covered is null ? null : DateOnly.Parse(covered), downgrade, CancellationToken.None);

        Assert.Equal((target, beyond), found);
    }

    [Fact]
    public async Task TheScannerFetchesTheNewestReleaseAndRestartsIntoIt()
    {
        Uri feed = StartFeed("selrovel-2026.5.0.sh", "selrovel-2026.8.0.sh");
        WebApplication app = await StartScanner(new() { Updates = Client(feed) });

        Scanner(app).CheckForUpdates();
        UpdateView ready = await Until(app, now => now.Updates is { Status: UpdateStatus.Ready or UpdateStatus.Failed } view ? view : null);
        Scanner(app).RestartToUpdate();

        Assert.Equal(new UpdateView("2026.5.0", UpdateStatus.Ready, "2026.8.0", 1), ready);
        string downloaded = Path.Join(_folder, "downloads", "selrovel-2026.8.0.sh");
        Assert.Equal(File.ReadAllBytes(Path.Join(_folder, "releases", "selrovel-2026.8.0.sh")), File.ReadAllBytes(downloaded));
        // The release, a script here, was started (it leaves a file beside itself), and this program stops.
        Stopwatch clock = Stopwatch.StartNew();
        while (!File.Exists(downloaded + ".started") && clock.Elapsed < TimeSpan.FromSeconds(10))
            Thread.Sleep(20);
        Assert.Equal("2026.8.0", File.ReadAllText(downloaded + ".started").Trim());
        Assert.True(app.Lifetime.ApplicationStopping.IsCancellationRequested);
    }

    [Theory]
    // The feed lists only the running release.
    [InlineData(true, UpdateStatus.UpToDate, null)]
    // Nothing answers at the feed's address.
    [InlineData(false, UpdateStatus.Failed, "Updates_Error_Unreachable")]
    public async Task TheScannerSaysWhenThereIsNoUpdate(bool feedUp, UpdateStatus status, string? problem)
    {
        Uri feed = feedUp ? StartFeed("selrovel-2026.5.0.sh") : new Uri($"http://127.0.0.1:{DevicesTests.FreePort()}/releases");
        WebApplication app = await StartScanner(new() { Updates = Client(feed) });

        Scanner(app).CheckForUpdates();

        Assert.Equal(new UpdateView("2026.5.0", status, Problem: problem),
            await Until(app, now => now.Updates is { Status: UpdateStatus.UpToDate or UpdateStatus.Failed } view ? view : null));
    }

    [Fact]
    public async Task ADownloadThatIsNotTheListedFileIsRefused()
    {
        Uri feed = StartFeed("selrovel-2026.8.0.sh");
        UpdateClient updates = Client(feed);
        await updates.CheckAsync(null, false, CancellationToken.None);
        // The release changes after the list was read, so its hash no longer matches.
        File.AppendAllText(Path.Join(_folder, "releases", "selrovel-2026.8.0.sh"), "echo changed\n");

        await Assert.ThrowsAsync<InvalidDataException>(() => updates.DownloadAsync(new Progress<double>(), CancellationToken.None));
        Assert.False(File.Exists(Path.Join(_folder, "downloads", "selrovel-2026.8.0.sh")));
        Assert.Throws<InvalidOperationException>(updates.ApplyAndRestart);
    }

    [Fact]
    public async Task AReportArrivesWholeWithItsReplyAddress()
    {
        Uri receiver = StartReceiver();
        WebApplication app = await StartScanner(new() { ReportSender = new ReportSender(receiver) });

        Scanner(app).StartReport();
        ReportView offered = await Until(app, now => now.Report);
        Scanner(app).SendReport("  It stopped at 14:02.  ", "buyer@example.org");
        ReportView sent = await Until(app, now => now.Report is { Status: ReportStatus.Sent or ReportStatus.Failed } report ? report : null);

        Assert.Equal(ReportStatus.Sent, sent.Status);
        string kept = Assert.Single(Directory.GetFiles(Path.Join(_folder, "reports")));
        string[] parts = File.ReadAllText(kept, Encoding.UTF8).Split("\n\n", 2);
        Assert.StartsWith($"Subject: SelrovelSDR error {offered.Id} ", parts[0]);
        Assert.Contains("\nReply-To: buyer@example.org\n", parts[0]);
        Assert.EndsWith($"\nFile: {Path.GetFileName(offered.Path)}", parts[0]);
        Assert.StartsWith($"What the buyer wrote:{Environment.NewLine}{Environment.NewLine}It stopped at 14:02.{Environment.NewLine}", parts[1]);
        Assert.EndsWith(offered.Text, parts[1]);
    }

    [Fact]
    public async Task ARefusedReportIsLeftFailedAndSaved()
    {
        Uri receiver = StartReceiver("--limit", "100");
        WebApplication app = await StartScanner(new() { ReportSender = new ReportSender(receiver) });

        Scanner(app).StartReport();
        ReportView offered = await Until(app, now => now.Report);
        Scanner(app).SendReport("", null);
        ReportView failed = await Until(app, now => now.Report is { Status: ReportStatus.Sent or ReportStatus.Failed } report ? report : null);

        Assert.Equal((ReportStatus.Failed, "Report_Error_Refused"), (failed.Status, failed.Problem));
        Assert.StartsWith("Reports are taken up to 100 bytes;", failed.ServerSaid);
        Assert.Empty(Directory.GetFiles(Path.Join(_folder, "reports")));
        // The report is still on the disk, to send again or to send by hand.
        Assert.Contains(Directory.GetFiles(Path.Join(_folder, "data", "Reports")), file => File.ReadAllText(file) == offered.Text);
    }

    /// <summary>The program's update client on a feed, as the release 2026.5.0 running.</summary>
    private UpdateClient Client(Uri feed) => new(feed, Path.Join(_folder, "downloads"), "2026.5.0");

    /// <summary>
    /// The host as the program builds it, on port 0 over a data folder in the test's folder, with one
    /// simulated receiver and the reports kept where the program keeps them; started.
    /// </summary>
    private async Task<WebApplication> StartScanner(ScannerHostOptions options)
    {
        string data = Path.Join(_folder, "data");
        WebApplication app = SelrovelHost.Create([], scanner: options with
        {
            ReceiverCount = 1,
            Reports = new ProblemReports(SelrovelHost.ReportsPath(data)),
        }, databasePath: SelrovelHost.DatabasePath(data));
        _scanners.Add(app);
        await app.StartAsync();
        return app;
    }

    private static ScannerHost Scanner(WebApplication app) => app.Services.GetRequiredService<ScannerHost>();

    /// <summary>Waits, up to ten seconds, for the scanner's state to hold something.</summary>
    private static async Task<T> Until<T>(WebApplication app, Func<ScannerSnapshot, T?> what) where T : class
    {
        ScannerState state = app.Services.GetRequiredService<ScannerState>();
        Stopwatch clock = Stopwatch.StartNew();
        while (clock.Elapsed < TimeSpan.FromSeconds(10))
        {
            if (what(state.Current) is { } found)
                return found;
            await Task.Delay(20);
        }
        throw new TimeoutException("The scanner's state did not come to that.");
    }

    /// <summary>
    /// Starts the stand-in feed on a folder of releases, each a script that writes its version into a
    /// file beside itself when started.
    /// </summary>
    private Uri StartFeed(params string[] releases)
    {
        string folder = Directory.CreateDirectory(Path.Join(_folder, "releases")).FullName;
        foreach (string name in releases)
            File.WriteAllText(Path.Join(folder, name), $"#!/bin/sh\necho {name[9..^3]} > \"$0.started\"\n");
        return StartStandIn("release-feed", "--folder", folder);
    }

    private Uri StartReceiver(params string[] options) =>
        StartStandIn("report-receiver", ["--folder", Path.Join(_folder, "reports"), .. options]);

    /// <summary>Runs a stand-in from its bin/ beside the solution on a free port, and returns the address it prints.</summary>
    private Uri StartStandIn(string name, params string[] options)
    {
        ProcessStartInfo start = new(DevicesTests.StandInProgram(name))
        {
            RedirectStandardOutput = true,
        };
        foreach (string option in (string[])[.. options, "--port", "0"])
            start.ArgumentList.Add(option);

        Process standIn = Process.Start(start)!;
        _standIns.Add(standIn);
        TaskCompletionSource<string> firstLine = new(TaskCreationOptions.RunContinuationsAsynchronously);
        standIn.OutputDataReceived += (_, line) => firstLine.TrySetResult(line.Data ?? string.Empty);
        standIn.BeginOutputReadLine();
        Assert.True(firstLine.Task.Wait(TimeSpan.FromSeconds(20)), $"{name} did not start");
        return new Uri(firstLine.Task.Result.Split(' ').Single(word => word.StartsWith("http://", StringComparison.Ordinal)));
    }
}
