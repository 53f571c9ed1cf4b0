using Selrovel.Devices;
using Selrovel.Devices.Usb;
using Selrovel.Ui.State;

namespace Selrovel.App.Diagnostics;

/// <summary>What we know, gathered where it can be gathered. Everything here is plain data.</summary>
public sealed record ProblemReportInput(
    ProblemReportKind Kind,
    DateTimeOffset When,
    string Version)
{
    /// <summary>
    /// Edition and Licence fall back to "Lite" and "none" when they are not set.
    /// </summary>
    public string Edition { get; init; } = "Lite";
    public string Licence { get; init; } = "none";

    public bool InWindow { get; init; }

    public Exception? Error { get; init; }

    /// <summary>The receiver the error is about, if any.</summary>
    public int? FailedReceiver { get; init; }

    /// <summary>
    /// Every list starts empty, so a report built from only Kind, When and Version has no null
    /// lists unless one is set to null.
    /// </summary>
    public IReadOnlyList<ReceiverView> Receivers { get; init; } = [];
    public IReadOnlyList<VfoView> Vfos { get; init; } = [];
    /// <summary>
    /// A sample whose BusyPercent is null is never worth writing for busyness alone, because a
    /// comparison with null is false. For example, 89 percent with nothing lost is left out, while
    /// 90 is kept.
    /// </summary>
    public IReadOnlyList<ReceiverSecondView> History { get; init; } = [];
    public bool EverySecond { get; init; }

    public IReadOnlyList<(string Receiver, string Listener)> Listening { get; init; } = [];
    public IReadOnlyList<(string Receiver, string Viewer)> Chart { get; init; } = [];
    public IReadOnlyList<ReceiverSurvey> Survey { get; init; } = [];
    public IReadOnlyList<UsbDevice> Devices { get; init; } = [];
    public int UsbFailedToStart { get; init; }
    public IReadOnlyList<string> LogLines { get; init; } = [];

    public IReadOnlyList<LoadedLibrary> Libraries { get; init; } = [];
    public string HomeFolder { get; init; }
    public string ProcessorName { get; init; }
}

/// <summary>One every-second sample of a receiver.</summary>
public sealed record ReceiverSecondView(
    int ReceiverIndex,
    DateTimeOffset At,
    int? DataRatePercent,
    int? BusyPercent,
    long LostByDevice,
    long LostInBuffer,
    int OpenChannels)
{
    /// <summary>What is worth writing down: a second in which something was lost, or in which
    /// the receiver was at least <see cref="BusyWorthWriting"/> percent busy.</summary>
    public bool IsWorthWriting =>
        LostByDevice > 0 || LostInBuffer > 0 || BusyPercent >= BusyWorthWriting;

    /// <summary>The <see cref="BusyPercent"/> at and above which a quiet second is written
    /// anyway — see <see cref="IsWorthWriting"/>.</summary>
    public const int BusyWorthWriting = 90;
}
