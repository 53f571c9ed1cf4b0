namespace Selrovel.Devices.RtlSdr;

/// <summary>How a connection to an rtl_tcp server is made and read.</summary>
public sealed record RtlTcpOptions
{
    /// <summary>How long connecting and the server's greeting may take together.</summary>
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>How long a read waits for samples before the stream counts as dropped.</summary>
    public TimeSpan ReadTimeout { get; init; } = TimeSpan.FromSeconds(5);

    /// <summary>The connection's receive buffer, in bytes; null leaves the system's own, which grows as it needs on Linux and macOS.</summary>
    public int? ReceiveBufferBytes { get; init; }

    /// <summary>
    /// The options for this platform: Windows gives a connection a fixed receive buffer of 64 KB (a few
    /// milliseconds of samples) unless asked for more, so there about a second's worth at the highest rate is
    /// asked for; elsewhere the buffer grows by itself.
    /// </summary>
    public static RtlTcpOptions For(bool onWindows) => onWindows ? new() { ReceiveBufferBytes = 8 << 20 } : new();
}
