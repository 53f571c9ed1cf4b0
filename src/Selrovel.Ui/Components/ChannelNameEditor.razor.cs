/*
 * Shows either a small tooltipped icon button or an inline editor for the name of one frequency,
 * switching between them with the private _editing flag. Open copies Name into _draft and switches
 * to the editor, and oninput keeps _draft current while the user types. Save and Forget pass the
 * result to the injected scanner control and then call Close, which switches back to the button.
 * Each switch passes the id of the element the next render shows to FocusNext. Element ids combine
 * IdPrefix and FrequencyHz, so several editors in one view get distinct ids.
 */
using Selrovel.Ui.Resources;
using Selrovel.Ui.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Selrovel.Ui.Components;

/// <summary>
/// Create, rename, and delete one channel name.
/// </summary>
public class ChannelNameEditor : KeyboardComponent
{
    /// <summary>
    /// Icon markup for the icon button when Name is null. RenameIcon is used otherwise.
    /// </summary>
    private const string SaveIcon = "<rect fill=\"none\" height=\"24\" width=\"24\"/><path d=\"M21,7h-2v2h-2V7h-2V5h2V3h2v2h2V7z M19,21l-7-3l-7,3V5c0-1.1,0.9-2,2-2l7,0c-0.63,0.84-1,1.87-1,3c0,2.76,2.24,5,5,5 c0.34,0,0.68-0.03,1-0.1V21z\"/>";
    private const string RenameIcon = "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>";

    /// <summary>
    /// Text being edited. Open overwrites it from Name each time, so leftovers from an earlier edit
    /// never show.
    /// </summary>
    private string _draft = string.Empty;
    /// <summary>
    /// Chooses which of the two branches BuildRenderTree emits.
    /// </summary>
    private bool _editing;

    /// <summary>
    /// The channel position whose name this button edits.
    /// </summary>
    [Parameter, EditorRequired] public long FrequencyHz { get; set; }
    /// <summary>
    /// The remembered name, or <see langword="null"/> when the position is unnamed.
    /// </summary>
    [Parameter] public string? Name { get; set; }
    /// <summary>
    /// View-unique HTML element id prefix.
    /// </summary>
    [Parameter, EditorRequired] public string IdPrefix { get; set; } = string.Empty;

    [Inject] private IScannerControl Control { get; set; } = default!;
    [Inject] private IStringLocalizer<UiText> Text { get; set; } = default!;

    /// <summary>
    /// Id of the icon button. For example, prefix "scan" and 146520000 give "scan-name-146520000".
    /// Close passes it to FocusNext.
    /// </summary>
    private string ButtonId => $"{IdPrefix}-name-{FrequencyHz}";

