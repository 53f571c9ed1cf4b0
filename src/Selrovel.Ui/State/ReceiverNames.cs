using System.Collections.Generic;
using Microsoft.Extensions.Localization;
using Selrovel.Ui.Resources;

namespace Selrovel.Ui.State;

/// What the user calls a receiver,
/// kept in Ui beside <see cref="RangeRules" />: the name is the user's
/// interface between them and the radio, and the words are a
/// workspace concern.
public static class ReceiverNames
{
    public const int MaxLabelLength = 40;

    /// "Receiver 1" – the number is the receiver's place in the workspace,
    /// so re-numbering on removal is intended: "Receiver 3" always names
    /// the third receiver as it stands.
    public static string Of(IStringLocalizer<UiText> text, IReadOnlyList<ReceiverView> receivers, int index)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(receivers);
        // An index outside the list falls back to the numbered name, counted from 1.
        var label = index >= 0 && index < receivers.Count ? receivers[index].Label : string.Empty;
        return label.Length > 0 ? label : text["Receiver_Name", index + 1];
    }

    /// Like <see cref="Of(IStringLocalizer{UiText}, IReadOnlyList{ReceiverView}, int)" />, but the workspace doesn't know
    /// the receiver at <c>index</c> yet – it hasn't been added: <paramref name="remembered" />
    /// comes from the receiver's own stored settings before the workspace echoes them.
    public static string Of(IStringLocalizer<UiText> text, IReadOnlyList<ReceiverView> receivers, int index,
        string? remembered)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(receivers);
        var label = index >= 0 && index < receivers.Count ? receivers[index].Label : string.Empty;
        // A workspace label comes first, then the remembered one, then the numbered name.
        return label.Length > 0 ? label : remembered is { Length: > 0 } r ? r : text["Receiver_Name", index + 1];
    }

    /// <summary>
    /// Null while not scanning, after failure, or when both counts agree.
    /// </summary>
    public static string? TuningsNow(IStringLocalizer<UiText> text, ReceiverView receiver)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(receiver);
        if (!receiver.IsScanning || receiver.HasFailed || receiver.TuningsNow == receiver.ScreenCount)
            return null;
        // For example, 5 tunings against 3 gives the "More" text with 5, 3 and a surplus of 2.
        return receiver.TuningsNow == 0
            ? text["Receiver_TuningsNow_None"]
            : receiver.TuningsNow < receiver.ScreenCount
                ? text["Receiver_TuningsNow_Fewer", receiver.TuningsNow, receiver.ScreenCount]
                : text["Receiver_TuningsNow_More", receiver.TuningsNow,
                    receiver.ScreenCount, receiver.TuningsNow - receiver.ScreenCount];
    }
}
