/*
 * Starts the program's real web host over a temporary folder and drives it over HTTP and
 * WebSocket, then checks separate pieces the host uses: receiver arguments, simulation switches,
 * region channels, the file log, the transcription worker and the model store. The nested Host
 * builds the app with one fixed Token, opens it, and hands out a client whose requests carry that
 * token's cookie only when asked. Each web test builds its own Host and disposes it at the end,
 * which stops the app before its folder is deleted.
 */
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Selrovel.App;
using Selrovel.App.Diagnostics;
using Selrovel.Data;
using Selrovel.Engine;
using Selrovel.Licensing;
using Selrovel.Simulation;
using Selrovel.Transcription;
using Selrovel.Ui.State;

namespace Selrovel.Tests;

public sealed class AppTests
{
    /// <summary>
    /// The token given to SelrovelHost.Create; the cookie and the ?token= query both carry it.
    /// </summary>
    private const string Token = "0123456789abcdef0123456789abcdef";

    /// <summary>The web host as the program builds it, on port 0 over a folder of its own, started.</summary>
    internal sealed class Host : IAsyncDisposable
    {
        /// <summary>
        /// Private so a Host exists only after StartAsync has started the app, when app.Urls gives
        /// the address it listens on.
        /// </summary>
        private Host(WebApplication app, string folder)
        {
            App = app;
            Folder = folder;
            Base = new Uri(app.Urls.First());
            // Redirects are not followed, so a test sees the 302 itself; cookies are not kept, so
            // a Set-Cookie from one response never rides along on the next and only withCookie
            // decides.
            Client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false }) { BaseAddress = Base };
        }

        public WebApplication App { get; }
        public string Folder { get; }
        public Uri Base { get; }
        public HttpClient Client { get; }
        /// <summary>
        /// The cookie name holds the port: on port 5123 it reads selrovel_session_5123= followed by
        /// Token.
        /// </summary>
        public string Cookie => $"selrovel_session_{Base.Port}={Token}";

        /// <summary>Starts a host; <paramref name="fill"/> writes to its store before it opens.</summary>
        public static async Task<Host> StartAsync(ScannerHostOptions? options = null, Action<ChannelStore>? fill = null)
        {
            // A folder per host keeps each test's database apart from the others'.
            var folder = Directory.CreateTempSubdirectory("selrovel-app-").FullName;
            var database = SelrovelHost.DatabasePath(folder);
            // The using block closes the store before Create opens the same database file.
            if (fill is not null)
                using (var store = ChannelStore.Open(database))
                    fill(store);
            // No arguments, port 0 and by default a single receiver.
            var app = SelrovelHost.Create([], 0, Token, options ?? new ScannerHostOptions { ReceiverCount = 1 }, database);
            await app.StartAsync();
            return new Host(app, folder);
        }

        /// <summary>
        /// Setting host replaces the Host header, so a request can name another host while still
        /// reaching this port.
        /// </summary>
        public Task<HttpResponseMessage> GetAsync(string path, bool withCookie = true, string? origin = null, string? host = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Get, path);
            if (withCookie) request.Headers.Add("Cookie", Cookie);
            if (origin is not null) request.Headers.Add("Origin", origin);
            if (host is not null) request.Headers.Host = host;
            return Client.SendAsync(request);
        }

        /// <summary>
        /// The client goes first and the app is stopped and disposed before its folder is deleted;
        /// an IOException from the delete is swallowed so leftover files cannot fail a test.
        /// </summary>
        public async ValueTask DisposeAsync()
        {
            Client.Dispose();
            await App.StopAsync();
            await App.DisposeAsync();
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }
    }

    [Fact]
    public async Task PageAndSocketRefuseWithoutTheTokenAndAcceptItsCookie()
    {
        await using var host = await Host.StartAsync();

        // Without the cookie the page answers 401 with the plain Access_Refused text.
        var refused = await host.GetAsync("/", withCookie: false);
        Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        Assert.Equal(UiTexts.Plain()["Access_Refused"].Value, await refused.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.GetAsync("/?token=wrong", withCookie: false)).StatusCode);
        // The cookie does not help a request from another site or under another host name.
        Assert.Equal(HttpStatusCode.Forbidden, (await host.GetAsync("/", origin: "http://evil.example")).StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, (await host.GetAsync("/", host: $"rebound.example:{host.Base.Port}")).StatusCode);

        // The right token in the query is answered with a redirect to a bare "/" and a Set-Cookie
        // that begins with this host's cookie.
        var admitted = await host.GetAsync("/?token=" + Token, withCookie: false);
        Assert.Equal(HttpStatusCode.Redirect, admitted.StatusCode);
        Assert.Equal("/", admitted.Headers.Location!.ToString());
        Assert.Contains(admitted.Headers.GetValues("Set-Cookie"), cookie => cookie.StartsWith(host.Cookie, StringComparison.Ordinal));

        var page = await host.GetAsync("/");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        var html = await page.Content.ReadAsStringAsync();
        Assert.Contains("_framework/blazor.web.js", html);
        Assert.Contains("_content/MudBlazor/MudBlazor.min.css", html);

        // CollectHttpResponseDetails keeps the handshake's status after ConnectAsync throws, so
        // the 401 can be checked.
        using var stranger = new ClientWebSocket();
        stranger.Options.CollectHttpResponseDetails = true;
        await Assert.ThrowsAsync<WebSocketException>(() =>
            stranger.ConnectAsync(new Uri($"ws://127.0.0.1:{host.Base.Port}/ws/scan"), CancellationToken.None));
        Assert.Equal(HttpStatusCode.Unauthorized, stranger.HttpStatusCode);
    }

    [Fact]
    public async Task ScanSocketSendsTheLayoutThenMeasurementsOfTheSimulatorsScan()
    {
        await using var host = await Host.StartAsync();
        using var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Cookie", host.Cookie);
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{host.Base.Port}/ws/scan"), timeout.Token);
        // The scanner is started only once the socket is open; the first message is then expected
        // to be the layout as text.
        host.App.Services.GetRequiredService<IScannerControl>().Start();

        // Each receive reads up to 1 MiB; only a binary message's first byte is looked at, so a
        // message need not arrive whole.
        var buffer = new byte[1 << 20];
        var first = await socket.ReceiveAsync(buffer, timeout.Token);
        Assert.Equal(WebSocketMessageType.Text, first.MessageType);
        Assert.Contains("\"type\":\"layout\"", Encoding.UTF8.GetString(buffer, 0, first.Count));
        WebSocketReceiveResult next;
        // Text messages and binary ones of other kinds are skipped until a measurement comes; if
        // none does within 30 seconds the token cancels the receive and the test fails.
        do
        {
            next = await socket.ReceiveAsync(buffer, timeout.Token);
        }
        while (next.MessageType != WebSocketMessageType.Binary || buffer[0] != 1); // 1: a measurement frame
        await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, timeout.Token);
        Assert.Equal(WebSocketState.Closed, socket.State);
    }

    [Fact]
    public async Task ChannelListsAreWrittenAsCsvWithTheirBom()
    {
        // One channel whose name holds a comma, to see how the CSV quotes it.
        await using var host = await Host.StartAsync(fill: store =>
            store.Save(new StoredChannel(145_500_000, "Calling, 2 m", 12_500, Modulation.Nfm, ["club"])));

        var template = await host.GetAsync("/channels-template.csv");
        Assert.Equal("text/csv; charset=utf-8", template.Content.Headers.ContentType!.ToString());
        var bytes = await template.Content.ReadAsByteArrayAsync();
        // The first three bytes are the UTF-8 byte order mark; what follows must equal the
        // template exactly.
        Assert.Equal(Encoding.UTF8.GetPreamble(), bytes[..3]);
        Assert.Equal(ChannelListCsv.Template(), Encoding.UTF8.GetString(bytes[3..]));

        var list = await host.GetAsync("/channels.csv");
        Assert.Equal("no-store", list.Headers.CacheControl!.ToString());
        Assert.StartsWith("attachment; filename=\"selrovel-channels-", list.Content.Headers.ContentDisposition!.ToString());
        // The mark is trimmed before the text is split on CRLF.
        var lines = (await list.Content.ReadAsStringAsync()).TrimStart('\uFEFF').Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(ChannelListCsv.Header, lines[0]);
        Assert.Contains(lines, line => line.StartsWith("145500000,\"Calling, 2 m\",12500,", StringComparison.Ordinal));
        Assert.Equal(HttpStatusCode.Unauthorized, (await host.GetAsync("/channels.csv", withCookie: false)).StatusCode);
    }

    [Fact]
    public async Task ActivityCsvIsRefusedWithoutFull()
    {
        // No licence key ships, so the program runs as Lite and the activity export stays closed.
        await using var lite = await Host.StartAsync();
        // The request carries the cookie, so the refusal comes as 403 rather than 401.
        Assert.Equal(HttpStatusCode.Forbidden, (await lite.GetAsync("/activity.csv?stretch=custom&from=2026-03-14T00:00&to=2026-03-15T00:00")).StatusCode);
    }

    [Fact]
    public void TheStartRefusesBadArgumentsWithExitCodeTwo()
    {
        // The entry point is called through reflection with the argument array as its single
        // parameter; an unreadable address ends it with 2.
        var start = typeof(SelrovelHost).Assembly.EntryPoint!;
        var code = (int)start.Invoke(null, [new[] { "--rtl-tcp", "nowhere:0" }])!;
        Assert.Equal(2, code);
    }

    [Theory]
    [InlineData(new[] { "--rtl-tcp", "1234", "--other", "x", "--rtl-tcp", "radio.lan:1235" }, "127.0.0.1:1234 radio.lan:1235", "", null)]
    [InlineData(new[] { "--iq-file", "a.wav", "--iq-file", "b.wav" }, "", "a.wav b.wav", null)]
    [InlineData(new[] { "--rtl-tcp", "host:65536" }, "", "", "--rtl-tcp: \"host:65536\" is not an address.")]
    [InlineData(new[] { "--rtl-tcp", "1234", "--rtl-tcp" }, "", "", "--rtl-tcp: An address is missing.")]
    [InlineData(new[] { "--rtl-tcp", "--iq-file", "a.wav" }, "", "", "--rtl-tcp: \"--iq-file\" is not an address.")]
    [InlineData(new[] { "--iq-file", "--rtl-tcp", "1234" }, "", "", "--iq-file: the file is missing.")]
    public void ReceiverArgumentsReadEndpointsAndFilesOrRefuseAll(string[] args, string endpoints, string files, string? refused)
    {
        var read = ReceiverArguments.Parse(args);
        // An error appears exactly when one is expected; with none, both sides of StartsWith are
        // empty and it passes.
        Assert.Equal(refused is not null, read.Error is not null);
        Assert.StartsWith(refused ?? "", read.Error ?? "");
        Assert.Equal(endpoints, string.Join(' ', read.Endpoints.Select(e => $"{e.Host}:{e.Port}")));
        Assert.Equal(files, string.Join(' ', read.IqFiles));
    }

    [Fact]
    public void SimulationSwitchesSetTheFaultOrTheDigitalScene()
    {
        var plain = new ScannerHostOptions();
        // With no simulation switch the same options object comes back and no error is given.
        Assert.Same(plain, SimulatedFaults.Apply(plain, ["--rtl-tcp", "1234"], out var none));
        Assert.Null(none);
        // Naming stall and then drops still yields one fault, and it is the stall.
        Assert.IsType<StallFault>(Assert.Single(SimulatedFaults.Apply(plain, ["--simulate-fault", "stall", "--simulate-fault", "drops"], out _)!.Faults));
        // An unknown fault name and a switch without a value both give null options and the same
        // error.
        Assert.Null(SimulatedFaults.Apply(plain, ["--simulate-fault", "melt"], out var unknown));
        Assert.NotNull(unknown);
        Assert.Null(SimulatedFaults.Apply(plain, ["--simulate-fault"], out var missing));
        Assert.Equal(unknown, missing);

        // The digital switch takes the demo scene, with as many emitters as it has, a TETRA
        // emitter among them.
        var digital = SimulatedDigital.Apply(plain, ["--simulate-digital"], out _);
        Assert.Equal(DigitalDemo.Scene.Emitters.Count, digital.Scene!.Emitters.Count);
        Assert.Contains(digital.Scene.Emitters, emitter => emitter is TetraEmitter);
    }

    [Fact]
    public void TheSimplexMarineChannelsAreOnTheShipsOwnFrequency()
    {
        // Channels 70, 75 and 76 have no coast side (ITU RR Appendix 18); 20 is duplex.
        var marine = Regions.Europe.Channels.Where(c => c.RangeName == "Marine VHF").ToDictionary(c => c.Name!, c => c.FrequencyHz);
        // The first three are single simplex frequencies; channel 20 is expected at its 161.6 MHz
        // side.
        Assert.Equal([156_525_000L, 156_775_000, 156_825_000, 161_600_000],
            [marine["Marine 70"], marine["Marine 75"], marine["Marine 76"], marine["Marine 20"]]);
    }

    [Fact]
    public void FileLogGivesTheDaysLastLinesAndCountsItsErrorsAcrossARestart()
    {
        var folder = Directory.CreateTempSubdirectory("selrovel-logs-").FullName;
        try
        {
            using (var log = new FileLog(folder))
            {
                var logger = log.CreateLogger("Test");
                logger.LogInformation("one");
                logger.LogError(new InvalidOperationException("boom"), "two");
                logger.LogWarning("three");
                // After an information, an error and a warning, one error is counted; the critical
                // line later raises it to 2.
                Assert.Equal(1, log.ErrorsToday());
                // The last two lines are the error's exception text and then the warning, the
                // exception text standing on its own line.
                var last = log.LogLines(2);
                Assert.StartsWith("System.InvalidOperationException: boom", last[0]);
                Assert.EndsWith(" [Warning] Test: three", last[1]);
            }
            // A new log over the same folder counts the error already written to today's file.
            using var again = new FileLog(folder);
            Assert.Equal(1, again.ErrorsToday());
            again.CreateLogger("Test").LogCritical("four");
            Assert.Equal(2, again.ErrorsToday());
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    private sealed class Echo : ITranscriber
    {
        /// <summary>
        /// Gives the sample count followed by the language, so "2:5fi" means key 2, five samples,
        /// "fi"; a null language leaves only the count.
        /// </summary>
        public string Transcribe(ReadOnlySpan<float> audio16kHz, string language) => $"{audio16kHz.Length}{language}";
    }

    [Fact]
    public void TranscriptionWorkerTakesStretchesInOrderAndLeavesBehindWhatDoesNotFit()
    {
        // realTime false and at most two stretches waiting, so a third one does not fit.
        using var worker = new TranscriptionWorker(new Echo(), realTime: false, maxWaiting: 2);
        List<string> said = [];
        List<long> left = [];
        worker.Transcribed += (key, text) => said.Add($"{key}:{text}");
        worker.LeftBehind += left.Add;
        worker.Enqueue(1, new float[3], null);
        worker.Enqueue(2, new float[5], "fi");
        worker.Enqueue(3, new float[7], null);
        // Nothing is transcribed until Flush.
        Assert.Empty(said);
        worker.Flush();
        // Flush transcribes keys 1 and 2 in the order given, and key 3 is reported through
        // LeftBehind instead.
        Assert.Equal(["1:3", "2:5fi"], said);
        Assert.Equal([3L], left);
    }

    [Fact]
    public void AModelThatDoesNotLoadMakesTranscriptionUnavailable()
    {
        var file = Path.GetTempFileName();
        File.WriteAllText(file, "not a model");
        try
        {
            // A file of plain text given as a model makes the constructor throw
            // TranscriptionUnavailableException.
            Assert.Throws<TranscriptionUnavailableException>(() => new WhisperTranscriber(file));
        }
        finally
        {
            File.Delete(file);
        }
    }

    /// <summary>
    /// Answers every request with 200 and the same body, so downloads never leave the test.
    /// </summary>
    private sealed class Canned(byte[] body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(body) });
    }

    [Fact]
    public async Task ModelStoreKeepsADownloadOnlyWhenItsHashMatches()
    {
        var folder = Directory.CreateTempSubdirectory("selrovel-models-").FullName;
        try
        {
            var body = Encoding.ASCII.GetBytes("model bytes");
            var store = new ModelStore(folder, new HttpClient(new Canned(body)));
            // The good model's hash is the lowercase hex SHA-1 of the body; the bad one copies it
            // with another file name and forty zeros.
            var good = new WhisperModel("t", body.Length, "t.bin", "http://127.0.0.1/t.bin", Convert.ToHexStringLower(SHA1.HashData(body)));
            var bad = good with { FileName = "u.bin", Sha1 = new string('0', 40) };
            // The bad download is reported as HashMismatch and is not kept.
            Assert.Equal(ModelDownload.HashMismatch, await store.DownloadAsync(bad, new Progress<double>(), CancellationToken.None));
            Assert.False(store.IsDownloaded(bad));
            Assert.Equal(ModelDownload.Downloaded, await store.DownloadAsync(good, new Progress<double>(), CancellationToken.None));
            Assert.Equal(body, File.ReadAllBytes(store.PathOf(good)));
            // Only t.bin is left in the folder, so the refused download leaves no file behind.
            Assert.Equal(["t.bin"], Directory.GetFiles(folder).Select(Path.GetFileName));
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }
}
