using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Selrovel.Devices;

namespace Selrovel.App;

/// <summary>
/// Where to take SDR from, read from the arguments the app was started with.
/// </summary>
public sealed record ReceiverArguments(IReadOnlyList<RtlTcpEndpoint> Endpoints, string? Error)
{
    const string Option = "--rtl-tcp";
    // a recording instead of a dongle
    const string IqOption = "--iq-file";

    /// <summary>
    /// The recordings to put back through the decoder, in the order given.
    /// </summary>
    public IReadOnlyList<string> IqFiles { get; init; } = [];

    const string Usage =
        $"""
        Use {Option} once for each dongle, with the address of its rtl_tcp server, for example:
          {Option} 127.0.0.1:1234 {Option} 127.0.0.1:1235
        A port alone ({Option} 1234) means this computer.
        """;

    /// <summary>
    /// No SDR, no complaint. Asking for SDR with an address this cannot make
    /// sense of, or for a recording without naming it, is a mistake worth
    /// saying out loud.
    /// </summary>
    public static ReceiverArguments Parse(IReadOnlyList<string> args)
    {
        ArgumentNullException.ThrowIfNull(args);
        var endpoints = new List<RtlTcpEndpoint>();
        var iqFiles = new List<string>();
        for (var i = 0; i < args.Count; i++)
        {
            if (args[i] == IqOption)
            {
                // A following argument starting with -- is taken as the next option, not a file
                // name, and the file is reported missing.
                if (i + 1 >= args.Count || args[i + 1].StartsWith("--", StringComparison.Ordinal))
                {
                    // Any mistake returns at once with no endpoints and no files, dropping
                    // whatever was read before it.
                    return new ReceiverArguments([],
                        $"{IqOption}: the file is missing. For example: {IqOption} \"09-30-05_145493750Hz_2400000sps_IQ.wav\"");
                }
                iqFiles.Add(args[++i]);
                continue;
            }
            // Arguments that are neither option are passed over, so others meant for the app do
            // not stop the reading.
            if (args[i] != Option)
            {
                continue;
            }
            // The value is the next argument; with none, i passes the end and the address is missing.
            if (++i >= args.Count || !TryParseEndpoint(args[i], out var endpoint))
            {
                var what = i < args.Count ? $"\"{args[i]}\" is not an address. " : "An address is missing. ";
                return new ReceiverArguments([], $"{Option}: {what}{Usage}");
            }
            endpoints.Add(endpoint);
        }
        // A null Error means the arguments were read; an empty Endpoints here means no SDR was
        // asked for.
        return new ReceiverArguments(endpoints, null) { IqFiles = iqFiles };
    }

    /// <summary>
    /// Why <paramref name="path"/> is not a recording this program can play,
    /// or <c>null</c> when it is.
    /// </summary>
    /// <remarks>
    /// The file is opened as an <see cref="IqFileReceiver"/> and let go of
    /// again at once.
    /// </remarks>
    public static string? IqFileProblem(string path)
    {
        try
        {
            // Any exception while opening becomes the returned message, so the caller gets text
            // rather than a throw.
            using var probe = new IqFileReceiver(path);
            return null;
        }
        catch (Exception ex)
        {
            return $"{IqOption} \"{path}\" cannot be played: {ex.Message}";
        }
    }

    /// <summary>Reads a host and port, or a port alone meaning this computer.</summary>
    static bool TryParseEndpoint(string text, [NotNullWhen(true)] out RtlTcpEndpoint? endpoint)
    {
        // An option right after --rtl-tcp is not taken as its address.
        if (text.StartsWith("--", StringComparison.Ordinal))
        {
            endpoint = null;
            return false;
        }
        // Split at the last colon; without one, the text is the port alone.
        var colon = text.LastIndexOf(':');
        var host = colon < 0 ? "127.0.0.1" : text[..colon];
        var port = colon < 0 ? text : text[(colon + 1)..];
        if (host.Length == 0 || !int.TryParse(port, NumberStyles.None, CultureInfo.InvariantCulture, out var number)
            || number is < 1 or > 65535)
        {
            endpoint = null;
            return false;
        }
        endpoint = new RtlTcpEndpoint(host, number);
        return true;
    }
}

/// <summary>An rtl_tcp server's address.</summary>
public sealed record RtlTcpEndpoint(string Host, int Port);
