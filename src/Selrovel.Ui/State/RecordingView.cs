using System;

namespace Selrovel.Ui.State;

/// <summary>
/// Snapshot of a recording and its context, for the recordings page.
/// </summary>
/// <param name="Path">Path of the recorded file.</param>
/// <param name="StartedAt">Start of the recording.</param>
/// <param name="Duration">Length of the recording.</param>
/// <param name="FrequencyHz">Receiver center frequency.</param>
/// <param name="Name">Channel preset name.</param>
/// <param name="Band">Band plan name.</param>
/// <param name="Modulation">Demodulator in use.</param>
/// <param name="ReceiverIndex">Receiver that made the recording.</param>
/// <param name="ReceiverName">Receiver name.</param>
public sealed record RecordingView(
    string Path,
    DateTimeOffset StartedAt,
    TimeSpan Duration,
    long FrequencyHz,
    string Name,
    string Band,
    string Modulation,
    int ReceiverIndex,
    string ReceiverName)
{
    /// <summary>Tone-squelch tone, when set.</summary>
    public double? CtcssHz { get; init; }

    /// <summary>Digital-squelch code, when set.</summary>
    public int? DcsCode { get; init; }

    /// <summary>Decoded text summary, when any.</summary>
    public string? Text { get; init; }

    /// <summary>Whether any voice was heard.</summary>
    public bool? HadVoice { get; init; }

    /// <summary>True when the file is no longer on disk.</summary>
    public bool IsMissing { get; init; }

    /// <summary>True when a raw recording is still present.</summary>
    public bool HasRaw { get; init; }
}
