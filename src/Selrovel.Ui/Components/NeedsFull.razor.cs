/*
 * Renders an inline note that a feature belongs to the full version. It shows a lock icon, a
 * localized message chosen by the feature, a button that opens the buy page and a button that
 * opens the licence section of settings. Every element id starts with the Id parameter, so several
 * notes can share a page. Compact changes only the outer class and turns the buy button from
 * outlined to plain text.
 */
using Selrovel.Licensing;
using Selrovel.Ui.Resources;
using Selrovel.Ui.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Selrovel.Ui.Components;

/// <summary>
/// Says that a feature in trial is a full-version feature, and offers to
/// buy the full version or to enter a licence.
/// </summary>
public class NeedsFull : ComponentBase
{
    [Inject] private SettingsGuide Settings { get; set; } = default!;
    [Inject] private IScannerControl Control { get; set; } = default!;
    [Inject] private IStringLocalizer<UiText> Text { get; set; } = default!;

    /// <summary>
    /// The feature being described.
    /// </summary>
    [Parameter, EditorRequired] public Feature Feature { get; set; }

    /// <summary>
    /// For a row: a smaller panel with a plain buy button.
    /// </summary>
    [Parameter] public bool Compact { get; set; }

    /// <summary>
    /// A unique prefix for the elements' ids.
    /// </summary>
    [Parameter, EditorRequired] public string Id { get; set; } = string.Empty;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        // Each id is the prefix plus a fixed suffix: with Id "export" this gives
        // "export-needs-full", "export-needs-full-text", "export-get-full" and
        // "export-have-licence".
        builder.AddAttribute(1, "id", Id + "-needs-full");
        builder.AddAttribute(2, "class", "selrovel-needs-full" + (Compact ? " selrovel-needs-full-compact" : string.Empty));
        builder.AddAttribute(3, "role", "note");

        builder.OpenComponent<MudIcon>(4);
        builder.AddComponentParameter(5, "Icon", Icons.Material.Filled.Lock);
        builder.AddComponentParameter(6, "Size", Size.Small);
        // The icon is hidden from screen readers because the message span beside it already says
        // what the lock means.
        builder.AddComponentParameter(7, "aria-hidden", "true");
        builder.CloseComponent();
        builder.AddMarkupContent(8, "\r\n    ");

        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "id", Id + "-needs-full-text");
        // The resource key is built from the enum value's name, so each Feature needs its own
        // NeedsFull_ entry; a value named Export looks up NeedsFull_Export.
        builder.AddContent(11, Text[$"NeedsFull_{Feature}"].Value);
        builder.CloseElement();
        builder.AddMarkupContent(12, "\r\n    ");

        builder.OpenComponent<MudButton>(13);
        builder.AddComponentParameter(14, "id", Id + "-get-full");
        builder.AddComponentParameter(15, "Size", Size.Small);
        builder.AddComponentParameter(16, "Variant", Compact ? Variant.Text : Variant.Outlined);
        builder.AddComponentParameter(17, "Color", Color.Primary);
        // Creating the callback with this as receiver makes the component re-render after the
        // click is handled.
        builder.AddComponentParameter(18, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Control.OpenBuyPage));
        builder.AddAttribute(19, "ChildContent", (RenderFragment)(label => label.AddContent(20, Text["NeedsFull_Buy"].Value)));
        builder.CloseComponent();
        builder.AddMarkupContent(21, "\r\n    ");

        builder.OpenComponent<MudButton>(22);
        builder.AddComponentParameter(23, "id", Id + "-have-licence");
        builder.AddComponentParameter(24, "Size", Size.Small);
        builder.AddComponentParameter(25, "Variant", Variant.Text);
        // The licence button opens settings at the "licence" section through SettingsGuide instead
        // of navigating itself.
        builder.AddComponentParameter(26, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Settings.Open("licence", null)));
        builder.AddAttribute(27, "ChildContent", (RenderFragment)(label => label.AddContent(28, Text["NeedsFull_Have"].Value)));
        builder.CloseComponent();

        builder.CloseElement();
    }
}
