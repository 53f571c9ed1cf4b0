using Selrovel.Engine;
using Microsoft.Data.Sqlite;

namespace Selrovel.Data;

/// <summary>One recorded activity period.</summary>
/// <param name="EndedAt">When the channel fell quiet.</param>
/// <param name="Duration">How long it was active.</param>
/// <param name="FrequencyHz">Listening frequency.</param>
/// <param name="Name">Matched channel name, or empty.</param>
/// <param name="Band">Detected band label.</param>
/// <param name="Modulation">Caption such as <c>FM ±12.5 kHz</c>.</param>
/// <param name="BandwidthHz">Demod bandwidth in use.</param>
/// <param name="PeakSnrDb">Peak SNR above the noise floor.</param>
/// <param name="CtcssHz">Detected CTCSS tone, when the detector was on.</param>
/// <param name="DcsCode">Detected DCS code.</param>
/// <param name="HadVoice">Whether the period likely carried voice.</param>
/// <param name="Receiver">Logical receiver the period happened on.</param>
public sealed record ActivityEntry(
    DateTimeOffset EndedAt,
    TimeSpan Duration,
    long FrequencyHz,
    string Name,
    string Band,
    string Modulation,
    int BandwidthHz,
    double PeakSnrDb,
    double? CtcssHz,
    int? DcsCode,
    bool HadVoice,
    int Receiver)
{
    /// <summary>Path to the WAV the activity was recorded into, or null.</summary>
    public string? RecordingPath { get; init; }

    /// <summary>Decoded digital protocol, or null for analogue.</summary>
    public string? Protocol { get; init; }

    /// <summary>Decoded system, or null.</summary>
    public string? System { get; init; }

    /// <summary>Decoded talkgroup, or null.</summary>
    public string? Talkgroup { get; init; }

    /// <summary>Decoded source radio ID, or null.</summary>
    public string? Radio { get; init; }

    /// <summary>Whether the digital voice was encrypted, or null for analogue.</summary>
    public bool? Encrypted { get; init; }

    /// <summary>The transcription of what was said, or null.</summary>
    public string? Text { get; init; }

    /// <summary>The interleaved voice-and-tone stream behind <see cref="Text"/>, or null.</summary>
    public IReadOnlyList<ActivityPart>? Parts { get; init; }
}

// ActivityPart is built from Activity.cs, whose nullable Text its callers pass; the copy that
// stood here repeated it.

/// <summary>A labelled frequency a user keeps on the device.</summary>
/// <param name="FrequencyHz">Listening frequency.</param>
/// <param name="Name">Display label, free text.</param>
/// <param name="BandwidthHz">Demod bandwidth to apply on recall.</param>
/// <param name="Modulation">Demodulation to apply on recall.</param>
/// <param name="Tags">User-assigned tags used to group channels.</param>
public sealed record StoredChannel(
    long FrequencyHz,
    string Name,
    int BandwidthHz,
    Modulation Modulation,
    IReadOnlyList<string> Tags)
{
    /// <summary>Where a channel was learned from.</summary>
    public ChannelSource Source { get; init; }
}

/// <summary>How a channel came to be stored; kept by name in <c>channel.source</c>.</summary>
public enum ChannelSource
{
    /// <summary>Saved by the user, by hand or from a channel list of their own.</summary>
    User,

    /// <summary>Taken from another program's frequency list; <see cref="ChannelStore.DeleteImported"/> removes them together.</summary>
    Imported,
}
