using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Selrovel.Ui.State;

namespace Selrovel.Ui.Components;

/// <summary>
/// A piece of visible text, with the parts that point somewhere set off as
/// links that open in a new window.
/// </summary>
public class Linked : ComponentBase
{
    /// <summary>
    /// The text to show.
    /// </summary>
    [Parameter, EditorRequired] public string Text { get; set; } = string.Empty;

    /// <summary>
    /// Each piece of the split text becomes either a link or plain text, in the order the pieces
    /// come, so the words read as they were given.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        foreach (var piece in TextLinks.Split(Text))
        {
            var link = piece.Link;
            if (link != null)
            {
                builder.OpenElement(0, "a");
                builder.AddAttribute(1, "href", link);
                builder.AddAttribute(2, "target", "_blank");
                // A page opened in a new window gets no handle back to this one and is not told
                // which page sent it.
                builder.AddAttribute(3, "rel", "noopener noreferrer");
                builder.AddContent(4, piece.Text);
                builder.CloseElement();
            }
            else
            {
                builder.AddContent(5, piece.Text);
            }
        }
    }
}
