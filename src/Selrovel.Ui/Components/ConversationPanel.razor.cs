/*
 * Renders the scanner's conversation as a Blazor render tree. It shows a heading row with a
 * fresh-start button, then either an empty note or channel checkboxes, the list of heard
 * transmissions filtered by those checkboxes and, when available, a button for older conversation.
 * The rows come from a list reference read from ScannerState.Current.Conversation in
 * OnInitialized, which is replaced only when the Changed event brings a different list instance.
 * The channel selection lives only in this component and filters rows at render time. Row buttons
 * call IScannerControl to go to or let go of a channel, and the IQ button calls the cascaded
 * opener.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Selrovel.Licensing;
using Selrovel.Ui.Resources;
using Selrovel.Ui.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Selrovel.Ui.Components;

/// <summary>What the scanner has heard: each transmission, who sent it and what was said. From a row the channel
/// can be gone to or let go again, and its IQ recording opened.</summary>
public class ConversationPanel : ComponentBase, IDisposable
{
    [Inject] private IScannerControl Control { get; set; } = default!;
    [Inject] private ScannerState Scanner { get; set; } = default!;
    [Inject] private IStringLocalizer<UiText> Text { get; set; } = default!;

    /// <summary>Opens the IQ recorder on records at a frequency; null when there is none to offer.</summary>
    [CascadingParameter] public Action<long?, string?>? IqOpener { get; set; }

    /// <summary>
    /// Compared by reference in OnScannerChanged, so that handler re-renders only when ScannerState
    /// hands out a different list instance, not when the contents of this same instance change.
    /// </summary>
    private IReadOnlyList<ConversationView> _view = Array.Empty<ConversationView>();

    /// <summary>The channels (by frequency) currently selected to be heard in full. Empty means every channel is
    /// heard; frequencies not in the current run are harmlessly ignored.</summary>
    private readonly HashSet<long> _chosen = new();

    /// <inheritdoc />
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers are literals split across methods: 11–34 in RenderChannels, 35–39 and
        // 91–98 here, and 40–90 in RenderSaid. Any new frame needs a number not already used.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", "conversation");
        builder.OpenElement(2, "div");
        builder.AddAttribute(3, "class", "selrovel-heading-row");
        builder.OpenComponent<FreshStartButton>(4);
        builder.AddComponentParameter(5, "Id", "fresh-start-conversation");
        builder.CloseComponent();
        builder.CloseElement();
        // The older-conversation button sits only in the non-empty branch, so it is not offered
        // while the list is empty, even if HasOlderConversation is true.
        if (_view.Count == 0)
        {
            builder.OpenComponent<MudText>(6);
            builder.AddComponentParameter(7, "id", "conversation-empty");
            builder.AddComponentParameter(8, "Typo", Typo.body2);
            builder.AddAttribute(9, "ChildContent", (RenderFragment)(content => content.AddContent(10, EmptyText())));
            builder.CloseComponent();
        }
        else
        {
            RenderChannels(builder);
            builder.AddMarkupContent(35, "\r\n        ");
            builder.OpenElement(36, "ol");
            builder.AddAttribute(37, "id", "conversation-list");
            builder.AddAttribute(38, "class", "selrovel-conversation");
            builder.AddAttribute(39, "aria-live", "off");
            // With nothing chosen every row shows. Otherwise only rows whose exact frequency is in
            // _chosen show; for example, choosing only 145500000 hides a row at 446006250.
            foreach (var said in _view.Where(heard => _chosen.Count == 0 || _chosen.Contains(heard.FrequencyHz)))
                RenderSaid(builder, said);
            builder.CloseElement();
            if (Scanner.Current.HasOlderConversation)
            {
                builder.OpenComponent<MudButton>(91);
                builder.AddComponentParameter(92, "id", "conversation-older");
                builder.AddComponentParameter(93, "Size", Size.Small);
                builder.AddComponentParameter(94, "Variant", Variant.Text);
                builder.AddComponentParameter(95, "StartIcon", Icons.Material.Filled.History);
                builder.AddComponentParameter(96, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => Control.ShowOlderConversation()));
                builder.AddAttribute(97, "ChildContent",
                    (RenderFragment)(content => content.AddContent(98, (string)Text["Conversation_Older"])));
                builder.CloseComponent();
            }
        }
        builder.CloseElement();
    }

    /// <summary>The note shown while nothing has been heard, naming the fresh start when there was one.</summary>
    private string EmptyText() => Scanner.Current.FreshStartAt is { } freshStart
        ? Text["Conversation_Empty_Fresh", freshStart.ToString("t", CultureInfo.CurrentCulture)]
        : Text["Conversation_Empty"];

    /// <summary>The channel checkboxes, with a button to hear every channel again once some are chosen.</summary>
    private void RenderChannels(RenderTreeBuilder builder)
    {
        builder.OpenElement(11, "div");
        builder.AddAttribute(12, "id", "conversation-channels");
        builder.AddAttribute(13, "class", "selrovel-presets");
        builder.AddAttribute(14, "role", "group");
        builder.AddAttribute(15, "aria-label", (string)Text["Conversation_Channels"]);
        builder.OpenElement(16, "span");
        builder.AddAttribute(17, "class", "selrovel-tags-title");
        builder.AddContent(18, (string)Text["Conversation_Channels"]);
        builder.CloseElement();
        // Channels() is recomputed from _view on every render, so a channel appears or disappears
        // with the rows it comes from.
        foreach (var (hz, name) in Channels())
        {
            builder.OpenElement(19, "label");
            builder.AddAttribute(20, "class", "selrovel-conversation-channel");
            // Keying by frequency keeps each label and checkbox tied to its channel when channels
            // are added or reordered, so the checked state does not slide onto a neighbour.
            builder.SetKey(hz);
            builder.OpenElement(21, "input");
            builder.AddAttribute(22, "id", $"conversation-channel-{hz}");
            builder.AddAttribute(23, "type", "checkbox");
            // Bound from _chosen on each render, so the box always reflects the selection rather
            // than its own leftover DOM state.
            builder.AddAttribute(24, "checked", _chosen.Contains(hz));
            builder.AddAttribute(25, "onchange",
                EventCallback.Factory.Create<ChangeEventArgs>(this, change => Choose(hz, change.Value is true)));
            builder.CloseElement();
            builder.AddContent(26, " ");
            builder.AddContent(27, name);
            builder.CloseElement();
        }
        // Emptying the set means every channel is heard, so the button is shown only when it would
        // change something.
        if (_chosen.Count > 0)
        {
            builder.OpenComponent<MudButton>(28);
            builder.AddComponentParameter(29, "id", "conversation-all");
            builder.AddComponentParameter(30, "Size", Size.Small);
            builder.AddComponentParameter(31, "Variant", Variant.Text);
            builder.AddComponentParameter(32, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => _chosen.Clear()));
            builder.AddAttribute(33, "ChildContent",
                (RenderFragment)(content => content.AddContent(34, (string)Text["Conversation_All"])));
            builder.CloseComponent();
        }
        builder.CloseElement();
    }

    /// <summary>One row of the conversation: when, who, the actions on its channel, where and how long, and the
    /// words said.</summary>
    private void RenderSaid(RenderTreeBuilder builder, ConversationView said)
    {
        builder.OpenElement(40, "li");
        builder.AddAttribute(41, "class", "selrovel-said-row");
        // Rows are keyed by the pair of time and frequency. Each row must have a distinct pair,
        // since Blazor rejects duplicate keys among siblings.
        builder.SetKey((said.At, said.FrequencyHz));
        builder.OpenElement(42, "span");
        builder.AddAttribute(43, "class", "selrovel-said-time");
        builder.AddContent(44, (string)Text["Format_Time", said.At]);
        builder.CloseElement();
        builder.AddMarkupContent(45, "\r\n                    ");
        builder.OpenElement(46, "span");
        builder.AddAttribute(47, "class", "selrovel-said-who");
        // An unnamed sender is shown by frequency in MHz; for example, 145500000 Hz is passed to
        // Format_Mhz as 145.5.
        builder.AddContent(48, said.Name ?? Text["Format_Mhz", said.FrequencyHz / 1e6].Value);
        builder.CloseElement();

        // A row counts as gone to when any VFO sits on exactly this frequency and is held. This
        // single flag picks the tooltip, label, colour, icon and click action, and the lambda
        // captures its value from this render.
        var goneTo = Scanner.Current.Vfos.Any(vfo => vfo.FrequencyHz == said.FrequencyHz && vfo.IsHeld);
        builder.OpenComponent<MudTooltip>(49);
        builder.AddComponentParameter(50, "Text", (string)Text[goneTo ? "Vfo_LetGo" : "Recent_GoTo_Tip"]);
        builder.AddAttribute(51, "ChildContent", (RenderFragment)(content =>
        {
            content.OpenComponent<MudIconButton>(52);
            content.AddComponentParameter(53, "data-goto", said.FrequencyHz);
            content.AddComponentParameter(54, "Size", Size.Small);
            content.AddComponentParameter(55, "aria-label", Text[goneTo ? "Vfo_LetGo" : "Recent_GoTo"]);
            content.AddComponentParameter(56, "Color", goneTo ? Color.Warning : Color.Default);
            content.AddComponentParameter(57, "Icon",
                goneTo ? Icons.Material.Filled.PlayArrow : Icons.Material.Filled.GpsFixed);
            content.AddComponentParameter(58, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () =>
            {
                // A held channel is released with SetHeld(false); any other channel is tuned with
                // GoTo.
                if (goneTo) Control.SetHeld(said.FrequencyHz, false);
                else Control.GoTo(said.FrequencyHz);
            }));
            content.CloseComponent();
        }));
        builder.CloseComponent();

        // The IQ button appears only when an opener is cascaded and the licence allows IQ files.
        // It passes this row's frequency and null as the second argument.
        if (IqOpener != null && Scanner.Current.Licence.Allows(Feature.IqFiles))
        {
            builder.OpenComponent<MudTooltip>(59);
            builder.AddComponentParameter(60, "Text", (string)Text["Iq_Row"]);
            builder.AddAttribute(61, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<MudIconButton>(62);
                content.AddComponentParameter(63, "data-iq", said.FrequencyHz);
                content.AddComponentParameter(64, "Size", Size.Small);
                content.AddComponentParameter(65, "aria-label", Text["Iq_Row"]);
                content.AddComponentParameter(66, "Icon", Icons.Material.Filled.GraphicEq);
                content.AddComponentParameter(67, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => IqOpener!.Invoke(said.FrequencyHz, null)));
                content.CloseComponent();
            }));
            builder.CloseComponent();
        }

        builder.OpenElement(68, "span");
        builder.AddAttribute(69, "class", "selrovel-note");
        // When a name filled the who column, the frequency is repeated here. An unnamed row
        // already shows its frequency as who, so it is not shown twice.
        if (said.Name != null)
        {
            builder.OpenElement(70, "span");
            builder.AddAttribute(71, "class", "selrovel-said-where");
            builder.AddContent(72, (string)Text["Format_Mhz", said.FrequencyHz / 1e6]);
            builder.CloseElement();
            builder.AddMarkupContent(73, " ·\r\n");
        }
        builder.AddContent(74, said.RangeName);
        builder.AddMarkupContent(75, " · ");
        // TotalSeconds is a fractional double, so how many decimals show is decided by the
        // Format_Seconds resource.
        builder.AddContent(76, (string)Text["Format_Seconds", said.Duration.TotalSeconds]);
        builder.CloseElement();

        // Parts take precedence: Words is consulted only when the transmission has no parts.
        if (said.Parts.Count > 0)
        {
            builder.OpenComponent<SaidParts>(77);
            builder.AddComponentParameter(78, "Parts", said.Parts);
            builder.CloseComponent();
        }
        else
        {
            // A Words value outside these four cases renders no text line for the row.
            switch (said.Words)
            {
                case SaidText.Written:
                    builder.OpenElement(79, "div");
                    builder.AddAttribute(80, "class", "selrovel-said");
                    builder.AddContent(81, said.Text);
                    builder.CloseElement();
                    break;
                case SaidText.Pending:
                    builder.OpenElement(82, "div");
                    builder.AddAttribute(83, "class", "selrovel-said selrovel-note");
                    builder.AddContent(84, (string)Text["Conversation_Pending"]);
                    builder.CloseElement();
                    break;
                case SaidText.Inaudible:
                    builder.OpenElement(85, "div");
                    builder.AddAttribute(86, "class", "selrovel-said selrovel-note");
                    builder.AddContent(87, (string)Text["Conversation_Inaudible"]);
                    builder.CloseElement();
                    break;
                case SaidText.NotWritten:
                    builder.OpenElement(88, "div");
                    builder.AddAttribute(89, "class", "selrovel-said selrovel-note");
                    builder.AddContent(90, (string)Text["Conversation_NotWritten"]);
                    builder.CloseElement();
                    break;
            }
        }
        builder.CloseElement();
    }

    /// <inheritdoc />
    protected override void OnInitialized()
    {
        // Reads the current list before subscribing, so the first render has data without waiting
        // for a change event.
        _view = Scanner.Current.Conversation;
        // Removed again in Dispose. Without that, ScannerState would keep calling into this
        // component after it leaves the page.
        Scanner.Changed += OnScannerChanged;
    }

    /// <summary>The channels heard in this conversation, distinct and in the order they appear. The name doubles
    /// as the label (a channel is a sender, and a sender is who was heard); a frequency with no name reads as its
    /// frequency.</summary>
    private IEnumerable<(long Hz, string Name)> Channels() => _view
        .DistinctBy(said => said.FrequencyHz)
        .Select(said => (said.FrequencyHz, said.Name ?? Text["Format_Mhz", said.FrequencyHz / 1e6].Value));


    /// <summary>Adds or removes a channel from the selection.</summary>
    private void Choose(long frequencyHz, bool chosen)
    {
        // HashSet Add and Remove ignore a frequency that is already present or absent, so repeated
        // change events are harmless.
        if (!chosen) _chosen.Remove(frequencyHz);
        else _chosen.Add(frequencyHz);
    }

    /// <summary>
    /// InvokeAsync runs the check on the component's dispatcher whatever thread raised Changed. The
    /// returned task is not awaited.
    /// </summary>
    private void OnScannerChanged() => InvokeAsync(() =>
    {
        // Replacing _view and calling StateHasChanged happen only for a new list reference, which
        // avoids re-rendering on every unrelated scanner change.
        if (!ReferenceEquals(Scanner.Current.Conversation, _view))
        {
            _view = Scanner.Current.Conversation;
            StateHasChanged();
        }
    });

    /// <inheritdoc />
    public void Dispose() => Scanner.Changed -= OnScannerChanged;
}
