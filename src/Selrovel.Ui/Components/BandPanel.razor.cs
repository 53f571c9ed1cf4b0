/*
 * Shows the scanner's bands, tags and region as groups of checkboxes, and holds a small form for
 * adding or editing a user-defined frequency range. On start the component copies the lists it
 * draws from ScannerState into its own fields and subscribes to ScannerState.Changed. Each later
 * change is compared with those copies, and the panel redraws only when one of them differs. Every
 * click or selection calls IScannerControl and changes no local state. The new values come back
 * through Changed. The range form is local state until Save checks it and hands a finished range
 * to the control, so typed text survives redraws caused by other changes.
 */
using System.Globalization;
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
/// Renders by hand-written render-tree code. It unsubscribes from the scanner state on dispose so
/// that a removed panel is no longer called back.
/// </summary>
public class BandPanel : KeyboardComponent, IDisposable
{
    /// <summary>
    /// Source of the band, tag, region and receiver data that the panel copies and compares.
    /// </summary>
    [Inject] private ScannerState Scanner { get; set; } = null!;
    [Inject] private IStringLocalizer<UiText> Text { get; set; } = null!;
    /// <summary>
    /// Receives every user action. The panel never edits its copies directly; it waits for
    /// ScannerState.Changed to report the result.
    /// </summary>
    [Inject] private IScannerControl Control { get; set; } = null!;
    /// <summary>
    /// Optional callback from a parent. When it is null, no band row gets an IQ button. The rows
    /// call it with null as the first argument and the band's name as the second.
    /// </summary>
    [CascadingParameter] public Action<long?, string>? IqOpener { get; set; }
    /// <summary>
    /// Copies of the scanner lists taken at the last redraw. OnScannerChanged compares them element
    /// by element with the live state to decide whether to redraw.
    /// </summary>
    private IReadOnlyList<BandView> _bands = Array.Empty<BandView>();
    /// <summary>
    /// Derived from the band, tag and untagged fields by HearGroups.Of, and rebuilt whenever they
    /// change. It is never compared directly.
    /// </summary>
    private IReadOnlyList<HearGroup> _groups = Array.Empty<HearGroup>();
    private IReadOnlyList<PresetView> _presets = Array.Empty<PresetView>();
    private IReadOnlyList<RegionView> _regions = Array.Empty<RegionView>();
    /// <summary>
    /// Id of the selected region. It decides which option is marked selected.
    /// </summary>
    private string _region = string.Empty;
    /// <summary>
    /// One display name per receiver, by position. Receiver selects appear only when this holds
    /// more than one name. Option values are positions in this list.
    /// </summary>
    private IReadOnlyList<string> _receiverNames = Array.Empty<string>();

    private IReadOnlyList<TagView> _tags = Array.Empty<TagView>();
    /// <summary>
    /// Number of saved channels that carry no tag. Together with _untaggedOn it feeds the saved
    /// group, the master checkbox and the "nothing on" notice.
    /// </summary>
    private int _untaggedCount;
    private bool _untaggedOn = true;
    /// <summary>
    /// Receiver chosen for untagged channels. Null means any receiver.
    /// </summary>
    private int? _untaggedReceiver;
    /// <summary>
    /// Finds a band's position in the full band list, matching by reference or by name, so that
    /// element ids such as "band-2" stay tied to the whole list rather than to the band's place
    /// inside its group. For example, the third band in _bands gets "band-2" even when it is first
    /// in its group. A band that is not found gives -1, and its ids become "band--1".
    /// </summary>
    private int IndexOf(BandView band)
    {
        for (int index = 0; index < _bands.Count; index++)
        {
            if (ReferenceEquals(_bands[index], band) || _bands[index].Name == band.Name) return index;
        }
        return -1;
    }

    /// <summary>
    /// Id of the element that opened the range form. Close sends focus back to it. Add sets it to
    /// the add button and Edit to the band's edit button.
    /// </summary>
    private string _opener = AddButton;

    // What the form holds, as the user typed it. Null when it is not
    // open.
    private RangeForm? _form;
    /// <summary>
    /// Localized message shown in the range form. Null hides the alert. Add, Edit and Close clear
    /// it; Save sets it when a check fails.
    /// </summary>
    private string? _error;

    /// <summary>
    /// Element id of the add-range button, and the first value of _opener.
    /// </summary>
    private const string AddButton = "range-add";

    /// <summary>
    /// Turns the three-way hear state into an aria-checked value. The native checked attribute is
    /// set only for On, so a group that is partly on shows an empty box while assistive tools read
    /// "mixed".
    /// </summary>
    private static string Checked(HearState state) => state switch
    {
        HearState.On => "true",
        HearState.Some => "mixed",
        _ => "false",
    };

