/*
 * Renders each part of a transmission as a div tagged with its kind, holding a localized kind
 * label followed by either the part's text or a localized note. Written morse goes through the
 * MorseWords component, and other written text is shown as is. Pending, inaudible and not-written
 * parts show notes instead, all built by one helper.
 */
using Selrovel.Ui.Resources;
using Selrovel.Ui.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Selrovel.Ui.Components;

/// <summary>
/// The ordered parts of a sent transmission, for the conversation. Each part
/// has its kind and the words it carries beneath it: the morse in morse, the
/// speech in letters.
/// </summary>
public class SaidParts : ComponentBase
{
    /// <summary>
    /// Localized strings for the kind labels and the notes.
    /// </summary>
    [Inject] private IStringLocalizer<UiText> Text { get; set; } = null!;

    [Parameter, EditorRequired]
    public IReadOnlyList<SaidPart> Parts { get; set; } = [];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        foreach (var part in Parts)
        {
            // Any kind other than Morse counts as speech, for both data-kind and the label.
            var isMorse = part.Kind == SaidPartKind.Morse;

            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "selrovel-part");
            builder.AddAttribute(2, "data-kind", isMorse ? "morse" : "speech");

            builder.OpenElement(3, "span");
            builder.AddAttribute(4, "class", "selrovel-part-kind");
            builder.AddContent(5, Text[isMorse ? "Part_Morse" : "Part_Speech"].Value);
            builder.CloseElement();

            // The guarded Written case must stay above plain Written, or morse text would never
            // reach MorseWords.
            switch (part.Words)
            {
                case SaidText.Written when isMorse:
                    builder.OpenElement(6, "span");
                    builder.AddAttribute(7, "class", "selrovel-part-text");
                    builder.OpenComponent<MorseWords>(8);
                    // Null text is passed to MorseWords as an empty string.
                    builder.AddComponentParameter(9, "Morse", part.Text ?? string.Empty);
                    builder.CloseComponent();
                    builder.CloseElement();
                    break;
                case SaidText.Written:
                    builder.OpenElement(10, "span");
                    builder.AddAttribute(11, "class", "selrovel-part-text");
                    builder.AddContent(12, part.Text);
                    builder.CloseElement();
                    break;
                // Each note reserves three sequence numbers from its base (13–15, 16–18, 19–21,
                // 22–24), so no two branches overlap.
                case SaidText.Pending:
                    AddNote(builder, 13, "Conversation_Pending");
                    break;
                case SaidText.Inaudible:
                    AddNote(builder, 16, "Conversation_Inaudible");
                    break;
                case SaidText.NotWritten:
                    AddNote(builder, 19, "Conversation_NotWritten");
                    break;
                // Any other Words value falls back to the part-level not-written note.
                default:
                    AddNote(builder, 22, "Part_NotWritten");
                    break;
            }

            builder.CloseElement();
        }
    }

    /// <summary>
    /// Uses sequence, sequence+1 and sequence+2, so callers must space their bases three apart; for
    /// 13, the span, class and content take 13, 14 and 15.
    /// </summary>
    private void AddNote(RenderTreeBuilder builder, int sequence, string key)
    {
        builder.OpenElement(sequence, "span");
        builder.AddAttribute(sequence + 1, "class", "selrovel-part-text selrovel-note");
        builder.AddContent(sequence + 2, Text[key].Value);
        builder.CloseElement();
    }
}
