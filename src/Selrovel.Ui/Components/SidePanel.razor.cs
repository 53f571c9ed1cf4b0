/*
 * Renders a panel whose visibility is held in IsOpen and shown through the HTML hidden attribute,
 * with a heading, a close button and the caller's content. OpenAsync, CloseQuietlyAsync and Close
 * all change IsOpen and report the new state through OpenChanged; they differ in where focus is
 * sent. Opening can request focus on the panel's close button, Close requests focus on an element
 * with id Id plus "-button" that this component does not render, and CloseQuietlyAsync requests no
 * focus move. The Escape key and the close button both route to Close.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

using MudBlazor;

using Selrovel.Ui.Resources;
using Selrovel.Ui.State;

namespace Selrovel.Ui.Components;

public class SidePanel : KeyboardComponent
{
    /// <summary>
    /// Only this component's methods change IsOpen, so parents follow it through OpenChanged rather
    /// than setting it.
    /// </summary>
    public bool IsOpen { get; private set; }

    protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "aside");
        __builder.AddAttribute(1, "id", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(
#nullable restore
#line 3 "Components/SidePanel.razor"
Id

#line default
#line hidden
#nullable disable
        ));
        __builder.AddAttribute(2, "class", "selrovel-settings");
        // A false value makes Blazor omit the attribute, so the panel is visible exactly while
        // IsOpen is true.
        __builder.AddAttribute(3, "hidden", !
#nullable restore
#line 5 "Components/SidePanel.razor"
           IsOpen

#line default
#line hidden
#nullable disable
        );
        __builder.AddAttribute(4, "aria-labelledby", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(
#nullable restore
#line 6 "Components/SidePanel.razor"
Id + "-title"

#line default
#line hidden
#nullable disable
        ));
        // OnEscape from the base class receives Close as the action, so Escape takes the same path
        // as the close button, including its focus move.
        __builder.AddAttribute(5, "onkeydown", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Action<Microsoft.AspNetCore.Components.Web.KeyboardEventArgs>>(
#nullable restore
#line 7 "Components/SidePanel.razor"
                         key => OnEscape(key, Close)

#line default
#line hidden
#nullable disable
        ))));
        __builder.OpenElement(6, "div");
        __builder.AddAttribute(7, "class", "selrovel-settings-head");
        __builder.OpenComponent<global::MudBlazor.MudText>(8);
        // Must match the aside's aria-labelledby value built from Id above, or the panel loses its
        // accessible name.
        __builder.AddComponentParameter(9, "id", (object)(
#nullable restore
#line 9 "Components/SidePanel.razor"
                Id + "-title"

#line default
#line hidden
#nullable disable
        ));
        __builder.AddComponentParameter(10, "Typo", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(
#nullable restore
#line 10 "Components/SidePanel.razor"
Typo.h6

#line default
#line hidden
#nullable disable
        ));
        __builder.AddComponentParameter(11, "HtmlTag", "h2");
        __builder.AddAttribute(12, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
            __builder2.AddContent(13, 
#nullable restore
#line 11 "Components/SidePanel.razor"
                   Title

#line default
#line hidden
#nullable disable
            );
        }
        ));
        __builder.CloseComponent();
        __builder.AddMarkupContent(14, "\r\n        ");
        __builder.OpenComponent<global::MudBlazor.MudIconButton>(15);
        // OpenAsync targets this id when it takes focus, so renaming it breaks focus on open.
        __builder.AddComponentParameter(16, "id", (object)(
#nullable restore
#line 12 "Components/SidePanel.razor"
                 Id + "-close"

#line default
#line hidden
#nullable disable
        ));
        __builder.AddComponentParameter(17, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z\"/>");
        __builder.AddComponentParameter(18, "Size", (object)Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Size>(
#nullable restore
#line 16 "Components/SidePanel.razor"
    MudBlazor.Size.Small

#line default
#line hidden
#nullable disable
        ));
        __builder.AddComponentParameter(19, "aria-label", (object)(
#nullable restore
#line 17 "Components/SidePanel.razor"
                       CloseLabel

#line default
#line hidden
#nullable disable
        ));
        __builder.AddComponentParameter(20, "title", (object)(
#nullable restore
#line 18 "Components/SidePanel.razor"
                  CloseLabel

#line default
#line hidden
#nullable disable
        ));
        __builder.AddComponentParameter(21, "OnClick", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<Microsoft.AspNetCore.Components.EventCallback<Microsoft.AspNetCore.Components.Web.MouseEventArgs>>(Microsoft.AspNetCore.Components.EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.MouseEventArgs>(this, global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.Action>(
#nullable restore
#line 19 "Components/SidePanel.razor"
                       Close

#line default
#line hidden
#nullable disable
        ))));
        __builder.CloseComponent();
        __builder.CloseElement();
        __builder.AddMarkupContent(22, "\r\n    ");
        // Content is rendered even while the panel is hidden, so child components keep their state
        // across open and close.
        __builder.AddContent(23, 
#nullable restore
#line 21 "Components/SidePanel.razor"
     ChildContent

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
    }
    [global::Microsoft.AspNetCore.Components.EditorRequired]
    [global::Microsoft.AspNetCore.Components.Parameter]
    public string Id { get; set; } = string.Empty;
    [global::Microsoft.AspNetCore.Components.EditorRequired]
    [global::Microsoft.AspNetCore.Components.Parameter]
    public string Title { get; set; } = string.Empty;
    [global::Microsoft.AspNetCore.Components.EditorRequired]
    [global::Microsoft.AspNetCore.Components.Parameter]
    public string CloseLabel { get; set; } = string.Empty;
    [global::Microsoft.AspNetCore.Components.Parameter] public RenderFragment? ChildContent { get; set; }
    /// <summary>
    /// Receives true after opening and false after each close path.
    /// </summary>
    [global::Microsoft.AspNetCore.Components.Parameter] public EventCallback<bool> OpenChanged { get; set; }

    /// <summary>Opens and moves focus to the close control.</summary>
    public async Task OpenAsync(bool takeFocus = true)
    {
        // Returning early on an already open panel avoids a second focus request and a duplicate
        // OpenChanged(true).
        if (IsOpen)
            return;
        IsOpen = true;
        // The focus request is made before the re-render that removes hidden from the panel.
        if (takeFocus)
            FocusNext(Id + "-close");
        // Needed because OpenAsync can be called from outside any event handler of this component,
        // which would not re-render it on its own.
        StateHasChanged();
        await OpenChanged.InvokeAsync(true);
    }

    /// <summary>Closes without returning focus.</summary>
    public async Task CloseQuietlyAsync()
    {
        // Mirrors the guard in OpenAsync, so an already closed panel raises no OpenChanged(false).
        if (!IsOpen)
            return;
        IsOpen = false;
        StateHasChanged();
        await OpenChanged.InvokeAsync(false);
    }

    /// <summary>
    /// An open panel closes through Close, so toggling shut also moves focus to the Id plus
    /// "-button" element.
    /// </summary>
    public async Task ToggleAsync()
    {
        if (IsOpen)
            Close();
        else
            await OpenAsync(true);
    }

    /// <summary>
    /// Unlike CloseQuietlyAsync there is no IsOpen check, so every call raises OpenChanged(false).
    /// There is also no StateHasChanged call; when Close runs from the close button or the Escape
    /// handler, the event dispatch re-renders the component.
    /// </summary>
    public void Close()
    {
        IsOpen = false;
        // For a panel with Id "settings" this targets "settings-button".
        FocusNext(Id + "-button");
        // The returned task is discarded, so Close returns without waiting for the parent's
        // handler to finish.
        _ = OpenChanged.InvokeAsync(false);
    }
}
