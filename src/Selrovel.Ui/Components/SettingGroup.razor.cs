/*
 * Renders a titled section that groups related settings, with an optional note line under the
 * heading and the caller's content after it. The section's aria-labelledby and the heading's id
 * are both built from Id, so the section is named by its own heading. Locked only swaps the
 * section's CSS classes and Tip becomes the section's hover title; neither changes what content is
 * rendered.
 */
using Selrovel.Ui.State;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

using MudBlazor;

namespace Selrovel.Ui.Components;

public class SettingGroup : ComponentBase
{
    protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "section");
        // Every id in the group derives from Id, so a group with Id "audio" gets section id
        // "audio" and heading id "audio-title".
        __builder.AddAttribute(1, "id", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(
#nullable restore
#line 1 "Components/SettingGroup.razor"
Id

#line default
#line hidden
#nullable disable
        ));
        // The locked state adds a second class on top of the base class instead of replacing it,
        // so base group styling still applies when locked.
        __builder.AddAttribute(2, "class", 
#nullable restore
#line 1 "Components/SettingGroup.razor"
                Locked ? "selrovel-setting-group selrovel-setting-group-locked" : "selrovel-setting-group"

#line default
#line hidden
#nullable disable
        );
        // This must stay equal to the h4 id built below, or the section loses its accessible name.
        __builder.AddAttribute(3, "aria-labelledby", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(
#nullable restore
#line 3 "Components/SettingGroup.razor"
Id + "-title"

#line default
#line hidden
#nullable disable
        ));
        // When Tip is null Blazor omits the title attribute entirely rather than rendering an
        // empty one.
        __builder.AddAttribute(4, "title", 
#nullable restore
#line 3 "Components/SettingGroup.razor"
                                               Tip

#line default
#line hidden
#nullable disable
        );
        __builder.OpenElement(5, "h4");
        __builder.AddAttribute(6, "id", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(
#nullable restore
#line 4 "Components/SettingGroup.razor"
                     Id + "-title"

#line default
#line hidden
#nullable disable
        ));
        __builder.AddContent(7, 
#nullable restore
#line 4 "Components/SettingGroup.razor"
                                       Title

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
#nullable restore
#line 5 "Components/SettingGroup.razor"
#nullable restore
// Only null suppresses the note; an empty string still renders an empty MudText with the note
// classes.
if (Note != null)
{

#line default
#line hidden
#nullable disable

            __builder.OpenComponent<global::MudBlazor.MudText>(8);
            __builder.AddComponentParameter(9, "Typo", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<MudBlazor.Typo>(
#nullable restore
#line 6 "Components/SettingGroup.razor"
global::MudBlazor.Typo.button

#line default
#line hidden
#nullable disable
            ));
            __builder.AddComponentParameter(10, "Class", "d-block selrovel-setting-group-note");
            __builder.AddAttribute(11, "ChildContent", (global::Microsoft.AspNetCore.Components.RenderFragment)((__builder2) => {
                __builder2.AddContent(12, 
#nullable restore
#line 6 "Components/SettingGroup.razor"
                                                                                                                 Note

#line default
#line hidden
#nullable disable
                );
            }
            ));
            __builder.CloseComponent();
#nullable restore
#line 7 "Components/SettingGroup.razor"
}

#line default
#line hidden
#nullable disable
        // Caller content comes after the heading and note; a null ChildContent adds nothing.
        __builder.AddContent(13, 
#nullable restore
#line 9 "Components/SettingGroup.razor"
                ChildContent

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
    }
    /// <summary>
    /// The empty default would produce id "" and "-title", so callers must supply a unique Id for
    /// the label link to work.
    /// </summary>
    [global::Microsoft.AspNetCore.Components.EditorRequired]
    [global::Microsoft.AspNetCore.Components.Parameter]
    public string Id { get; set; } = string.Empty;
    [global::Microsoft.AspNetCore.Components.EditorRequired]
    [global::Microsoft.AspNetCore.Components.Parameter]
    public string Title { get; set; } = string.Empty;
    [global::Microsoft.AspNetCore.Components.Parameter] public string? Note { get; set; }
    [global::Microsoft.AspNetCore.Components.Parameter] public string? Tip { get; set; }
    /// <summary>
    /// Locked only affects styling here; child controls are not disabled by this component.
    /// </summary>
    [global::Microsoft.AspNetCore.Components.Parameter] public bool Locked { get; set; }
    [global::Microsoft.AspNetCore.Components.Parameter] public RenderFragment? ChildContent { get; set; }
}
