using System.Collections.Generic;

namespace Selrovel.Ui.State;

/// <summary>
/// One displayed exchange: one transmission on one frequency, the
/// caller's name, the frequency, and what was said.
/// </summary>
/// <param name="At">when it happened</param>
/// <param name="FrequencyHz">the frequency in Hertz, formatted for display at the point of use</param>
/// <param name="Name">the caller's name</param>
/// <param name="RangeName">what the caller is</param>
/// <param name="Duration">how long the transmission was</param>
/// <param name="HadVoice">the transmission carried encoded speech at all</param>
/// <param name="ReceiverIndex">which demodulation path heard it</param>
/// <param name="Text"><see cref="Words"/> joined end to end</param>
/// <param name="Words">the decoded words, in order</param>
/// <param name="Parts">inline flow spans: plain words, or a placed action</param>
public sealed record ConversationView(
    System.DateTimeOffset At,
    long FrequencyHz,
    string Name,
    string RangeName,
    System.TimeSpan Duration,
    bool HadVoice,
    int ReceiverIndex)
{
    /// <summary>
    /// No default here; set this together with Words, since nothing keeps them in step.
    /// </summary>
    public string Text { get; init; }

    public SaidText Words { get; init; }

    /// <summary>
    /// Defaults to an empty array so a view built without spans can be enumerated without a null
    /// check. Record equality compares this list by reference, so equal spans held in different
    /// lists make the views unequal.
    /// </summary>
    public IReadOnlyList<SaidPart> Parts { get; init; } = System.Array.Empty<SaidPart>();
}

/// <summary>
/// One span of a <see cref="ConversationView"/>: a row of plain words, or an
/// action.
/// </summary>
/// <param name="Kind">words, or the kind of action</param>
/// <param name="Start">offset from the beginning of the conversation</param>
/// <param name="Text">plain words, or a bare activity word such as kerchunk</param>
/// <param name="Words">plain words in order</param>
public sealed record SaidPart(SaidPartKind Kind, System.TimeSpan Start, string Text, SaidText Words);
