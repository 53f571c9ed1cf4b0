using System.Text.Json.Serialization;

namespace Selrovel.Recording;

/// <summary>
/// One recording-session kind: the sample stream a consumer takes from the modem.
/// </summary>
public enum RecordingKind
{
    /// <summary>The Transmission track: the stream the modem is taking in.</summary>
    Transmission,

    /// <summary>The Discriminator track: the modem's own FM discriminator.</summary>
    Discriminator,

    /// <summary>The Channel Explorer's I/Q track.</summary>
    ChannelIq
}

/// <summary>
/// What to do when a finished file would carry the session past its size cap.
/// </summary>
public enum WhenFull
{
    /// <summary>Delete the oldest closed files, and keep recording (the default).</summary>
    DeleteOldest,

    /// <summary>Finish the current files and stop writing: the run's sessions close at the cap.</summary>
    StopRecording
}