    /// <summary>
    /// Each call site has a fixed sequence number so the renderer can match elements across
    /// renders. The editor branch uses 0 to 33 and the button branch 34 to 42, so the two never
    /// share a number.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (_editing)
        {
            builder.OpenElement(0, "span");
            builder.AddAttribute(1, "class", "selrovel-name-editor");
            builder.OpenElement(2, "input");
            builder.AddAttribute(3, "id", $"{IdPrefix}-name-input-{FrequencyHz}");
            builder.AddAttribute(4, "type", "text");
            builder.AddAttribute(5, "maxlength", "60");
            // The value is reset from _draft on every render, so the oninput handler must update
            // _draft or a rerender would discard typed text.
            builder.AddAttribute(6, "value", _draft);
            builder.AddAttribute(7, "aria-label", (string)Text["Channel_NameLabel"]);
            builder.AddAttribute(8, "placeholder", (string)Text["Channel_NameLabel"]);
            builder.AddAttribute(9, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this, change =>
            {
                _draft = change.Value?.ToString() ?? string.Empty;
            }));
            // Enter and Escape reach Save and Close through OnKey.
            builder.AddAttribute(10, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKey));
            builder.CloseElement();
            builder.AddMarkupContent(11, "\r\n        ");

            builder.OpenComponent<MudButton>(12);
            builder.AddComponentParameter(13, "id", $"{IdPrefix}-name-save-{FrequencyHz}");
            builder.AddComponentParameter(14, "Size", Size.Small);
            builder.AddComponentParameter(15, "Variant", Variant.Filled);
            builder.AddComponentParameter(16, "Color", Color.Primary);
            builder.AddComponentParameter(17, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
            builder.AddAttribute(18, "ChildContent", (RenderFragment)(content => content.AddContent(19, (string)Text["Channel_SaveButton"])));
            builder.CloseComponent();
            builder.AddMarkupContent(20, "\r\n        ");

            builder.OpenComponent<MudButton>(21);
            builder.AddComponentParameter(22, "id", $"{IdPrefix}-name-cancel-{FrequencyHz}");
            builder.AddComponentParameter(23, "Size", Size.Small);
            builder.AddComponentParameter(24, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            builder.AddAttribute(25, "ChildContent", (RenderFragment)(content => content.AddContent(26, (string)Text["Channel_Cancel"])));
            builder.CloseComponent();

            // Forget is offered only when a name already exists.
            if (Name != null)
            {
                builder.OpenComponent<MudButton>(27);
                builder.AddComponentParameter(28, "id", $"{IdPrefix}-name-forget-{FrequencyHz}");
                builder.AddComponentParameter(29, "Size", Size.Small);
                builder.AddComponentParameter(30, "Color", Color.Error);
                builder.AddComponentParameter(31, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Forget));
                builder.AddAttribute(32, "ChildContent", (RenderFragment)(content => content.AddContent(33, (string)Text["Channel_Forget"])));
                builder.CloseComponent();
            }
            builder.CloseElement();
            // Returning here keeps the icon button from rendering alongside the editor.
            return;
        }

        // The label, tooltip and icon all depend on whether Name is null: unnamed positions get
        // the save wording and icon, named ones the rename wording and icon.
        var label = (string)Text[Name == null ? "Channel_Save" : "Channel_Rename"];
        builder.OpenComponent<MudTooltip>(34);
        builder.AddComponentParameter(35, "Text", label);
        builder.AddAttribute(36, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudIconButton>(37);
            content.AddComponentParameter(38, "id", ButtonId);
            content.AddComponentParameter(39, "Size", Size.Small);
            content.AddComponentParameter(40, "aria-label", label);
            content.AddComponentParameter(41, "Icon", Name == null ? SaveIcon : RenameIcon);
            content.AddComponentParameter(42, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Open));
            content.CloseComponent();
        }));
        builder.CloseComponent();
    }

    private void Open()
    {
        // Renaming starts from the current name, and an unnamed position starts empty.
        _draft = Name ?? string.Empty;
        _editing = true;
        FocusNext($"{IdPrefix}-name-input-{FrequencyHz}");
    }
    private void Close()
    {
        _editing = false;
        FocusNext(ButtonId);
    }
    private void Save()
    {
        // Blank input is a no-op rather than an implicit Forget: the user can distinguish the two explicitly with their separate buttons.
        if (!string.IsNullOrWhiteSpace(_draft))
        {
            // The name is trimmed before saving, so "  Tower  " is stored as "Tower".
            // Whitespace-only input such as "   " skips the call.
            Control.SaveChannel(FrequencyHz, _draft.Trim());
            // Close runs only after a successful save, so blank input leaves the editor open.
            Close();
        }
    }
    private void Forget()
    {
        // The name is removed, then the editor closes and focus returns to the icon button.
        Control.ForgetChannel(FrequencyHz);
        Close();
    }
    private void OnKey(KeyboardEventArgs key)
    {
        // Other keys are ignored here. Typed characters reach _draft through oninput.
        if (key.Key == "Enter") Save();
        else if (key.Key == "Escape") Close();
    }
}
