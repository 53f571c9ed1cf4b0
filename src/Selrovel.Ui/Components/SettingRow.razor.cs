/*
 * Renders one settings row: a label on the left, the caller's control on the right, and an
 * optional note line underneath, with Tip as the row's hover title. A glossary term, when Term is
 * set, is placed in exactly one spot: beside the label when there is no note, or at the end of the
 * note otherwise. The label gets an id derived from For or Id, so a control elsewhere can point at
 * it with aria-labelledby, and its for attribute ties it to the control whose id is For.
 */
using Selrovel.Ui.State;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

using MudBlazor;

namespace Selrovel.Ui.Components;

public class SettingRow : ComponentBase
{
    protected override void BuildRenderTree(global::Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(
#nullable restore
#line 1 "Components/SettingRow.razor"
Id

#line default
#line hidden
#nullable disable
        ));
        __builder.AddAttribute(2, "class", "selrovel-row");
        // A null Tip leaves the row with no title attribute at all.
        __builder.AddAttribute(3, "title", 
#nullable restore
#line 3 "Components/SettingRow.razor"
          Tip

#line default
#line hidden
#nullable disable
        );
        __builder.OpenElement(4, "div");
        __builder.AddAttribute(5, "class", "selrovel-row-main");
        __builder.OpenElement(6, "span");
        __builder.AddAttribute(7, "class", "selrovel-row-label");
        __builder.OpenElement(8, "label");
        // LabelId is computed on each render from For and Id, so changing either parameter changes
        // the label's id.
        __builder.AddAttribute(9, "id", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(
#nullable restore
#line 7 "Components/SettingRow.razor"
                LabelId

#line default
#line hidden
#nullable disable
        ));
        // With For null the attribute is dropped, and clicking the label does not move focus to
        // any control.
        __builder.AddAttribute(10, "for", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(
#nullable restore
#line 7 "Components/SettingRow.razor"
                                 For

#line default
#line hidden
#nullable disable
        ));
        __builder.AddContent(11, 
#nullable restore
#line 7 "Components/SettingRow.razor"
                                           Label

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
#nullable restore
#line 8 "Components/SettingRow.razor"
#nullable restore
// Both conditions matter: when a note exists the term is rendered inside the note block instead,
// so requiring Note == null here keeps the term from appearing twice.
if (Term != null && Note == null)
{

#line default
#line hidden
#nullable disable

            __builder.OpenComponent<global::Selrovel.Ui.Components.GlossaryTerm>(12);
            __builder.AddComponentParameter(13, "Term", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(
#nullable restore
#line 9 "Components/SettingRow.razor"
Term

#line default
#line hidden
#nullable disable
            ));
            __builder.AddComponentParameter(14, "Where", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(
#nullable restore
#line 9 "Components/SettingRow.razor"
                  Where

#line default
#line hidden
#nullable disable
            ));
            __builder.CloseComponent();
#nullable restore
#line 10 "Components/SettingRow.razor"
}

#line default
#line hidden
#nullable disable
        __builder.CloseElement();
        // This whitespace keeps the gap between the label span and the control div that the markup
        // layout relies on.
        __builder.AddMarkupContent(15, "\r\n            ");
        __builder.OpenElement(16, "div");
        __builder.AddAttribute(17, "class", "selrovel-row-control");
        // The control slot is always rendered, even when ChildContent is null, so rows keep the
        // same two-column structure.
        __builder.AddContent(18, 
#nullable restore
#line 11 "Components/SettingRow.razor"
                                       ChildContent

#line default
#line hidden
#nullable disable
        );
        __builder.CloseElement();
        __builder.CloseElement();
#nullable restore
#line 12 "Components/SettingRow.razor"
#nullable restore
// The note block sits outside the main label/control div, so it spans below both columns.
if (Note != null)
{

#line default
#line hidden
#nullable disable

            __builder.OpenElement(19, "div");
            __builder.AddAttribute(20, "class", "selrovel-row-note");
            __builder.AddContent(21, 
#nullable restore
#line 13 "Components/SettingRow.razor"
                          Note

#line default
#line hidden
#nullable disable
            );
#nullable restore
#line 14 "Components/SettingRow.razor"
            // Term is the only extra check here because Note is already known to be non-null in
            // this branch.
            if (Term != null)
            {

#line default
#line hidden
#nullable disable

                __builder.OpenComponent<global::Selrovel.Ui.Components.GlossaryTerm>(22);
                __builder.AddComponentParameter(23, "Term", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(
#nullable restore
#line 15 "Components/SettingRow.razor"
Term

#line default
#line hidden
#nullable disable
                ));
                __builder.AddComponentParameter(24, "Where", global::Microsoft.AspNetCore.Components.CompilerServices.RuntimeHelpers.TypeCheck<System.String>(
#nullable restore
#line 15 "Components/SettingRow.razor"
                      Where

#line default
#line hidden
#nullable disable
                ));
                __builder.CloseComponent();
#nullable restore
#line 16 "Components/SettingRow.razor"
            }

#line default
#line hidden
#nullable disable
            __builder.CloseElement();
#nullable restore
#line 17 "Components/SettingRow.razor"
        }

#line default
#line hidden
#nullable disable
        __builder.CloseElement();
    }
    [global::Microsoft.AspNetCore.Components.EditorRequired]
    [global::Microsoft.AspNetCore.Components.Parameter]
    public string Id { get; set; } = string.Empty;
    [global::Microsoft.AspNetCore.Components.EditorRequired]
    [global::Microsoft.AspNetCore.Components.Parameter]
    public string Label { get; set; } = string.Empty;
    [global::Microsoft.AspNetCore.Components.Parameter] public string? For { get; set; }
    /// <summary>
    /// Prefers the control's id so the label id matches the control: For "volume-slider" and Id
    /// "volume" give "volume-slider-label"; with For null it becomes "volume-label".
    /// </summary>
    public string LabelId => (For ?? Id) + "-label";
    [global::Microsoft.AspNetCore.Components.Parameter] public string? Note { get; set; }
    [global::Microsoft.AspNetCore.Components.Parameter] public string? Tip { get; set; }
    [global::Microsoft.AspNetCore.Components.Parameter] public string? Term { get; set; }
    /// <summary>
    /// Passed to GlossaryTerm unchanged in both placements; the empty default is sent as is when
    /// the caller does not set it.
    /// </summary>
    [global::Microsoft.AspNetCore.Components.Parameter] public string Where { get; set; } = string.Empty;
    [global::Microsoft.AspNetCore.Components.Parameter] public RenderFragment? ChildContent { get; set; }
}
