namespace Selrovel.Ui.State;

/// <summary>Whether a group of switches is all off, partly on or all on; a mixed group shows as
/// <c>aria-checked="mixed"</c>.</summary>
public enum HearState
{
    Off,
    Some,
    On,
}

/// <summary>Where the words of a transmission, or of one part of it, have got to.</summary>
public enum SaidText
{
    /// <summary>No words were written and none are on their way: transcription was off, or it
    /// left the transmission out.</summary>
    NotWritten,

    /// <summary>Queued for transcription; the words are still to come.</summary>
    Pending,

    /// <summary>The words are in <c>Text</c>.</summary>
    Written,

    /// <summary>Transcribed, and nothing in it could be made out.</summary>
    Inaudible,
}

/// <summary>What one part of a transmission is: speech, or Morse code.</summary>
public enum SaidPartKind
{
    Speech,
    Morse,
}

/// <summary>Why a receiver's library could not be used.</summary>
public enum LibraryTrouble
{
    /// <summary>Not found in any of the places looked at.</summary>
    NotFound,

    /// <summary>Found, but it would not load.</summary>
    NotLoadable,

    /// <summary>Loaded, but the service it talks to is not running.</summary>
    ServiceNotRunning,
}

/// <summary>How a receiver setting is shown: the same kinds as the device's own setting.</summary>
public enum ReceiverSettingViewKind
{
    /// <summary>On or off: a checkbox.</summary>
    Switch,

    /// <summary>One of a set of values: a list to pick from.</summary>
    Choice,

    /// <summary>Discrete values stepped through: a notched slider.</summary>
    Steps,

    /// <summary>A continuous range: a number field.</summary>
    Range,
}

/// <summary>How far a problem report has got.</summary>
public enum ReportStatus
{
    NotSent,
    Sending,
    Sent,
    Failed,
}

/// <summary>What a problem report is about.</summary>
public enum ProblemReportKind
{
    /// <summary>Started by the listener.</summary>
    Manual,

    /// <summary>A receiver stopped.</summary>
    ReceiverStopped,

    /// <summary>The program failed.</summary>
    AppError,

    Other,
}

/// <summary>Why a receiver is losing samples: not at all, the computer falling behind, or the
/// link to the receiver.</summary>
public enum SampleLossCause
{
    None,
    Computer,
    Link,
}

/// <summary>Where a program update has got to.</summary>
public enum UpdateStatus
{
    Idle,
    Checking,
    UpToDate,
    Downloading,
    Ready,
    Applying,
    Failed,

    /// <summary>This install cannot update itself.</summary>
    NotAvailable,
}
