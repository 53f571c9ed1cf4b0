using System.Net.Sockets;

namespace Selrovel.Devices;

/// <summary>
/// Asks whether a host:port serves the rtl_tcp protocol. The answer is only known by
/// asking: the same port may host something else entirely. A failed probe says <i>not a server</i>.
/// </summary>
public static class RtlTcpProbe
{
    /// <summary>The synchronous wrapper around <see cref="IsServerAsync"/>, on the system clock.</summary>
    public static bool IsServer(string host, int port, TimeSpan patience, CancellationToken cancel = default) =>
        IsServerAsync(host, port, patience, TimeProvider.System, cancel).GetAwaiter().GetResult();

    /// <summary>True only after receiving rtl_tcp's twelve-byte banner within <paramref name="patience"/>,
    /// measured on the caller's clock.</summary>
    public static async Task<bool> IsServerAsync(string host, int port, TimeSpan patience, TimeProvider time, CancellationToken cancel = default)
    {
        ArgumentNullException.ThrowIfNull(time);
        using var client = new TcpClient { NoDelay = true };
        try
        {
            // Patience runs on the given TimeProvider, so a fake clock can expire it. It bounds
            // the connect and the banner read together, not each one separately.
            using var patient = new CancellationTokenSource(patience, time);
            using var waiting = CancellationTokenSource.CreateLinkedTokenSource(cancel, patient.Token);
            await client.ConnectAsync(host, port, waiting.Token).ConfigureAwait(false);
            byte[] greeting = new byte[12];
            await client.GetStream().ReadExactlyAsync(greeting, waiting.Token).ConfigureAwait(false);
            // Only four of the twelve bytes are compared. Reading all twelve makes a shorter reply
            // fail with EndOfStreamException, which is an IOException.
            return greeting.AsSpan(0, 4).SequenceEqual("RTL0"u8);
        }
        // A refused, silent or short-answering peer is no server.
        catch (Exception e) when (e is OperationCanceledException or SocketException or IOException)
        {
            // The caller's own cancellation also ends up here and returns false instead of
            // throwing.
            return false;
        }
    }
}
