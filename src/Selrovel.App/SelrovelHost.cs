using Selrovel.App.Components;
using Selrovel.App.Diagnostics;
using Selrovel.Data;
using Selrovel.Ui;
using Selrovel.Ui.Frames;
using Selrovel.Ui.Resources;
using Selrovel.Ui.State;
using Microsoft.AspNetCore.Builder;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;

namespace Selrovel.App;

/// <summary>Builds the Blazor Server host that serves the workbench for one SDR.</summary>
public static class SelrovelHost
{
    /// <summary>
    /// Builds the host. Tests pass <paramref name="time"/> and a <paramref name="scanner"/> of
    /// their own.
    /// </summary>
    public static WebApplication Create(string[] args, int port = 0, string? token = null,
        ScannerHostOptions? scanner = null, string? databasePath = null, bool pseudoLocale = false,
        FileLog? fileLog = null, TimeProvider? time = null)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ApplicationName = typeof(SelrovelHost).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory,
        });
        // Loopback only, so nothing off this computer reaches the port; port 0 lets the system
        // pick a free one, which LaunchUrl later reads back from the host's addresses.
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(System.Net.IPAddress.Loopback, port));
        builder.WebHost.UseStaticWebAssets();
        // The circuit's unhandled exceptions pass through the logger, so the provider is the
        // one place that sees them all.
        var watch = new PageErrorWatch();
        // Added before the file log so every page error is seen whether or not a log file was
        // given.
        builder.Logging.AddProvider(watch);
        if (fileLog is not null)
        {
            builder.Logging.AddProvider(fileLog);
            // Framework events, not blocks: per-circuit churn would bury what the trace is for.
            builder.Logging.AddFilter<FileLog>("Microsoft", LogLevel.Warning);
            builder.Logging.AddFilter<FileLog>("System", LogLevel.Warning);
            // Startup and shutdown marks, which nothing includes by accident.
            builder.Logging.AddFilter<FileLog>("Microsoft.Hosting.Lifetime", LogLevel.Information);
        }
        builder.Services.AddRazorComponents().AddInteractiveServerComponents();
        builder.Services.AddSelrovelUi();
        if (pseudoLocale) // a development aid; PseudoStringLocalizer holds the policy
            builder.Services.AddSingleton<IStringLocalizer<UiText>>(services => new PseudoStringLocalizer(
                new StringLocalizer<UiText>(services.GetRequiredService<IStringLocalizerFactory>())));
        builder.Services.AddSingleton(new LocalAccess(token));
        // A failed open does not stop startup: the host runs without a store and ScannerHost is
        // told storage is unavailable.
        ChannelStore? store = OpenStore(databasePath, out var storageUnavailable);
        if (store is not null)
            builder.Services.AddSingleton(_ => store);
        // The host's clock; tests pass their own.
        builder.Services.AddSingleton(time ?? TimeProvider.System);
        builder.Services.AddSingleton<PageWatch>(services => new PageWatch(services.GetRequiredService<TimeProvider>()));
        // Shared between the host and the pages: when the host began to go down, so a page
        // can tell why its connection dropped.
        builder.Services.AddSingleton<AppStopClock>();
        builder.Services.AddScoped<Microsoft.AspNetCore.Components.Server.Circuits.CircuitHandler, PageCircuitHandler>();
        // Host.StopAsync runs under this timeout.
        builder.Services.Configure<Microsoft.Extensions.Hosting.HostOptions>(o => o.ShutdownTimeout = TimeSpan.FromSeconds(10));
        builder.Services.AddSingleton(scanner ?? new ScannerHostOptions());
        // The options are copied with the app-bound delegates filled in, so a caller's options
        // never need a lifetime or window of their own.
        builder.Services.AddSingleton(services => new ScannerHost(
            services.GetRequiredService<ScannerHostOptions>() with
            {
                SavedChannelsBandName = services.GetRequiredService<IStringLocalizer<UiText>>()["Bands_Saved"],
                StopApp = services.GetRequiredService<IHostApplicationLifetime>().StopApplication,
                InWindow = () => services.GetRequiredService<ShownIn>().Window,
            },
            services.GetRequiredService<ScannerState>(), services.GetRequiredService<ScanFrameHub>(),
            services.GetService<ChannelStore>(), services.GetRequiredService<TimeProvider>(),
            services.GetRequiredService<ILogger<ScannerHost>>()) { StorageUnavailable = storageUnavailable });
        // Both registrations resolve the same singleton, so the control interface and the hosted
        // service share one scanner.
        builder.Services.AddSingleton<IScannerControl>(services => services.GetRequiredService<ScannerHost>());
        builder.Services.AddHostedService(services => services.GetRequiredService<ScannerHost>());

        WebApplication app = builder.Build();
        var host = app.Services.GetRequiredService<ScannerHost>();
        // Wired after Build because the provider exists before the host it reports to.
        watch.Report = host.ReportPageError;
        ScannerState state = app.Services.GetRequiredService<ScannerState>();
        // These run in registration order when stopping begins: the state closes before the host
        // is told and before the stop time is recorded.
        app.Lifetime.ApplicationStopping.Register(state.Close);
        app.Lifetime.ApplicationStopping.Register(host.AppStopping);
        app.Lifetime.ApplicationStopping.Register(app.Services.GetRequiredService<AppStopClock>().Stopping);
        // Resolving it here creates the watch now, so the first page's open is counted rather than
        // missed by a lazily built singleton.
        app.Services.GetRequiredService<PageWatch>(); // start watching before any page connects
        // Access is checked first, so every later middleware, socket and endpoint only sees
        // requests from this user.
        app.UseMiddleware<LocalAccessMiddleware>();
        app.UseMiddleware<StoppingGateMiddleware>();
        app.UseWebSockets();
        app.UseAntiforgery(); // only meaningful next to a form; here it just mints the cookie
        app.MapStaticAssets();
        app.Map(ScanSocket.Path, ScanSocket.HandleAsync);
        app.MapGet("/activity.csv", ActivityExport.HandleAsync);
        app.MapGet(ChannelListExport.Path, ChannelListExport.HandleAsync);
        app.MapGet(ChannelListExport.TemplatePath, ChannelListExport.HandleTemplateAsync);
        Control.Map(app);
        app.MapRazorComponents<AppRoot>().AddInteractiveServerRenderMode().AddAdditionalAssemblies(typeof(Selrovel.Ui.Pages.Home).Assembly);
        return app;
    }

    /// <summary>The database in the data folder, or in the per-user fallback when none is given.</summary>
    public static string DatabasePath(string? dataFolder) =>
        string.IsNullOrWhiteSpace(dataFolder)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelrovelSDR", "selrovel.db")
            : Path.Combine(dataFolder, "selrovel.db");

    /// <summary>Standard Windows location for recordings; falls back if the folder is unavailable.</summary>
    public static string RecordingsPath(string? dataFolder) =>
        string.IsNullOrWhiteSpace(dataFolder)
            ? (Environment.GetFolderPath(Environment.SpecialFolder.MyMusic) is { Length: > 0 } music
                ? Path.Combine(music, "SelrovelSDR")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "SelrovelSDR Recordings"))
            : Path.Combine(dataFolder, "Recordings");

    /// <summary>Diagnostic logs live beside the database, so they follow a redirected data folder like the rest of the user's data.</summary>
    public static string LogsPath(string? dataFolder) =>
        Path.Combine(Path.GetDirectoryName(DatabasePath(dataFolder))!, "Logs");

    /// <summary>Scan reports, beside the logs for the same reason.</summary>
    public static string ReportsPath(string? dataFolder) =>
        Path.Combine(Path.GetDirectoryName(DatabasePath(dataFolder))!, "Reports");

    /// <summary>Offline speech models.</summary>
    public static string ModelsPath(string? dataFolder) =>
        string.IsNullOrWhiteSpace(dataFolder)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelrovelSDR", "Models")
            : Path.Combine(dataFolder, "Models");

    /// <summary>Curated channel lists that ship with the app; beside the models.</summary>
    public static string LibrariesPath(string? dataFolder) =>
        string.IsNullOrWhiteSpace(dataFolder)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelrovelSDR", "Libraries")
            : Path.Combine(dataFolder, "Libraries");

    /// <summary>Where a radio program the application launches itself lives.</summary>
    public static string ProgramsPath(string? dataFolder) =>
        string.IsNullOrWhiteSpace(dataFolder)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SelrovelSDR", "rtl_tcp")
            : Path.Combine(dataFolder, "rtl_tcp");

    /// <summary>Opens the channel store at <paramref name="path"/>, creating its folder first.</summary>
    /// <param name="unavailable">True when storage could not be opened; false when there is no path.</param>
    private static ChannelStore? OpenStore(string? path, out bool unavailable)
    {
        unavailable = false;
        // No path means storage was not asked for, which is not the same as unavailable.
        if (path is null)
            return null;
        try
        {
            var folder = Path.GetDirectoryName(path);
            // A bare file name has no folder part, so there is nothing to create.
            if (folder is { Length: > 0 })
                Directory.CreateDirectory(folder);
            return ChannelStore.Open(path);
        }
        catch (Exception e) when (e is SqliteException or IOException or UnauthorizedAccessException)
        {
            unavailable = true;
            return null;
        }
    }

    /// <summary>The address a browser should open: the host's first address, carrying the access token.</summary>
    public static Uri LaunchUrl(WebApplication app)
    {
        ArgumentNullException.ThrowIfNull(app);
        var access = app.Services.GetRequiredService<LocalAccess>();
        // The token is escaped so the query string stays intact whatever token a caller supplied.
        return new Uri(new Uri(app.Urls.First()),
            "/?token=" + Uri.EscapeDataString(access.Token));
    }
}
