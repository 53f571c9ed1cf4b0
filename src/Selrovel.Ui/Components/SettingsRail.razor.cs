/*
 * Renders a navigation list of settings pages as buttons, marks the current page, and raises
 * Chosen with a page's id when its button is clicked. Focus events on the buttons record which
 * page id has focus, and a key handler on the enclosing nav uses that id to move focus up, down,
 * to the first or to the last button with the arrow, Home and End keys. Button ids are built as
 * "settings-page-" plus the page id, and both the markup and the key handler depend on that same
 * pattern.
 */
using Selrovel.Ui.Resources;
using Selrovel.Ui.State;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

using MudBlazor;

namespace Selrovel.Ui.Components;

public class SettingsRail : KeyboardComponent
{
    /// <summary>
    /// Id of the last button that received focus; it stays set after focus leaves the rail, and is
    /// null until the first focus event.
    /// </summary>
    private string? _focused;

    protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "nav");
        __builder.AddAttribute(1, "class", "selrovel-settings-rail");
        __builder.AddAttribute(2, "aria-label", (
#nullable restore
#line 2 "Components/SettingsRail.razor"
                   Text["Settings_Pages"]

#line default
#line hidden
#nullable disable
        ));
        // Placed on the nav rather than each button, so key presses from any focused button bubble
        // up to one handler.
        __builder.AddAttribute(3, "onkeydown", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Action<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>>(
#nullable restore
#line 3 "Components/SettingsRail.razor"
     OnKey

#line default
#line hidden
#nullable disable
        ))));
        __builder.OpenElement(4, "ul");
#nullable restore
#line 4 "Components/SettingsRail.razor"
#nullable restore
foreach (SettingsPage entry in Pages)
{

#line default
#line hidden
#nullable disable

            __builder.OpenElement(5, "li");
            // Keying each item by page id lets the diff keep the right button element when Pages
            // is reordered; page ids must be unique in the list.
            __builder.SetKey(
#nullable restore
#line 4 "Components/SettingsRail.razor"
             entry.Id

#line default
#line hidden
#nullable disable
            );
            __builder.OpenElement(6, "button");
            __builder.AddAttribute(7, "type", "button");
            // This id pattern is what OnKey rebuilds to target a button, so both places must
            // change together.
            __builder.AddAttribute(8, "id", "settings-page-" + 
#nullable restore
#line 6 "Components/SettingsRail.razor"
                        entry.Id

#line default
#line hidden
#nullable disable
            );
            __builder.AddAttribute(9, "class", "selrovel-rail-button");
            __builder.AddAttribute(10, "title", (
#nullable restore
#line 6 "Components/SettingsRail.razor"
                                                Text[entry.TitleKey]

#line default
#line hidden
#nullable disable
            ));
            // Null drops the attribute, so only the button whose id equals Current carries
            // aria-current="page".
            __builder.AddAttribute(11, "aria-current", 
#nullable restore
#line 6 "Components/SettingsRail.razor"
                                                                entry.Id == Current ? "page" : null

#line default
#line hidden
#nullable disable
            );
            // Records focus per page id rather than per index, so the focused position is found
            // again even if Pages changes between renders.
            __builder.AddAttribute(12, "onfocus", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.FocusEventArgs>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Action>(() => _focused = entry.Id))));
            // The rail does not change Current itself; the parent must handle Chosen and pass a
            // new Current back in.
            __builder.AddAttribute(13, "onclick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Func<System.Threading.Tasks.Task>>(() => Chosen.InvokeAsync(entry.Id)))));
            __builder.OpenComponent<global::MudBlazor.MudIcon>(14);
            __builder.AddComponentParameter(15, "Icon", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(
#nullable restore
#line 7 "Components/SettingsRail.razor"
               entry.Icon

#line default
#line hidden
#nullable disable
            ));
            __builder.AddComponentParameter(16, "Size", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Size>(
#nullable restore
#line 7 "Components/SettingsRail.razor"
                    MudBlazor.Size.Small

#line default
#line hidden
#nullable disable
            ));
            // The icon is hidden from assistive tech because the label span below already carries
            // the same localized title text.
            __builder.AddComponentParameter(17, "aria-hidden", "true");
            __builder.CloseComponent();
            __builder.AddMarkupContent(18, "\r\n                    ");
            __builder.OpenElement(19, "span");
            __builder.AddAttribute(20, "class", "selrovel-rail-label");
            __builder.AddContent(21, (
#nullable restore
#line 8 "Components/SettingsRail.razor"
                                         Text[entry.TitleKey]

#line default
#line hidden
#nullable disable
            ));
            __builder.CloseElement();
            __builder.CloseElement();
            __builder.CloseElement();
#nullable restore
#line 11 "Components/SettingsRail.razor"
}

#line default
#line hidden
#nullable disable
        __builder.CloseElement();
        __builder.CloseElement();
    }
    [global::Microsoft.AspNetCore.Components.EditorRequired]
    [global::Microsoft.AspNetCore.Components.Parameter]
    public IReadOnlyList<SettingsPage> Pages { get; set; } = Array.Empty<SettingsPage>();
    [global::Microsoft.AspNetCore.Components.EditorRequired]
    [global::Microsoft.AspNetCore.Components.Parameter]
    public string Current { get; set; } = string.Empty;
    [global::Microsoft.AspNetCore.Components.Parameter] public EventCallback<string> Chosen { get; set; }

    private void OnKey(KeyboardEventArgs key)
    {
        // FindIndex returns -1 when nothing has been focused yet or the focused page is no longer
        // in Pages.
        var current = Pages.ToList().FindIndex(page => page.Id == _focused);
        // With four pages: from index 1, ArrowDown gives min(2,3)=2; from index 3 it gives 3, the
        // same index. With nothing focused (-1), ArrowDown gives 0 and ArrowUp gives max(-2,0)=0,
        // so both land on the first button.
        int index = key.Key switch
        {
            "ArrowDown" => Math.Min(current + 1, Pages.Count - 1),
            "ArrowUp" => Math.Max(current - 1, 0),
            "Home" => 0,
            "End" => Pages.Count - 1,
            _ => -1
        };
        // The count check is needed for Home on an empty list: Home yields 0, which differs from
        // -1, and without the check Pages[0] would throw. Unhandled keys (-1) and moves that stay
        // in place also end here.
        if (index < 0 || index == current || Pages.Count == 0)
        {
            return;
        }

        // Passes the target button's id, rebuilt from the same "settings-page-" prefix used in the
        // markup, to the base class's FocusNext.
        FocusNext("settings-page-" + Pages[index].Id, null, null);
    }
    [Inject]
    private IStringLocalizer<UiText> Text { get; set; } = default!;
}
