using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Selrovel.App;

/// <summary>When the host began to stop, so a page or socket that drops can tell whether stopping was why.</summary>
public sealed class AppStopClock(TimeProvider time)
{
    private long? _stoppedAt;

    /// <summary>The host has begun to stop; only the first call counts.</summary>
    public void Stopping() => _stoppedAt ??= time.GetTimestamp();

    /// <summary>Milliseconds since the host began to stop; null while it runs.</summary>
    public long? MsSinceStopping => _stoppedAt is { } at ? (long)time.GetElapsedTime(at).TotalMilliseconds : null;
}

/// <summary>Once the host is stopping, answers every new request with 503, so no page reconnects to a host on its way down.</summary>
internal sealed class StoppingGateMiddleware(RequestDelegate next, IHostApplicationLifetime lifetime)
{
    public Task InvokeAsync(HttpContext context)
    {
        if (!lifetime.ApplicationStopping.IsCancellationRequested)
            return next(context);
        context.Response.StatusCode = StatusCodes.Status503ServiceUnavailable;
        return Task.CompletedTask;
    }
}

/// <summary>
/// Hands the exceptions a page's circuit logs (an unhandled error while rendering or handling an
/// event) to <see cref="Report"/>, which offers them as a problem report.
/// </summary>
public sealed class PageErrorWatch : ILoggerProvider
{
    /// <summary>Where a page's exception goes; nothing until the host is built.</summary>
    public Action<Exception>? Report { get; set; }

    public ILogger CreateLogger(string categoryName) =>
        categoryName.StartsWith("Microsoft.AspNetCore.Components", StringComparison.Ordinal)
            ? new Watcher(this)
            : Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;

    public void Dispose()
    {
    }

    private sealed class Watcher(PageErrorWatch watch) : ILogger
    {
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= LogLevel.Error;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception,
            Func<TState, Exception?, string> formatter)
        {
            if (IsEnabled(logLevel) && exception is not null)
                watch.Report?.Invoke(exception);
        }
    }
}

/// <summary>The host's control endpoints.</summary>
internal static class Control
{
    /// <summary>Maps none: no page, script or program in the product calls one.</summary>
    public static void Map(WebApplication app)
    {
    }
}
