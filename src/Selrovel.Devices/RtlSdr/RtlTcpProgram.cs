using System.Globalization;
using System.Text.RegularExpressions;

namespace Selrovel.Devices.RtlSdr;

/// <summary>
/// The rtl_tcp tool, and the only place the tool's command line is built and its output
/// read. It does two things: rtl_tcp -d xx... lists the dongles (with an index that
/// makes sure none of them is opened), and rtl_tcp -a 127.0.0.1 -p &lt;port&gt; -d &lt;index&gt;
/// serves one of them.
/// </summary>
public sealed partial class RtlTcpProgram
{
    public const string Name = "rtl_tcp";

    /// <summary>
    /// What Windows reports when rtl_tcp can't start because a file it needs is missing —
    /// in practice the Visual C++ runtime, which not every machine has:
    /// 0xC0000135, STATUS_DLL_NOT_FOUND.
    /// </summary>
    public const int FileMissing = -1073741515;

    /// <summary>
    /// Passed as the -d value so that no dongle matches it. rtl_tcp then prints its listing and
    /// exits without opening any receiver.
    /// </summary>
    private static readonly string NoDongle = new('x', 300);
    private static readonly TimeSpan ListingPatience = TimeSpan.FromSeconds(10);

    private readonly IProgramRunner _runner;

    public RtlTcpProgram(IProgramRunner runner)
    {
        _runner = runner ?? throw new ArgumentNullException(nameof(runner));
    }

    /// <summary>
    /// The dongles rtl_tcp can see, in the order it lists them. null: the toolbox isn't
    /// there at all. An empty list: it is, but it sees no dongles.
    /// </summary>
    public IReadOnlyList<RtlSdrDongle>? ListDongles()
    {
        using IRunningProgram? program = _runner.Start(Name, ["-d", NoDongle], 100);
        if (program is null)
        {
            return null;                            // no toolbox
        }

        // The result is not checked. Whatever output has arrived after ListingPatience is parsed,
        // so a slow tool can give a partial or empty list.
        program.WaitForExit(ListingPatience);
        if (program.ExitCode == FileMissing)
        {
            throw new ReceiverException(
                ReceiverProblem.CannotStart,
                "rtl_tcp is there, but the system cannot start it: a file it needs is missing "
                + "(on Windows, most often Microsoft's Visual C++ runtime).",
                null);
        }

        return ParseList(program.Output);
    }

    /// <summary>
    /// Starts serving one dongle: it listens on the loopback interface only, so the
    /// network never sees the receiver.
    /// </summary>
    public IRunningProgram? StartServer(int index, int port)
    {
        return _runner.Start(
            Name,
            [
                "-a", "127.0.0.1",
                "-p", port.ToString(CultureInfo.InvariantCulture),
                "-d", index.ToString(CultureInfo.InvariantCulture),
            ],
            100);
    }

    /// <summary>
    /// Every line of the output that looks like a dongle in the listing:
    /// "  0:  Realtek, RTL2838UHIDIR, SN: 00000001", where the maker runs to the first
    /// comma, the product to the last comma before "SN:", and the serial follows it.
    /// All other lines are left out.
    /// </summary>
    public static IReadOnlyList<RtlSdrDongle> ParseList(IEnumerable<string> output)
    {
        ArgumentNullException.ThrowIfNull(output);

        var dongles = new List<RtlSdrDongle>();
        foreach (string line in output)
        {
            Match match = DongleLine().Match(line);
            if (match.Success)
            {
                dongles.Add(new RtlSdrDongle(
                    int.Parse(match.Groups["index"].Value, CultureInfo.InvariantCulture),
                    match.Groups["maker"].Value.Trim(),
                    match.Groups["product"].Value.Trim(),
                    match.Groups["serial"].Value.Trim()));
            }
        }

        return dongles;
    }

    /// <summary>
    /// What a rtl_tcp that has exited has most likely come to: a dongle another
    /// program is using (rtl_tcp's "usb_claim_interface" / "Failed to open"), a port
    /// that is taken ("bind error"), or no dongle found at all. null when the output
    /// says none of that — the caller decides what is known.
    /// </summary>
    public static ReceiverProblem? ProblemOf(IEnumerable<string> output)
    {
        ArgumentNullException.ThrowIfNull(output);

        foreach (string line in output)
        {
            // The first line that matches any check decides the answer. So the order of the lines
            // in the output picks the problem first, and the order of these checks only matters
            // within one line.
            if (line.Contains("usb_claim_interface", StringComparison.Ordinal) ||
                line.Contains("Failed to open", StringComparison.Ordinal))
            {
                return ReceiverProblem.InUse;
            }

            if (line.Contains("bind error", StringComparison.Ordinal))
            {
                return ReceiverProblem.PortTaken;
            }

            if (line.Contains("No matching devices", StringComparison.Ordinal) ||
                line.Contains("No supported devices", StringComparison.Ordinal))
            {
                return ReceiverProblem.NotFound;
            }
        }

        return null;
    }

    /// <summary>
    /// maker stops at the first comma, and product is greedy. For "0:  A, B, C, SN: 1" that gives
    /// maker "A", product "B, C" and serial "1". A line with no ", SN:" is skipped.
    /// </summary>
    [GeneratedRegex(@"^\s*(?<index>\d+):\s+(?<maker>[^,]*),\s*(?<product>.*),\s*SN:\s?(?<serial>.*)$", RegexOptions.CultureInvariant)]
    private static partial Regex DongleLine();
}
