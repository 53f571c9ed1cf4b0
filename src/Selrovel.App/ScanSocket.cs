using System.Net.WebSockets;
using Selrovel.Ui.Frames;

namespace Selrovel.App;

/// <summary>
/// Sends each scan frame to the browser as it is made: /ws/scan, the telemetry channel
/// where many little messages a second are worth more than what had to wait for the
/// pass to end. Every connection is a subscriber of the one hub, so any number of
/// pages can watch without any of them costing more than the others.
/// </summary>
internal static partial class ScanSocket
{
    public const string Path = "/ws/scan";

    public static async Task HandleAsync(
        HttpContext context,
        ScanFrameHub hub,
        IHostApplicationLifetime lifetime,
        AppStopClock stopping,
        ILogger<ScanFrameHub> logger)
    {
        // A plain HTTP request to this path gets 400 rather than a socket.
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        using var socket = await context.WebSockets.AcceptWebSocketAsync();
        // Ends the connection when the client goes away or when the app begins stopping, whichever
        // comes first.
        using var ending = CancellationTokenSource.CreateLinkedTokenSource(
            context.RequestAborted, lifetime.ApplicationStopping);
        using var subscription = hub.Subscribe();
        // Sends end only when the client or the app goes: cancelling a send aborts the socket, which
        // would drop the close handshake that a page's close asks for.
        using var leaving = CancellationTokenSource.CreateLinkedTokenSource(
            context.RequestAborted, lifetime.ApplicationStopping);

        // Listening for the client is its own activity rather than part of the send,
        // so a machine whose browser runs calmly does not wait on a receive while
        // frames come in. It is what notices a close, ends the wait, and lets the
        // handler return with the socket closed the way it was asked.
        var listening = ListenAsync(socket, subscription, ending);

        try
        {
            while (!ending.IsCancellationRequested)
            {
                // Everything already buffered is sent before waiting again, so a burst goes out
                // without one wait per message.
                if (subscription.TryRead(out var message))
                {
                    await socket.SendAsync(message.Payload, message.IsText
                            ? WebSocketMessageType.Text
                            : WebSocketMessageType.Binary,
                        endOfMessage: true, leaving.Token);
                    continue;
                }
                // False means the subscription has no more messages, so the loop ends as if the
                // client had left.
                if (!await subscription.WaitAsync(ending.Token))
                {
                    break;
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (WebSocketException)
        {
        }
        finally
        {
            // Wakes the listener if the send side ended first, so awaiting it below cannot hang.
            await ending.CancelAsync();
            var close = await listening;

            // The close handshake is finished only when the page asked for it; otherwise the
            // socket is dropped as it stands.
            if (close && socket.State == WebSocketState.CloseReceived)
            {
                await socket.CloseOutputAsync(
                    WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            }
            else if (lifetime.ApplicationStopping.IsCancellationRequested)
            {
                // Abort instead of a close handshake, so shutdown does not wait on a client that
                // may never answer.
                socket.Abort();
                // Logs 0 when the stop clock has no reading.
                LogClosedOnStopping(logger, stopping.MsSinceStopping ?? 0);
            }
        }
    }

    /// <summary>Logs that the chart's socket closed after the app began stopping, and
    /// how many milliseconds that took, so a log shows whether shutdown closed the tab's
    /// sockets promptly or whether the client had to time a connection out.</summary>
    [LoggerMessage(Level = LogLevel.Information,
        Message = "The chart socket closed, {Ms} ms after the app began stopping.")]
    private static partial void LogClosedOnStopping(ILogger logger, long ms);

    /// <summary>Reads what the page sends, its plot width and whether to show the
    /// spectrum, until the socket closes or something ends the wait; the answer is
    /// whether the close was asked for, so the caller can close its side in a way the
    /// page can tell apart from a socket that simply went away.</summary>
    private static async Task<bool> ListenAsync(
        WebSocket socket, ScanFrameSubscription subscription, CancellationTokenSource ending)
    {
        // Messages are read into this buffer, so only text of at most 256 bytes that arrives in
        // one frame is parsed.
        var buffer = new byte[256];

        try
        {
            while (true)
            {
                var result = await socket.ReceiveAsync(buffer.AsMemory(), ending.Token);

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return true;
                }
                // Binary messages and parts of longer text messages are skipped without being
                // parsed.
                if (result.MessageType != WebSocketMessageType.Text || !result.EndOfMessage)
                {
                    continue;
                }
                // A message that is not a plot width is then tried as the spectrum switch;
                // anything else is ignored.
                if (ScanClientMessage.TryReadPlotWidth(buffer.AsSpan(0, result.Count), out var width))
                {
                    subscription.SetPlotWidth(width);
                    continue;
                }
                if (ScanClientMessage.TryReadSpectrum(
                    buffer.AsSpan(0, result.Count), out var show))
                {
                    subscription.SetSpectrum(show);
                }
            }
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (WebSocketException)
        {
            return false;
        }
        finally
        {
            // Whatever ended this, the send loop is waiting on the same token.
            await ending.CancelAsync();
        }
    }
}
