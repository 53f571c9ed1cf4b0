using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Selrovel.App.Diagnostics;
using Selrovel.App.Updates;

namespace Selrovel.Tests;

/// <summary>
/// Updates and problem reports: the program's <see cref="UpdateClient"/> and <see cref="ReportSender"/>
/// against the stand-in release feed and report receiver in stubs/, each run on loopback.
/// </summary>
public sealed class UpdatesTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("selrovel-updates-").FullName;
    private readonly List<Process> _standIns = [];

    public void Dispose()
    {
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
    // Running the newest: nothing to do.
    [InlineData("2026.11.0", null, false, null, null)]
    // The only newer release is past the month the licence covers.
    [InlineData("2026.8.0", "2026-09-15", false, null, "2026.11.0")]
    // No licence, no limit: the newest release.
    [InlineData("2026.5.0", null, false, "2026.11.0", null)]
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
    public async Task TheChosenReleaseIsDownloadedAndStarted()
    {
        Uri feed = StartFeed("selrovel-2026.5.0.sh", "selrovel-2026.8.0.sh");
        UpdateClient updates = new(feed, Path.Join(_folder, "downloads"), "2026.5.0");
        List<double> progress = [];

        Assert.Equal(("2026.8.0", (string?)null), await updates.CheckAsync(new DateOnly(2026, 8, 1), false, CancellationToken.None));
        await updates.DownloadAsync(new Progress(progress), CancellationToken.None);
        updates.ApplyAndRestart();

        Assert.Equal(1.0, progress[^1]);
        string downloaded = Path.Join(_folder, "downloads", "selrovel-2026.8.0.sh");
        Assert.Equal(File.ReadAllBytes(Path.Join(_folder, "releases", "selrovel-2026.8.0.sh")), File.ReadAllBytes(downloaded));
        // The release, a script here, was started: it leaves a file beside itself.
        Stopwatch clock = Stopwatch.StartNew();
        while (!File.Exists(downloaded + ".started") && clock.Elapsed < TimeSpan.FromSeconds(10))
            Thread.Sleep(20);
        Assert.Equal("2026.8.0", File.ReadAllText(downloaded + ".started").Trim());
    }

    [Fact]
    public async Task ADownloadThatIsNotTheListedFileIsRefused()
    {
        Uri feed = StartFeed("selrovel-2026.8.0.sh");
        UpdateClient updates = new(feed, Path.Join(_folder, "downloads"), "2026.5.0");
        await updates.CheckAsync(null, false, CancellationToken.None);
        // The release changes after the list was read, so its hash no longer matches.
        File.AppendAllText(Path.Join(_folder, "releases", "selrovel-2026.8.0.sh"), "echo changed\n");

        await Assert.ThrowsAsync<InvalidDataException>(() => updates.DownloadAsync(new Progress([]), CancellationToken.None));
        Assert.False(File.Exists(Path.Join(_folder, "downloads", "selrovel-2026.8.0.sh")));
        Assert.Throws<InvalidOperationException>(updates.ApplyAndRestart);
    }

    [Fact]
    public async Task ACheckWithTheFeedDownFails()
    {
        UpdateClient updates = new(new Uri($"http://127.0.0.1:{ClosedPort()}/releases"), Path.Join(_folder, "downloads"), "2026.5.0");

        await Assert.ThrowsAsync<HttpRequestException>(() => updates.CheckAsync(null, false, CancellationToken.None));
    }

    [Fact]
    public async Task AReportArrivesWholeWithItsReplyAddress()
    {
        Uri receiver = StartReceiver();
        string report = "Problem report 7QX2\r\nÄußerst wichtig: the receiver stopped.\n" + new string('x', 5000);

        await new ReportSender(receiver).SendAsync("SelrovelSDR error 7QX2", report, "selrovel-report-7QX2.txt", "buyer@example.org", CancellationToken.None);

        string kept = Assert.Single(Directory.GetFiles(Path.Join(_folder, "reports")));
        Assert.EndsWith("-selrovel-report-7QX2.txt", kept);
        Assert.Equal($"Subject: SelrovelSDR error 7QX2\nReply-To: buyer@example.org\nFile: selrovel-report-7QX2.txt\n\n{report}",
            File.ReadAllText(kept, Encoding.UTF8));
    }

    [Fact]
    public async Task ARefusedReportFailsWithTheServersReason()
    {
        Uri receiver = StartReceiver("--limit", "100");

        var refused = await Assert.ThrowsAsync<HttpRequestException>(() =>
            new ReportSender(receiver).SendAsync("SelrovelSDR error", new string('x', 500), "report.txt", null, CancellationToken.None));

        Assert.Equal(HttpStatusCode.RequestEntityTooLarge, refused.StatusCode);
        Assert.Equal("Reports are taken up to 100 bytes; this one has 500.", refused.Message);
        Assert.Empty(Directory.GetFiles(Path.Join(_folder, "reports")));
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
        DirectoryInfo? root = new(AppContext.BaseDirectory);
        while (root is not null && !File.Exists(Path.Join(root.FullName, "Selrovel.slnx")))
            root = root.Parent;
        ProcessStartInfo start = new(Path.Join(root!.FullName, "stubs", name, "bin", OperatingSystem.IsWindows() ? name + ".exe" : name))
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

    private static int ClosedPort()
    {
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Keeps every progress report, on the thread that makes it.</summary>
    private sealed class Progress(List<double> reports) : IProgress<double>
    {
        public void Report(double value) => reports.Add(value);
    }
}