    /// <summary>
    /// Sequence numbers are fixed per source position and repeat on each loop pass. This lets
    /// Blazor's diff match elements between renders. New calls need new, increasing numbers rather
    /// than reused ones.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no bands nothing is drawn at all: not the region selector, not the list, not the
        // exclusion panel.
        if (_bands.Count == 0) return;

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", "bands");
        builder.OpenComponent<SettingGroup>(2);
        builder.AddComponentParameter(3, "Id", "scan-hear");
        builder.AddComponentParameter(4, "Title", Text["Scan_Group_hear"].Value);
        builder.AddComponentParameter(5, "Note", Text["Bands_Tip"].Value);
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(group =>
        {
            // The region row appears only when the scanner reports regions. The setting group
            // around it is drawn either way.
            if (_regions.Count > 0)
            {
                group.OpenComponent<SettingRow>(7);
                group.AddComponentParameter(8, "Id", "region");
                group.AddComponentParameter(9, "For", "region-select");
                group.AddComponentParameter(10, "Label", Text["Region_Label"].Value);
                group.AddComponentParameter(11, "Tip", Text["Region_Tip"].Value);
                group.AddAttribute(12, "ChildContent", (RenderFragment)(row =>
                {
                    row.OpenElement(13, "select");
                    row.AddAttribute(14, "id", "region-select");
                    // A missing or non-string value becomes an empty string. The selection shown
                    // changes only after the scanner reports the new region through Changed.
                    row.AddAttribute(15, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                        change => Control.SetRegion(change.Value as string ?? string.Empty)));
                    foreach (var region in _regions)
                    {
                        row.OpenElement(16, "option");
                        row.AddAttribute(17, "value", region.Id);
                        // Blazor writes a boolean attribute only when it is true, so only the
                        // option matching _region carries selected.
                        row.AddAttribute(18, "selected", region.Id == _region);
                        // Each region's label is looked up by a key built from its id, so every
                        // region id needs a matching resource entry.
                        row.AddContent(19, Text["Region_" + region.Id]);
                        row.CloseElement();
                    }
                    row.CloseElement();
                }));
                group.CloseComponent();
            }
        }));
        builder.CloseComponent();
        // Markup spaces keep the whitespace that the inline elements would have between them in
        // markup.
        builder.AddMarkupContent(20, " ");
        builder.OpenElement(21, "div");
        builder.AddAttribute(22, "id", "hear-list");
        builder.AddAttribute(23, "class", "selrovel-hear");

        builder.OpenElement(24, "div");
        builder.AddAttribute(25, "id", "hear-everything");
        builder.AddAttribute(26, "class", "selrovel-hear-group selrovel-hear-master");
        // The master checkbox state depends on every band, every tag and the untagged channels
        // together. It is not taken from the groups.
        var everything = HearGroups.EverythingState(_bands, _tags, _untaggedCount, _untaggedOn);
        builder.OpenElement(27, "label");
        builder.AddAttribute(28, "class", "selrovel-hear-heading");
        builder.AddAttribute(29, "title", Text["Hear_Group_Tip"]);
        builder.OpenElement(30, "input");
        builder.AddAttribute(31, "id", "preset-everything");
        builder.AddAttribute(32, "type", "checkbox");
        builder.AddAttribute(33, "checked", everything == HearState.On);
        builder.AddAttribute(34, "aria-checked", Checked(everything));
        builder.AddAttribute(35, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            change => Control.SetEverything(change.Value is true)));
        builder.CloseElement();
        builder.AddMarkupContent(36, " ");
        builder.AddContent(37, Text["Preset_everything"]);
        builder.CloseElement();
        builder.CloseElement();

        // Each group's block is keyed by its id, so a group appearing or disappearing does not
        // make Blazor reuse the wrong block's elements and checkbox states.
        foreach (var group in _groups)
        {
            var state = group.State;
            builder.OpenElement(38, "div");
            builder.AddAttribute(39, "id", "hear-" + group.Id);
            builder.AddAttribute(40, "class", "selrovel-hear-group");
            builder.SetKey(group.Id);
            builder.OpenElement(41, "label");
            builder.AddAttribute(42, "class", "selrovel-hear-heading");
            builder.AddAttribute(43, "title", Text["Hear_Group_Tip"]);
            // Exclusive groups toggle only their first band, so they rely on having at least one
            // band when clicked. The saved group switches saved-channel scanning. Any other group
            // with bands switches all of them together. A non-exclusive group with no bands and no
            // "saved" id gets a title but no checkbox.
            if (group.IsExclusive)
            {
                builder.OpenElement(44, "input");
                builder.AddAttribute(45, "id", "preset-" + group.Id);
                builder.AddAttribute(46, "type", "checkbox");
                builder.AddAttribute(47, "checked", state == HearState.On);
                builder.AddAttribute(48, "aria-checked", Checked(state));
                builder.AddAttribute(49, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    change => Control.SetBandEnabled(group.Bands[0].Name, change.Value is true)));
                builder.CloseElement();
            }
            else if (group.Id == "saved")
            {
                builder.OpenElement(50, "input");
                builder.AddAttribute(51, "id", "preset-" + group.Id);
                builder.AddAttribute(52, "type", "checkbox");
                builder.AddAttribute(53, "checked", state == HearState.On);
                builder.AddAttribute(54, "aria-checked", Checked(state));
                builder.AddAttribute(55, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    change => Control.SetSavedScanned(change.Value is true)));
                builder.CloseElement();
            }
            else if (group.Bands.Count > 0)
            {
                builder.OpenElement(56, "input");
                builder.AddAttribute(57, "id", "preset-" + group.Id);
                builder.AddAttribute(58, "type", "checkbox");
                builder.AddAttribute(59, "checked", state == HearState.On);
                builder.AddAttribute(60, "aria-checked", Checked(state));
                builder.AddAttribute(61, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    change => Control.SetBandsEnabled([.. group.Bands.Select(band => band.Name)], change.Value is true)));
                builder.CloseElement();
            }
            // Three fixed group ids take their title from "Hear_Group_" keys. Every other id is
            // treated as a preset and looked up under "Preset_".
            builder.AddContent(62, group.Id is "own" or "other" or "saved"
                ? Text["Hear_Group_" + group.Id]
                : Text["Preset_" + group.Id]);
            builder.CloseElement();

            // A group with parts draws one sub-block per part, each with its own checkbox, note
            // and band rows. Without parts, the group's bands are drawn as one set of rows. The
            // part checkbox acts on that part's bands only.
            if (group.Parts.Count > 0)
            {
                foreach (var part in group.Parts)
                {
                    var partState = part.State;
                    builder.OpenElement(63, "div");
                    builder.AddAttribute(64, "id", "hear-" + group.Id + "-" + part.Id);
                    builder.AddAttribute(65, "class", "selrovel-hear-part");
                    // Keyed by part id. The key is needed only among siblings in the same group,
                    // and the element ids also include the group id.
                    builder.SetKey(part.Id);
                    builder.OpenElement(66, "label");
                    builder.AddAttribute(67, "class", "selrovel-hear-heading selrovel-hear-part-heading");
                    builder.AddAttribute(68, "title", Text["Hear_Part_Tip"]);
                    builder.OpenElement(69, "input");
                    builder.AddAttribute(70, "id", "part-" + group.Id + "-" + part.Id);
                    builder.AddAttribute(71, "type", "checkbox");
                    builder.AddAttribute(72, "checked", partState == HearState.On);
                    builder.AddAttribute(73, "aria-checked", Checked(partState));
                    builder.AddAttribute(74, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                        change => Control.SetBandsEnabled([.. part.Bands.Select(band => band.Name)], change.Value is true)));
                    builder.CloseElement();
                    builder.AddMarkupContent(75, " ");
                    builder.AddContent(76, Text["Hear_Part_" + part.Id]);
                    builder.CloseElement();
                    builder.AddMarkupContent(77, " ");
                    builder.OpenComponent<MudText>(78);
                    builder.AddComponentParameter(79, "Typo", Typo.caption);
                    builder.AddComponentParameter(80, "Class", "d-block selrovel-hear-part-note");
                    builder.AddAttribute(81, "ChildContent", (RenderFragment)(note =>
                    {
                        note.AddContent(82, Text["Hear_Part_" + part.Id + "_Note"]);
                        note.AddContent(83, " ");
                        // Each part note ends with a glossary link. Its "Where" value includes the
                        // part id, which keeps the links apart.
                        note.OpenComponent<GlossaryTerm>(84);
                        note.AddComponentParameter(85, "Term", "wavelength");
                        note.AddComponentParameter(86, "Where", "hear-" + part.Id);
                        note.CloseComponent();
                    }));
                    builder.CloseComponent();
                    builder.AddMarkupContent(87, " ");
                    builder.AddContent(88, Rows(part.Bands));
                    builder.CloseElement();
                }
            }
            else
            {
                builder.AddContent(89, Rows(group.Bands));
            }

            // The saved group lists each tag after any band rows, then an untagged row. Tag
            // element ids use the position in group.Tags, while the render key uses the tag name,
            // so a renamed or reordered tag gets a new element.
            if (group.Id == "saved")
            {
                builder.OpenElement(90, "div");
                builder.AddAttribute(91, "class", "selrovel-bands");
                for (var index = 0; index < group.Tags.Count; index++)
                {
                    var tag = group.Tags[index];
                    builder.OpenElement(92, "span");
                    builder.AddAttribute(93, "id", $"tag-{index}-row");
                    builder.AddAttribute(94, "class", "selrovel-band");
                    builder.SetKey(tag.Name);
                    builder.OpenElement(95, "label");
                    builder.OpenElement(96, "input");
                    builder.AddAttribute(97, "id", $"tag-{index}");
                    builder.AddAttribute(98, "type", "checkbox");
                    builder.AddAttribute(99, "checked", tag.IsScanned);
                    builder.AddAttribute(100, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                        change => Control.SetTagScanned(tag.Name, change.Value is true)));
                    builder.CloseElement();
                    builder.AddMarkupContent(101, " ");
                    builder.AddContent(102, tag.Name);
                    builder.AddContent(103, " ");
                    builder.OpenElement(104, "span");
                    builder.AddAttribute(105, "class", "selrovel-band-count");
                    // Exactly one channel uses the singular key. Every other count, zero included,
                    // is passed as a format argument to the plural key.
                    builder.AddContent(106, tag.ChannelCount == 1 ? Text["Band_Channels_One"] : Text["Band_Channels", tag.ChannelCount]);
                    builder.CloseElement();
                    builder.CloseElement();
                    // The receiver choice is offered only when there are at least two receivers.
                    // With one receiver there is nothing to choose.
                    if (_receiverNames.Count > 1)
                    {
                        builder.AddContent(107, ReceiverChoice($"tag-{index}-receiver", tag.ReceiverIndex,
                            receiver => Control.SetTagReceiver(tag.Name, receiver)));
                    }
                    builder.CloseElement();
                }
                // The untagged row appears only when some saved channels have no tag. Its checkbox
                // reflects the group's UntaggedOn, not the panel's copy.
                if (group.UntaggedCount > 0)
                {
                    builder.OpenElement(108, "span");
                    builder.AddAttribute(109, "id", "tag-untagged-row");
                    builder.AddAttribute(110, "class", "selrovel-band");
                    builder.OpenElement(111, "label");
                    builder.OpenElement(112, "input");
                    builder.AddAttribute(113, "id", "tag-untagged");
                    builder.AddAttribute(114, "type", "checkbox");
                    builder.AddAttribute(115, "checked", group.UntaggedOn);
                    builder.AddAttribute(116, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                        change => Control.SetUntaggedScanned(change.Value is true)));
                    builder.CloseElement();
                    builder.AddMarkupContent(117, " ");
                    builder.AddContent(118, Text["Hear_Untagged"]);
                    builder.AddContent(119, " ");
                    builder.OpenElement(120, "span");
                    builder.AddAttribute(121, "class", "selrovel-band-count");
                    builder.AddContent(122, group.UntaggedCount == 1 ? Text["Band_Channels_One"] : Text["Band_Channels", group.UntaggedCount]);
                    builder.CloseElement();
                    builder.CloseElement();
                    if (_receiverNames.Count > 1)
                    {
                        // The control method is passed directly as the choose callback. It
                        // receives null for "any receiver" or a receiver position.
                        builder.AddContent(123, ReceiverChoice("tag-untagged-receiver", _untaggedReceiver, Control.SetUntaggedReceiver));
                    }
                    builder.CloseElement();
                }
                builder.CloseElement();
            }

            // The own group ends with either the add button or the range form, never both, because
            // there is a single _form. Opening an edit while the form is open replaces what was
            // typed.
            if (group.Id == "own")
            {
                if (_form == null)
                {
                    builder.OpenComponent<MudButton>(124);
                    builder.AddComponentParameter(125, "id", AddButton);
                    builder.AddComponentParameter(126, "Size", Size.Small);
                    builder.AddComponentParameter(127, "Variant", Variant.Outlined);
                    builder.AddComponentParameter(128, "StartIcon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M19 13h-6v6h-2v-6H5v-2h6V5h2v6h6v2z\"/>");
                    builder.AddComponentParameter(129, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Add));
                    builder.AddAttribute(130, "ChildContent", (RenderFragment)(button =>
                    {
                        button.AddContent(131, Text["Range_Add"]);
                    }));
                    builder.CloseComponent();
                }
                else
                {
                    builder.OpenComponent<MudPaper>(132);
                    builder.AddComponentParameter(133, "id", "range-form");
                    builder.AddComponentParameter(134, "Class", "selrovel-form pa-3 mt-3");
                    builder.AddComponentParameter(135, "Outlined", true);
                    // Escape anywhere in the form closes it and returns focus. Close is wrapped in
                    // a lambda because its optional parameter does not fit the callback shape on
                    // its own.
                    builder.AddComponentParameter(136, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this,
                        key => OnEscape(key, () => Close())));
                    builder.AddAttribute(137, "ChildContent", (RenderFragment)(form =>
                    {
                        form.OpenElement(138, "label");
                        form.AddAttribute(139, "for", "range-name");
                        form.AddContent(140, Text["Range_Name"]);
                        form.CloseElement();
                        form.AddMarkupContent(141, " ");
                        form.OpenElement(142, "input");
                        form.AddAttribute(143, "id", "range-name");
                        form.AddAttribute(144, "type", "text");
                        // The length limit comes from RangeRules, the same class that later checks
                        // the name, so the input and the check share one limit.
                        form.AddAttribute(145, "maxlength", RangeRules.MaxNameLength);
                        form.AddAttribute(146, "autocomplete", "off");
                        // Enter in any field of the form runs Save, as the Save button does.
                        form.AddAttribute(147, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, key => OnEnter(key, Save)));
                        form.AddAttribute(148, "value", BindConverter.FormatValue(_form!.Name));
                        // Binding on every keystroke keeps _form updated as the user types. The
                        // binder with SetUpdatesAttributeName stops a redraw from overwriting what
                        // is in the box. The text stays raw until Save parses it.
                        form.AddAttribute(149, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => _form!.Name = value!, _form!.Name));
                        form.SetUpdatesAttributeName("value");
                        form.CloseElement();
                        form.AddMarkupContent(150, " ");

                        form.OpenElement(151, "div");
                        form.AddAttribute(152, "class", "selrovel-form-pair");
                        form.OpenElement(153, "div");
                        form.OpenElement(154, "label");
                        form.AddAttribute(155, "for", "range-start");
                        form.AddContent(156, Text["Range_Start"]);
                        form.CloseElement();
                        form.AddMarkupContent(157, " ");
                        form.OpenElement(158, "input");
                        form.AddAttribute(159, "id", "range-start");
                        form.AddAttribute(160, "type", "text");
                        // Decimal inputmode only suggests a numeric keyboard. The field is still
                        // free text, which is why Save must parse it and can fail.
                        form.AddAttribute(161, "inputmode", "decimal");
                        form.AddAttribute(162, "autocomplete", "off");
                        form.AddAttribute(163, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, key => OnEnter(key, Save)));
                        form.AddAttribute(164, "value", BindConverter.FormatValue(_form!.StartMhz));
                        form.AddAttribute(165, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => _form!.StartMhz = value!, _form!.StartMhz));
                        form.SetUpdatesAttributeName("value");
                        form.CloseElement();
                        form.CloseElement();
                        form.AddMarkupContent(166, " ");
                        form.OpenElement(167, "div");
                        form.OpenElement(168, "label");
                        form.AddAttribute(169, "for", "range-end");
                        form.AddContent(170, Text["Range_End"]);
                        form.CloseElement();
                        form.AddMarkupContent(171, " ");
                        form.OpenElement(172, "input");
                        form.AddAttribute(173, "id", "range-end");
                        form.AddAttribute(174, "type", "text");
                        form.AddAttribute(175, "inputmode", "decimal");
                        form.AddAttribute(176, "autocomplete", "off");
                        form.AddAttribute(177, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, key => OnEnter(key, Save)));
                        form.AddAttribute(178, "value", BindConverter.FormatValue(_form!.EndMhz));
                        form.AddAttribute(179, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => _form!.EndMhz = value!, _form!.EndMhz));
                        form.SetUpdatesAttributeName("value");
                        form.CloseElement();
                        form.CloseElement();
                        form.CloseElement();
                        form.AddMarkupContent(180, " ");

                        form.OpenElement(181, "div");
                        form.AddAttribute(182, "class", "selrovel-form-pair");
                        // The tooltip wraps both the label and the input, so hovering either shows
                        // the step hint.
                        form.OpenComponent<MudTooltip>(183);
                        form.AddComponentParameter(184, "Text", Text["Range_Step_Tip"].Value);
                        form.AddComponentParameter(185, "RootClass", "selrovel-setting");
                        form.AddAttribute(186, "ChildContent", (RenderFragment)(setting =>
                        {
                            setting.OpenElement(187, "label");
                            setting.AddAttribute(188, "for", "range-step");
                            setting.AddContent(189, Text["Range_Step"]);
                            setting.CloseElement();
                            setting.AddMarkupContent(190, " ");
                            setting.OpenElement(191, "input");
                            setting.AddAttribute(192, "id", "range-step");
                            setting.AddAttribute(193, "type", "text");
                            setting.AddAttribute(194, "inputmode", "decimal");
                            setting.AddAttribute(195, "autocomplete", "off");
                            setting.AddAttribute(196, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, key => OnEnter(key, Save)));
                            setting.AddAttribute(197, "value", BindConverter.FormatValue(_form!.StepKhz));
                            setting.AddAttribute(198, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => _form!.StepKhz = value!, _form!.StepKhz));
                            setting.SetUpdatesAttributeName("value");
                            setting.CloseElement();
                        }));
                        form.CloseComponent();
                        form.AddMarkupContent(199, " ");
                        form.OpenComponent<MudTooltip>(200);
                        form.AddComponentParameter(201, "Text", Text["Range_Bandwidth_Tip"].Value);
                        form.AddComponentParameter(202, "RootClass", "selrovel-setting");
                        form.AddAttribute(203, "ChildContent", (RenderFragment)(setting =>
                        {
                            setting.OpenElement(204, "label");
                            setting.AddAttribute(205, "for", "range-bandwidth");
                            setting.AddContent(206, Text["Range_Bandwidth"]);
                            setting.CloseElement();
                            setting.AddMarkupContent(207, " ");
                            setting.OpenElement(208, "input");
                            setting.AddAttribute(209, "id", "range-bandwidth");
                            setting.AddAttribute(210, "type", "text");
                            setting.AddAttribute(211, "inputmode", "decimal");
                            setting.AddAttribute(212, "autocomplete", "off");
                            setting.AddAttribute(213, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, key => OnEnter(key, Save)));
                            setting.AddAttribute(214, "value", BindConverter.FormatValue(_form!.BandwidthKhz));
                            setting.AddAttribute(215, "oninput", EventCallback.Factory.CreateBinder(this, (string? value) => _form!.BandwidthKhz = value!, _form!.BandwidthKhz));
                            setting.SetUpdatesAttributeName("value");
                            setting.CloseElement();
                        }));
                        form.CloseComponent();
                        form.CloseElement();
                        form.AddMarkupContent(216, " ");

                        form.OpenElement(217, "label");
                        form.AddAttribute(218, "for", "range-modulation");
                        form.AddContent(219, Text["Range_Modulation"]);
                        form.CloseElement();
                        form.AddMarkupContent(220, " ");
                        form.OpenElement(221, "select");
                        form.AddAttribute(222, "id", "range-modulation");
                        form.AddAttribute(223, "value", BindConverter.FormatValue(_form!.Modulation));
                        // The modulation select binds on change rather than on input. Its options
                        // come straight from RangeRules.Modulations, and the form starts at the
                        // first one.
                        form.AddAttribute(224, "onchange", EventCallback.Factory.CreateBinder(this, (string? value) => _form!.Modulation = value!, _form!.Modulation));
                        form.SetUpdatesAttributeName("value");
                        foreach (var modulation in RangeRules.Modulations)
                        {
                            form.OpenElement(225, "option");
                            form.AddAttribute(226, "value", modulation);
                            form.AddContent(227, modulation);
                            form.CloseElement();
                        }
                        form.CloseElement();

                        // The alert appears only after a failed Save. Editing the fields does not
                        // clear it; only a new Add, Edit or Close does.
                        if (_error != null)
                        {
                            form.OpenComponent<MudAlert>(228);
                            form.AddComponentParameter(229, "id", "range-error");
                            form.AddComponentParameter(230, "Severity", Severity.Error);
                            form.AddComponentParameter(231, "Dense", true);
                            form.AddComponentParameter(232, "Class", "mt-2");
                            form.AddAttribute(233, "ChildContent", (RenderFragment)(alert =>
                            {
                                alert.AddContent(234, _error);
                            }));
                            form.CloseComponent();
                        }

                        form.OpenElement(235, "div");
                        form.AddAttribute(236, "class", "mt-2");
                        form.OpenComponent<MudButton>(237);
                        form.AddComponentParameter(238, "id", "range-save");
                        form.AddComponentParameter(239, "Size", Size.Small);
                        form.AddComponentParameter(240, "Variant", Variant.Filled);
                        form.AddComponentParameter(241, "Color", Color.Primary);
                        form.AddComponentParameter(242, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
                        form.AddAttribute(243, "ChildContent", (RenderFragment)(button =>
                        {
                            button.AddContent(244, Text["Range_Save"]);
                        }));
                        form.CloseComponent();
                        form.AddMarkupContent(245, " ");
                        form.OpenComponent<MudButton>(246);
                        form.AddComponentParameter(247, "id", "range-cancel");
                        form.AddComponentParameter(248, "Size", Size.Small);
                        // Cancel discards the typed values and refocuses the opener, as Escape
                        // does.
                        form.AddComponentParameter(249, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Close()));
                        form.AddAttribute(250, "ChildContent", (RenderFragment)(button =>
                        {
                            button.AddContent(251, Text["Range_Cancel"]);
                        }));
                        form.CloseComponent();
                        form.CloseElement();
                    }));
                    builder.CloseComponent();
                }
            }
            builder.CloseElement();
        }
        builder.CloseElement();

        // The notice appears when no band is enabled, no tag is scanned, and untagged channels are
        // either absent or switched off. For example, all bands off, no tags, and five untagged
        // channels with scanning on shows no notice. The same with untagged scanning off does show
        // it.
        if (!_bands.Any(band => band.IsEnabled) && !_tags.Any(tag => tag.IsScanned)
            && (_untaggedCount <= 0 || !_untaggedOn))
        {
            builder.OpenComponent<MudAlert>(252);
            builder.AddComponentParameter(253, "id", "bands-none");
            builder.AddComponentParameter(254, "Severity", Severity.Info);
            builder.AddComponentParameter(255, "Dense", true);
            builder.AddComponentParameter(256, "Class", "mt-2");
            builder.AddAttribute(257, "ChildContent", (RenderFragment)(alert =>
            {
                alert.AddContent(258, Text["Bands_NoneOn"]);
            }));
            builder.CloseComponent();
        }
        // The exclusion panel is always drawn after the list whenever there are bands.
        builder.OpenComponent<ExclusionPanel>(259);
        builder.CloseComponent();
        builder.CloseElement();
    }

    /// <summary>
    /// Copies everything it draws before subscribing, so the first render already matches the
    /// state, and OnScannerChanged has a baseline to compare with.
    /// </summary>
    protected override void OnInitialized()
    {
        _bands = Scanner.Bands;
        _tags = Scanner.Tags;
        _untaggedCount = Scanner.Current.UntaggedCount;
        _untaggedOn = Scanner.Current.IsUntaggedScanned;
        _untaggedReceiver = Scanner.Current.UntaggedReceiver;
        // Groups are built from the same copies just taken, so groups and flat lists agree.
        _groups = HearGroups.Of(_bands, _tags, _untaggedCount, _untaggedOn);
        _presets = Scanner.Current.Presets;
        _regions = Scanner.Current.Regions;
        _region = Scanner.Current.Region;
        _receiverNames = NamesOfReceivers();
        Scanner.Changed += OnScannerChanged;
    }
    /// <summary>
    /// Without unsubscribing, ScannerState would keep calling a removed component and keep it
    /// alive.
    /// </summary>
    public void Dispose() => Scanner.Changed -= OnScannerChanged;

    /// <summary>
    /// Builds one name per receiver, in receiver order. Each call gets the whole receiver list and
    /// the receiver's index, so names can depend on the other receivers.
    /// </summary>
    private IReadOnlyList<string> NamesOfReceivers()
    {
        var receivers = Scanner.Current.Receivers;
        return [.. receivers.Select(receiver => ReceiverNames.Of(Text, receivers, receiver.Index))];
    }

    // Re-render only when something we draw from the scanner state actually changed.
    private void OnScannerChanged() => InvokeAsync(() =>
    {
        // Receiver names are rebuilt first, because a change in receivers or in the localized text
        // can change them without any band or tag changing.
        var receiverNames = NamesOfReceivers();
        var untaggedReceiver = Scanner.Current.UntaggedReceiver;
        if (_bands.SequenceEqual(Scanner.Bands) && _presets.SequenceEqual(Scanner.Current.Presets)
            && _region == Scanner.Current.Region && _regions.SequenceEqual(Scanner.Current.Regions)
            && _tags.SequenceEqual(Scanner.Tags) && _untaggedCount == Scanner.Current.UntaggedCount
            && _untaggedOn == Scanner.Current.IsUntaggedScanned && _untaggedReceiver == untaggedReceiver
            && _receiverNames.SequenceEqual(receiverNames)) return;
        var bands = Scanner.Bands;
        var presets = Scanner.Current.Presets;
        _bands = bands;
        _presets = presets;
        _receiverNames = receiverNames;
        var tags = Scanner.Tags;
        var untaggedCount = Scanner.Current.UntaggedCount;
        var untaggedOn = Scanner.Current.IsUntaggedScanned;
        var untagged = Scanner.Current.UntaggedReceiver;
        _tags = tags;
        _untaggedCount = untaggedCount;
        _untaggedOn = untaggedOn;
        _untaggedReceiver = untagged;
        // The groups are rebuilt from the same values just stored, never from a fresh read of the
        // scanner, so they cannot drift from the copied lists.
        _groups = HearGroups.Of(bands, tags, untaggedCount, untaggedOn);
        var regions = Scanner.Current.Regions;
        var region = Scanner.Current.Region;
        _regions = regions;
        _region = region;
        StateHasChanged();
    });

    /// <summary>
    /// Builds the rows for one set of bands. It is used for a whole group or for one part. All ids
    /// are taken from the band's position in the full list.
    /// </summary>
    private RenderFragment Rows(IReadOnlyList<BandView> bands) => builder =>
    {
        builder.OpenElement(260, "div");
        builder.AddAttribute(261, "class", "selrovel-bands");
        foreach (var band in bands)
        {
            var bandIndex = IndexOf(band);
            var id = $"band-{bandIndex}";
            builder.OpenElement(262, "span");
            builder.AddAttribute(263, "id", id + "-row");
            builder.AddAttribute(264, "class", "selrovel-band");
            // Keyed by band name, matching IndexOf's fallback. A band moving between renders keeps
            // its checkbox element.
            builder.SetKey(band.Name);
            builder.OpenElement(265, "label");
            builder.OpenElement(266, "input");
            builder.AddAttribute(267, "id", id);
            builder.AddAttribute(268, "type", "checkbox");
            builder.AddAttribute(269, "checked", band.IsEnabled);
            builder.AddAttribute(270, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                change => Control.SetBandEnabled(band.Name, change.Value is true)));
            builder.CloseElement();
            // Bands with a known note key get a hover title with the localized note. Other bands
            // show a plain name.
            var desc = BandNotes.NoteKeyOf(band.Name);
            if (desc != null)
            {
                builder.OpenElement(271, "span");
                builder.AddAttribute(272, "class", "selrovel-band-name");
                builder.AddAttribute(273, "title", Text[desc]);
                builder.AddContent(274, band.Name);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(275, "span");
                builder.AddAttribute(276, "class", "selrovel-band-name");
                builder.AddContent(277, band.Name);
                builder.CloseElement();
            }
            // An enabled band that skips some channels shows scanned and total counts. For
            // example, 40 channels with 3 left out passes 37 and 40. Disabled bands, and enabled
            // bands with nothing left out, show the plain channel count.
            if (band.IsEnabled && band.LeftOutCount > 0)
            {
                builder.OpenElement(278, "span");
                builder.AddAttribute(279, "class", "selrovel-band-count selrovel-band-leftout");
                builder.AddAttribute(280, "title", Text["Band_LeftOut_Tip"]);
                builder.AddContent(281, Text["Band_Scanned", band.ChannelCount - band.LeftOutCount, band.ChannelCount]);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(282, "span");
                builder.AddAttribute(283, "class", "selrovel-band-count");
                builder.AddContent(284, band.ChannelCount == 1 ? Text["Band_Channels_One"] : Text["Band_Channels", band.ChannelCount]);
                builder.CloseElement();
            }
            builder.CloseElement();

            // The IQ button needs all four: the band is enabled, a parent supplied IqOpener, the
            // licence allows IQ files, and IqBands says the band fits the current state.
            if (band.IsEnabled && IqOpener != null && Scanner.Current.Licence.Allows(Feature.IqFiles) && IqBands.Fits(Scanner.Current, band.Name))
            {
                builder.OpenComponent<MudTooltip>(285);
                builder.AddComponentParameter(286, "Text", Text["Iq_BandRow_Tip"].Value);
                builder.AddAttribute(287, "ChildContent", (RenderFragment)(tip =>
                {
                    tip.OpenComponent<MudIconButton>(288);
                    tip.AddComponentParameter(289, "id", id + "-iq");
                    tip.AddComponentParameter(290, "Size", Size.Small);
                    tip.AddComponentParameter(291, "aria-label", Text["Iq_BandRow"]);
                    tip.AddComponentParameter(292, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M7 18h2V6H7v12zm4 4h2V2h-2v20zm-8-8h2v-4H3v4zm12 4h2V6h-2v12zm4-8v4h2v-4h-2z\"/>");
                    tip.AddComponentParameter(293, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => IqOpener!(null, band.Name)));
                    tip.CloseComponent();
                }));
                builder.CloseComponent();
            }
            // The per-band receiver select appears only with more than one receiver. Its first
            // option has an empty value and means any receiver.
            if (_receiverNames.Count > 1)
            {
                builder.OpenComponent<MudTooltip>(294);
                builder.AddComponentParameter(295, "Text", Text["Band_Receiver_Tip"].Value);
                builder.AddAttribute(296, "ChildContent", (RenderFragment)(tip =>
                {
                    tip.OpenElement(297, "select");
                    tip.AddAttribute(298, "id", id + "-receiver");
                    tip.AddAttribute(299, "class", "selrovel-band-receiver");
                    tip.AddAttribute(300, "aria-label", Text["Band_Receiver_Tip"]);
                    tip.AddAttribute(301, "value", band.ReceiverIndex?.ToString(CultureInfo.InvariantCulture) ?? string.Empty);
                    tip.AddAttribute(302, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                        change => Control.SetBandReceiver(band.Name, int.TryParse(change.Value?.ToString(), out var index) ? index : null)));
                    tip.OpenElement(303, "option");
                    tip.AddAttribute(304, "value");
                    tip.AddContent(305, Text["Band_AnyReceiver"]);
                    tip.CloseElement();
                    for (var receiver = 0; receiver < _receiverNames.Count; receiver++)
                    {
                        tip.OpenElement(306, "option");
                        tip.AddAttribute(307, "value", receiver.ToString(CultureInfo.InvariantCulture));
                        tip.AddContent(308, _receiverNames[receiver]);
                        tip.CloseElement();
                    }
                    tip.CloseElement();
                }));
                builder.CloseComponent();
            }
            // Only bands that carry a Range get edit and delete buttons. Delete goes to the
            // control at once, and the row disappears when Changed reports it.
            if (band.Range is not null)
            {
                builder.OpenComponent<MudTooltip>(309);
                builder.AddComponentParameter(310, "Text", Text["Range_Edit"].Value);
                builder.AddAttribute(311, "ChildContent", (RenderFragment)(tip =>
                {
                    tip.OpenComponent<MudIconButton>(312);
                    tip.AddComponentParameter(313, "id", id + "-edit");
                    tip.AddComponentParameter(314, "Size", Size.Small);
                    tip.AddComponentParameter(315, "aria-label", Text["Range_Edit"]);
                    tip.AddComponentParameter(316, "Icon", "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M3 17.25V21h3.75L17.81 9.94l-3.75-3.75L3 17.25zM20.71 7.04c.39-.39.39-1.02 0-1.41l-2.34-2.34c-.39-.39-1.02-.39-1.41 0l-1.83 1.83 3.75 3.75 1.83-1.83z\"/>");
                    // The row's id is passed along so that closing the form can return focus to
                    // this exact edit button.
                    tip.AddComponentParameter(317, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Edit(band, id)));
                    tip.CloseComponent();
                }));
                builder.CloseComponent();
                builder.AddMarkupContent(318, " ");
                builder.OpenComponent<MudTooltip>(319);
                builder.AddComponentParameter(320, "Text", Text["Range_Delete"].Value);
                builder.AddAttribute(321, "ChildContent", (RenderFragment)(tip =>
                {
                    tip.OpenComponent<MudIconButton>(322);
                    tip.AddComponentParameter(323, "id", id + "-delete");
                    tip.AddComponentParameter(324, "Size", Size.Small);
                    tip.AddComponentParameter(325, "aria-label", Text["Range_Delete"]);
                    tip.AddComponentParameter(326, "Icon", "<path d=\"M0 0h24v24H0V0z\" fill=\"none\"/><path d=\"M6 19c0 1.1.9 2 2 2h8c1.1 0 2-.9 2-2V7H6v12zM8 9h8v10H8V9zm7.5-5l-1-1h-5l-1 1H5v2h14V4z\"/>");
                    tip.AddComponentParameter(327, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => Control.DeleteRange(band.Name)));
                    tip.CloseComponent();
                }));
                builder.CloseComponent();
            }
            builder.CloseElement();
        }
        builder.CloseElement();
    };

    /// <summary>
    /// The same receiver select as in band rows, used for tags and the untagged row. The caller
    /// supplies the element id, the current choice and what to do with the new one. An empty option
    /// means null, any other option means its position.
    /// </summary>
    private RenderFragment ReceiverChoice(string id, int? chosen, Action<int?> choose) => builder =>
    {
        builder.OpenComponent<MudTooltip>(328);
        builder.AddComponentParameter(329, "Text", Text["Tag_Receiver_Tip"].Value);
        builder.AddAttribute(330, "ChildContent", (RenderFragment)(tip =>
        {
            tip.OpenElement(331, "select");
            tip.AddAttribute(332, "id", id);
            tip.AddAttribute(333, "class", "selrovel-band-receiver");
            tip.AddAttribute(334, "aria-label", Text["Tag_Receiver_Tip"]);
            tip.AddAttribute(335, "value", chosen?.ToString(CultureInfo.InvariantCulture) ?? string.Empty);
            tip.AddAttribute(336, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                change => choose(int.TryParse(change.Value?.ToString(), out var receiver) ? receiver : null)));
            tip.OpenElement(337, "option");
            tip.AddAttribute(338, "value");
            tip.AddContent(339, Text["Band_AnyReceiver"]);
            tip.CloseElement();
            for (var index = 0; index < _receiverNames.Count; index++)
            {
                tip.OpenElement(340, "option");
                tip.AddAttribute(341, "value", index.ToString(CultureInfo.InvariantCulture));
                tip.AddContent(342, _receiverNames[index]);
                tip.CloseElement();
            }
            tip.CloseElement();
        }));
        builder.CloseComponent();
    };

    /// <summary>
    /// Opens an empty form for a new range. Step and bandwidth start at 12,500 Hz each, shown in
    /// kHz by dividing by 1000, so 12.5. Replaces stays null, so saving adds rather than replaces.
    /// Focus moves to the name box.
    /// </summary>
    private void Add()
    {
        _form = new RangeForm { StepKhz = FrequencyText.Show(12_500, 1000), BandwidthKhz = FrequencyText.Show(12_500, 1000) };
        _error = null;
        _opener = AddButton;
        FocusNext("range-name");
    }

    /// <summary>
    /// Fills the form from the band's range, showing start and end in MHz and step and bandwidth in
    /// kHz. For example, a start of 145,500,000 Hz shows as 145.5. Replaces keeps the original
    /// name, so a renamed range still replaces the old one. The caller only offers edit for bands
    /// with a Range.
    /// </summary>
    private void Edit(BandView band, string bandId)
    {
        var r = band.Range!;
        _error = null;
        _form = new RangeForm
        {
            Name = band.Name,
            StartMhz = FrequencyText.Show(r.StartHz, 1e6),
            EndMhz = FrequencyText.Show(r.EndHz, 1e6),
            StepKhz = FrequencyText.Show(r.StepHz, 1000),
            BandwidthKhz = FrequencyText.Show(r.BandwidthHz, 1000),
            Modulation = r.Modulation,
            Replaces = band.Name
        };
        _opener = bandId + "-edit";
        FocusNext("range-name");
    }
    /// <summary>
    /// Clears the form and any error. When refocusing, it passes the opener's id first, then the
    /// add button and form ids. No shown caller passes false.
    /// </summary>
    private void Close(bool refocus = true)
    {
        _form = null;
        _error = null;
        if (refocus) FocusNext(_opener, AddButton, "range-form");
    }

    /// <summary>
    /// Parses the four numbers, scaling MHz by one million and kHz by one thousand. The first field
    /// that fails stops the save, shows the number error and leaves the form open with its text.
    /// </summary>
    private void Save()
    {
        var f = _form!;
        if (!FrequencyText.TryRead(f.StartMhz, 1e6, out var startHz)
            || !FrequencyText.TryRead(f.EndMhz, 1e6, out var endHz)
            || !FrequencyText.TryRead(f.StepKhz, 1000, out var stepHz)
            || !FrequencyText.TryRead(f.BandwidthKhz, 1000, out var bandwidthHz))
        { _error = Text["Range_Error_Number"]; return; }

        // Step and bandwidth are capped at int.MaxValue (2,147,483,647 Hz) before the range is
        // built. Start and end pass through as read.
        var range = new RangeView(startHz, endHz, (int)Math.Min(stepHz, int.MaxValue),
            (int)Math.Min(bandwidthHz, int.MaxValue), f.Modulation);
        var tunable = Scanner.Tunable;
        // The rules return a resource key for the first problem found, or null. They see the typed
        // name, the new range, the current bands, the name being replaced and the tunable limits.
        var problem = RangeRules.Problem(f.Name, range, _bands, f.Replaces, tunable);
        if (problem != null)
        {
            // Only the tunable error gets arguments: the limits in MHz. For example, a MinHz of
            // 24,000,000 is passed as 24.
            _error = problem == "Range_Error_Tunable"
                ? Text[problem, tunable.MinHz / 1e6, tunable.MaxHz / 1e6]
                : Text[problem];
            return;
        }
        // The name is trimmed only here, after the check. The range is saved under the trimmed
        // name, replacing Replaces when that is set. The new row appears through Changed, and
        // closing returns focus to the opener.
        Control.SaveRange(f.Name.Trim(), range, f.Replaces);
        Close();
    }

    // The form as the user typed it.
    private sealed class RangeForm
    {
        public string Name { get; set; } = string.Empty;
        public string StartMhz { get; set; } = string.Empty;
        public string EndMhz { get; set; } = string.Empty;
        public string StepKhz { get; set; } = string.Empty;
        public string BandwidthKhz { get; set; } = string.Empty;
        /// <summary>
        /// Starts at the first allowed modulation, so the select always shows a valid option.
        /// </summary>
        public string Modulation { get; set; } = RangeRules.Modulations[0];
        // The name of the range being edited, which the saved range replaces.
        public string? Replaces { get; init; }
    }
}
