using Selrovel.Ui.Resources;
using Selrovel.Ui.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;

namespace Selrovel.Ui.Components;

/// <summary>
/// Morse, with each abbreviation marked as what it is.
/// </summary>
/// <remarks>
/// The abbreviations themselves are left untranslated; their meaning is
/// shown on hover.
/// </remarks>
public class MorseWords : ComponentBase
{
    /// <summary>
    /// The Morse code to show.
    /// </summary>
    [Parameter, EditorRequired] public string Morse { get; set; } = string.Empty;

    [Inject] private IStringLocalizer<UiText> Words { get; set; } = default!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        foreach (var word in MorseAbbreviations.Words(Morse))
        {
            var abbreviation = word.Abbreviation;
            if (abbreviation != null)
            {
                // An abbreviation is shown as it was sent; only its title carries the meaning in
                // the reader's language.
                builder.OpenElement(0, "abbr");
                builder.AddAttribute(1, "class", "selrovel-morse-abbr");
                // This keeps a browser's page translation from rewriting the abbreviation itself.
                builder.AddAttribute(2, "translate", "no");
                builder.AddAttribute(3, "title", Words[MorseAbbreviations.MeaningKey(abbreviation)].Value);
                builder.AddContent(4, word.Text);
                builder.CloseElement();
            }
            else
            {
                builder.AddContent(5, word.Text);
            }
        }
    }
}
