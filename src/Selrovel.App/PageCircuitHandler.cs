using Microsoft.AspNetCore.Components.Server.Circuits;

namespace Selrovel.App;

/// <summary>
/// Watches the page's connection, so that a page opened, a connection dropped
/// or returned, and a page closed are dated by one clock: the seconds since the
/// app started.
/// </summary>
/// <remarks>
/// The counting is <see cref="PageWatch"/>'s; this reports it. A connection
/// that comes up again on the same circuit is logged as come back. Once the app
/// has begun stopping, a connection going down and a circuit closing are dated
/// from that moment instead, so a teardown at shutdown can be told from a page
/// closed while the app runs.
/// </remarks>
internal sealed partial class PageCircuitHandler(
    PageWatch pages,
    AppStopClock stopping,
    ILogger<PageCircuitHandler> logger) : CircuitHandler
{
    /// <summary>
    /// Whether this circuit's connection is counted open with PageWatch. Each PageOpened is matched
    /// by exactly one PageClosed, made through Down.
    /// </summary>
    bool _up;
    /// <summary>
    /// Set on the first connection up and never cleared, so only later ups are logged as come back.
    /// </summary>
    bool _wasUp;

    /// <summary>
    /// Invariant, so a session's trace read afterwards does not change with the
    /// machine's culture.
    /// </summary>
    string Since => pages.SinceStart.TotalSeconds.ToString("0.0",
        System.Globalization.CultureInfo.InvariantCulture);

    [LoggerMessage(LogLevel.Information,
        "A page opened, {Seconds} s after the start.")]
    private static partial void LogOpened(ILogger logger, string seconds);

    [LoggerMessage(LogLevel.Information,
        "A page's connection went down, {Seconds} s after the start.")]
    private static partial void LogDown(ILogger logger, string seconds);

    [LoggerMessage(LogLevel.Information,
        "A page's connection came back, {Seconds} s after the start.")]
    private static partial void LogBack(ILogger logger, string seconds);

    [LoggerMessage(LogLevel.Information,
        "A page closed, {Seconds} s after the start.")]
    private static partial void LogClosed(ILogger logger, string seconds);

    [LoggerMessage(LogLevel.Information,
        "A page's connection went down, {Ms} ms after the app began stopping.")]
    private static partial void LogDownOnStopping(ILogger logger, long ms);

    [LoggerMessage(LogLevel.Information,
        "A page's circuit closed, {Ms} ms after the app began stopping.")]
    private static partial void LogClosedOnStopping(ILogger logger, long ms);

    public override Task OnCircuitOpenedAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        // Only logged here; the count moves when the connection comes up, not when the circuit
        // opens.
        LogOpened(logger, Since);
        return Task.CompletedTask;
    }

    public override Task OnConnectionUpAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        // A second up with no down in between is ignored, so PageOpened is never called twice in a
        // row.
        if (!_up)
        {
            if (_wasUp)
            {
                LogBack(logger, Since);
            }
            _up = true;
            _wasUp = true;
            pages.PageOpened();
        }
        return Task.CompletedTask;
    }

    public override Task OnConnectionDownAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        // MsSinceStopping has a value only once the app has begun stopping; before that, the time
        // since start is logged.
        if (stopping.MsSinceStopping is { } ms)
        {
            LogDownOnStopping(logger, ms);
        }
        else
        {
            LogDown(logger, Since);
        }
        Down();
        return Task.CompletedTask;
    }

    public override Task OnCircuitClosedAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        if (stopping.MsSinceStopping is { } ms)
        {
            LogClosedOnStopping(logger, ms);
        }
        else
        {
            LogClosed(logger, Since);
        }
        // The connection may already have gone down, and Down then does nothing, so a close after
        // a drop counts the page closed once.
        Down();
        return Task.CompletedTask;
    }

    void Down()
    {
        if (_up)
        {
            _up = false;
            pages.PageClosed();
        }
    }
}
