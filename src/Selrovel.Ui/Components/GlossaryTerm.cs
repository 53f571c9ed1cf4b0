using Selrovel.Ui.Resources;
using Selrovel.Ui.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Selrovel.Ui.Components;

/// <summary>
/// A link beside a setting or a note that explains one term: it asks the page, through
/// <see cref="GlossaryGuide"/>, to show the term in help.
/// </summary>
public class GlossaryTerm : ComponentBase
{
    [Inject] private GlossaryGuide Glossary { get; set; } = default!;
    [Inject] private IStringLocalizer<UiText> Text { get; set; } = default!;

    /// <summary>The term to explain, one of <see cref="State.Glossary.Terms"/>.</summary>
    [Parameter, EditorRequired] public string Term { get; set; } = string.Empty;

    /// <summary>The id of the element it was asked from, which Back in help returns to.</summary>
    [Parameter, EditorRequired] public string Where { get; set; } = string.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "id", Where + "-glossary");
        builder.AddAttribute(3, "class", "selrovel-glossary-term");
        builder.AddAttribute(4, "data-term", Term);
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Glossary.Show(Term, Where)));
        builder.AddContent(6, Text["Glossary_Show"].Value);
        builder.CloseElement();
    }
}
