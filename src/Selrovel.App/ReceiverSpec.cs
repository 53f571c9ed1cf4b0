using System.Globalization;
using Selrovel.Devices;
using Selrovel.Devices.RtlSdr;
using Selrovel.Ui.State;

namespace Selrovel.App;

/// <summary>
/// A receiver usage as data: which hardware to open, where it is, on which port. The shell
/// keeps these in a list and switches between them.
/// </summary>
internal sealed record ReceiverSpec(string Kind, string Host = "", int Port = 0)
{
    /// <summary>
    /// The recorded file: it never appears in a written receiver list.
    /// </summary>
    public const string IqFile = "iqfile";
    public static ReceiverSpec Demo { get; } = new("demo");

    /// <summary>
    /// The synthesized IQ signal that a receiver turns into the demo's received waterfall.
    /// Rather a producer than a source: it acquires no RF.
    /// </summary>
    public static ReceiverSpec DigitalDemo { get; } = new("digitaldemo");

    /// <summary>
    /// What "Connect to a receiver" asked for, validated, or null. An airspy, airspyhf or
    /// hydrasdr serial is sixteen non-zero hexadecimal digits; hackrf and bladerf take up to
    /// 32 hexadecimal digits, sdrplay up to 63 letters or digits, fobos up to 32 but not the
    /// placeholder serial. rtlusb needs a dongle identity, rtltcp a host without whitespace
    /// or colon; both need a port from 1 to 65535.
    /// </summary>
    public static ReceiverSpec? From(NewReceiver asked)
    {
        // A null request matches no kind and ends as null.
        if (asked?.Kind == Demo.Kind) return Demo;
        if (asked?.Kind == DigitalDemo.Kind) return DigitalDemo;
        var host = (asked?.Host ?? string.Empty).Trim();
        if (asked?.Kind is "airspy" or "airspyhf" or "hydrasdr")
        {
            // A 64-bit serial as exactly its sixteen hexadecimal digits; a malformed line in
            // selrovel.json, or a non-sixteen-digit one from the dialog, may never reach the
            // host's command line.
            return host.Length != 16 || !ulong.TryParse(
                    host, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var serial)
                || serial == 0 ? null : new(asked.Kind, host.ToUpperInvariant());
        }
        if (asked?.Kind is "hackrf" or "bladerf")
        {
            // Serials are case-normalized, so the same device typed in either case gives equal
            // records.
            return host.Length is > 0 and <= 32 && host.All(char.IsAsciiHexDigit)
                ? new(asked.Kind, host.ToLowerInvariant()) : null;
        }
        if (asked?.Kind == "sdrplay")
        {
            // No case normalization here.
            return host.Length is > 0 and <= 63 && host.All(char.IsAsciiLetterOrDigit) ? new("sdrplay", host) : null;
        }
        if (asked?.Kind == "fobos")
        {
            return host.Length is > 0 and <= 32 && host.All(char.IsAsciiLetterOrDigit) && host != "XXXXXXXXXXXX"
                ? new("fobos", host) : null;
        }
        if (asked?.Kind == "rtlusb")
        {
            return RtlSdrDongles.IsIdentity(host) && asked.Port is >= 1 and <= 65535 ? new("rtlusb", host, asked.Port) : null;
        }
        var ok = asked?.Kind == "rtltcp"
            && host.Length is > 0 and <= 253
            // The flag-less `-a host:port` form takes exactly a host here; a port rider would
            // become an empty `-p` flag.
            && !host.Any(char.IsWhiteSpace) && !host.Contains(':', StringComparison.Ordinal)
            && asked.Port is >= 1 and <= 65535;
        // ok is true only when asked.Kind is "rtltcp", so asked is not null here.
        return ok ? new("rtltcp", host, asked!.Port) : null;
    }
    /// <summary>
    /// The port on this machine the receiver occupies: an rtlusb's, or an rtltcp's on
    /// loopback; otherwise 0.
    /// </summary>
    public int LocalPort =>
        Kind == "rtlusb" || (Kind == "rtltcp" && Host is "127.0.0.1" or "localhost") ? Port : 0;

    /// <summary>
    /// The usage that re-creates this receiver: a driver receiver is its kind plus serial;
    /// the demo is the demo. Anything else — a custom receiver — is the demo, so a restored
    /// session never claims a receiver it cannot open.
    /// </summary>
    public static ReceiverSpec Of(IReceiver receiver)
    {
        ArgumentNullException.ThrowIfNull(receiver);
        // Round-trips through the written form, so a kind or serial that From would reject falls
        // back to Demo rather than throwing. rtlusb is not listed here, so it also restores as
        // Demo.
        return receiver.Info.Kind is "rtltcp" or "airspy" or "hackrf" or "bladerf" or "sdrplay" or "fobos" or "airspyhf" or "hydrasdr"
            ? ParseLine($"{receiver.Info.Kind} {receiver.Info.Serial}") ?? Demo : Demo;
    }

    /// <summary>
    /// Sessions are written one spec per line — <c>demo</c>, <c>digitaldemo</c>,
    /// <c>airspy</c> SERIAL, <c>rtltcp</c> HOST:PORT — so a name is always one contiguous token.
    /// <see cref="IqFile"/> entries are left out.
    /// </summary>
    public static string FormatList(IEnumerable<ReceiverSpec> receivers) =>
        string.Join('\n', receivers.Where(receiver => receiver.Kind != IqFile).Select(receiver => receiver.Kind switch
        {
            "rtltcp" or "rtlusb" => string.Create(CultureInfo.InvariantCulture, $"{receiver.Kind} {receiver.Host}:{receiver.Port}"),
            "airspy" or "hackrf" or "bladerf" or "sdrplay" or "fobos" or "airspyhf" or "hydrasdr" => $"{receiver.Kind} {receiver.Host}",
            _ => receiver.Kind,
        }));

    /// <summary>
    /// Parse a newline-separated receiver list, dropping malformed lines instead of guessing.
    /// The last colon splits an endpoint's host from its numeric port.
    /// </summary>
    public static IEnumerable<ReceiverSpec> ParseList(string text)
    {
        // An empty string yields an empty sequence.
        ArgumentNullException.ThrowIfNull(text);
        // TrimEntries also strips a trailing '\r', so CRLF text parses like LF text.
        return text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(ParseLine).OfType<ReceiverSpec>();
    }

    private static ReceiverSpec? ParseLine(string line)
    {
        // Only spaces separate words; a tab-separated line stays one word and is dropped.
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words is ["demo"]) return Demo;
        if (words is ["digitaldemo"]) return DigitalDemo;
        // Saved lines go through From, so a file entry passes the same checks as the dialog. A
        // line with extra words matches no pattern and is dropped.
        if (words is ["airspy" or "hackrf" or "bladerf" or "sdrplay" or "fobos" or "airspyhf" or "hydrasdr", { } serial])
            return From(new(words[0], serial, 0));
        if (words is ["rtltcp" or "rtlusb", { } endpoint])
        {
            // The last colon splits, so "rtltcp host:1234" gives host "host" and port 1234; with
            // more colons, the host keeps the earlier ones and rtltcp then rejects it.
            var cut = endpoint.LastIndexOf(':');
            // NumberStyles.None rejects a sign or spaces, so "+80" or "80 " drops the line; From
            // then checks the 1 to 65535 range. A cut at 0 means an empty host, which is also
            // dropped.
            if (cut > 0 && int.TryParse(endpoint[(cut + 1)..], NumberStyles.None,
                    CultureInfo.InvariantCulture, out var port))
                return From(new(words[0], endpoint[..cut], port));
        }
        return null;
    }
}
