/*
 * Renders a modal dialog by hand through a RenderTreeBuilder; it draws nothing until Open fills
 * its fields and sets _open. Each render reads a ScannerState.Current snapshot, picks the receiver
 * tab, and calls PlanNow, which turns the typed megahertz or the chosen band into a Plan. That one
 * Plan supplies the caption, the words shown in bold and whether the record button is disabled.
 * Record builds a new plan from a fresh snapshot instead of reusing the rendered one, and only
 * then sends commands through IScannerControl. The frequency text and the chosen band exclude each
 * other: setting one empties the other. The Scanner.Changed subscription, added in OnInitialized
 * and removed in Dispose, re-renders the dialog whenever the scanner state changes.
 */
using System.Globalization;
using System.Text;
using Selrovel.Ui.Resources;
using Selrovel.Ui.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Selrovel.Ui.Components;

// Records I/Q at a typed frequency, a heard or saved channel or a band, for a chosen time.
// Before it starts, it says which receiver will record and how big the file will be.
// It also lists the receivers that are recording now and lets them be stopped.
public class IqDialog : KeyboardComponent, IDisposable
{
    /// <summary>
    /// Every command leaves through Control: setting up recording, setting the duration, starting a
    /// recording and stopping one or all. Scanner is only read, through Current and the Changed
    /// event.
    /// </summary>
    [Inject] private IScannerControl Control { get; set; } = null!;
    [Inject] private ScannerState Scanner { get; set; } = null!;
    [Inject] private IStringLocalizer<UiText> Text { get; set; } = null!;

    /// <summary>
    /// Invoked from OpenScan with the section name "scan" after the dialog has closed.
    /// </summary>
    [Parameter]
    public EventCallback<string> OnOpenSettings { get; set; }

    // The canned durations; 0 records until stopped.
    private static readonly int[] Durations = [60, 300, 900, 3600, 0];

    /// <summary>
    /// Gates the whole render: while false, BuildRenderTree adds no frames at all.
    /// </summary>
    private bool _open;
    /// <summary>
    /// Raw text of the frequency box in megahertz. FrequencyHz parses it on every use, so a
    /// half-typed value simply reads as no frequency.
    /// </summary>
    private string _mhz = string.Empty;
    /// <summary>
    /// Name of the chosen band. It is empty whenever a frequency is typed or suggested, and PlanNow
    /// looks at it only when _mhz does not parse to a positive number.
    /// </summary>
    private string _band = string.Empty;
    /// <summary>
    /// Chosen duration in seconds, with 0 meaning open-ended. Open resets it from the scanner's
    /// stored duration, and Record writes it back only when it differs.
    /// </summary>
    private int _seconds = 300;
    /// <summary>
    /// Index of the chosen receiver tab. When it is -1 or matches no receiver, both BuildRenderTree
    /// and Record fall back to the first receiver.
    /// </summary>
    private int _receiver = -1;
    /// <summary>
    /// Set by mousedown on the backdrop and cleared by mousedown inside the box, so
    /// CloseIfPressedOutside can tell where the click began.
    /// </summary>
    private bool _pressedOutside;
    private ListTab _list;

    /// <summary>Which list is shown below the frequency box: channels heard recently, saved channels or bands.</summary>
    private enum ListTab { Heard, Saved, Bands }

    /// <summary>
    /// Sequence numbers are literals tied to each call site so the renderer can diff frames, and a
    /// loop reuses its numbers for every item. New markup needs numbers that no other call site in
    /// this method uses.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!_open)
        {
            return;
        }

        // The backdrop listens for both mousedown and click. Mousedown records that the press
        // began outside, and click closes only if that flag is still set.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", "iq-backdrop");
        builder.AddAttribute(2, "class", "selrovel-dialog-backdrop");
        builder.AddAttribute(3, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _pressedOutside = true; }));
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseIfPressedOutside));

        builder.OpenElement(5, "section");
        builder.AddAttribute(6, "id", "iq-dialog");
        builder.AddAttribute(7, "class", "selrovel-dialog selrovel-iq");
        builder.AddAttribute(8, "role", "dialog");
        builder.AddAttribute(9, "aria-modal", "true");
        builder.AddAttribute(10, "aria-labelledby", "iq-title");
        // Stopping propagation of click and mousedown keeps presses inside the box from reaching
        // the backdrop handlers. The box's own mousedown handler first clears _pressedOutside, so
        // a drag from inside to the backdrop does not close the dialog.
        builder.AddEventStopPropagationAttribute(11, "onclick", true);
        builder.AddAttribute(12, "onmousedown", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _pressedOutside = false; }));
        builder.AddEventStopPropagationAttribute(13, "onmousedown", true);
        // Every keydown inside the box is passed to KeyboardComponent.OnEscape with Close as the
        // action.
        builder.AddAttribute(14, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, key => { KeyboardComponent.OnEscape(key, Close); }));

        builder.OpenComponent<MudText>(15);
        builder.AddComponentParameter(16, "id", "iq-title");
        builder.AddComponentParameter(17, "Typo", Typo.h6);
        builder.AddComponentParameter(18, "HtmlTag", "h2");
        builder.AddAttribute(19, "ChildContent", (RenderFragment)(content => content.AddContent(20, Text["Iq_Title"].Value)));
        builder.CloseComponent();

        builder.OpenComponent<MudText>(22);
        builder.AddComponentParameter(23, "id", "iq-intro");
        builder.AddComponentParameter(24, "Typo", Typo.body2);
        builder.AddComponentParameter(25, "Class", "selrovel-iq-intro");
        builder.AddAttribute(26, "ChildContent", (RenderFragment)(content => content.AddContent(27, Text["Iq_Intro"].Value)));
        builder.CloseComponent();

        // The legal notice appears only while IsRecordingSetUp is false. Record is where
        // SetUpRecording is called in that state.
        if (!Scanner.Current.IsRecordingSetUp)
        {
            builder.OpenComponent<MudText>(28);
            builder.AddComponentParameter(29, "id", "iq-law");
            builder.AddComponentParameter(30, "Typo", Typo.body2);
            builder.AddComponentParameter(31, "Class", "selrovel-guide-law");
            builder.AddAttribute(32, "ChildContent", (RenderFragment)(content => content.AddContent(33, Text["Recording_Law"].Value)));
            builder.CloseComponent();
        }

        // The snapshot is taken once and shared by the tabs, the running list, the band list and
        // PlanNow, so they describe the same state within one render. Heard and Saved read
        // Scanner.Current again on their own.
        var now = Scanner.Current;
        var receivers = now.Receivers;
        var running = receivers.Where(receiver => receiver.IsIqRecording).ToList();
        var typed = FrequencyHz();
        // The receiver the caption describes: the one whose Index equals _receiver, else the
        // first. It is null only when there are no receivers, and then PlanNow returns the "none"
        // plan and Record is disabled.
        var tune = receivers.FirstOrDefault(receiver => receiver.Index == _receiver) ?? receivers.FirstOrDefault();

        // One tab per receiver, when there is more than one.
        if (receivers.Count > 1)
        {
            builder.OpenElement(34, "div");
            builder.AddAttribute(35, "id", "iq-tabs");
            // More than three receivers add a modifier class to the tab strip.
            builder.AddAttribute(36, "class", receivers.Count > 3 ? "selrovel-iq-tabs selrovel-iq-tabs-many" : "selrovel-iq-tabs");
            builder.AddAttribute(37, "role", "tablist");
            builder.AddAttribute(38, "aria-label", Text["Iq_Tabs_Label"].Value);
            foreach (var receiver in receivers)
            {
                // Compares with tune rather than _receiver, so a stale _receiver still highlights
                // the fallback tab that the caption actually describes.
                var chosen = receiver.Index == tune?.Index;
                builder.OpenElement(39, "button");
                builder.AddAttribute(40, "type", "button");
                builder.AddAttribute(41, "id", $"iq-tab-{receiver.Index}");
                builder.AddAttribute(42, "role", "tab");
                builder.AddAttribute(43, "class", chosen ? "selrovel-iq-tab selrovel-iq-tab-chosen" : "selrovel-iq-tab");
                builder.AddAttribute(44, "aria-selected", chosen ? "true" : "false");
                // Only _receiver changes here. The EventCallback built on this component
                // re-renders it afterwards, which replans for the new tab and may change the band
                // list.
                builder.AddAttribute(45, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _receiver = receiver.Index; }));
                if (receiver.IsIqRecording)
                {
                    builder.OpenElement(46, "span");
                    builder.AddAttribute(47, "class", "selrovel-iq-tab-recording");
                    builder.AddAttribute(48, "role", "img");
                    builder.AddAttribute(49, "aria-label", Text["Iq_Tab_Recording"].Value);
                    builder.AddAttribute(50, "title", Text["Iq_Tab_Recording"].Value);
                    builder.CloseElement();
                }

                builder.OpenElement(51, "span");
                builder.AddAttribute(52, "class", "selrovel-iq-tab-name");
                builder.AddContent(53, ReceiverNames.Of(Text, receivers, receiver.Index));
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
        }

        // The receivers recording right now, each with its own stop button.
        if (running.Count > 0)
        {
            builder.OpenElement(54, "div");
            builder.AddAttribute(55, "id", "iq-running");
            builder.AddAttribute(56, "class", "selrovel-iq-list");
            builder.OpenElement(57, "h4");
            builder.AddAttribute(58, "class", "selrovel-iq-list-title");
            builder.AddContent(59, Text["Iq_Running_Title"].Value);
            builder.CloseElement();
            foreach (var receiver in running)
            {
                builder.OpenElement(60, "div");
                builder.AddAttribute(61, "id", $"iq-running-{receiver.Index}");
                builder.AddAttribute(62, "class", "selrovel-iq-row selrovel-iq-running-row");
                builder.OpenElement(63, "span");
                builder.AddAttribute(64, "class", "selrovel-iq-row-key");
                builder.AddContent(65, ReceiverNames.Of(Text, receivers, receiver.Index));
                builder.CloseElement();
                builder.OpenElement(67, "span");
                builder.AddAttribute(68, "class", "selrovel-iq-row-name");
                // Recorded finds the tuning by IqTuning, first among the receiver's own tunings
                // and then the shared plan's. SpanName renders empty text when neither has it.
                builder.AddContent(69, SpanName(Recorded(now, receiver)));
                builder.CloseElement();
                builder.OpenElement(71, "span");
                builder.AddAttribute(72, "class", "selrovel-iq-row-left");
                builder.AddContent(73, TimeLeft(receiver));
                builder.CloseElement();
                builder.OpenElement(75, "span");
                builder.AddAttribute(76, "class", "selrovel-iq-row-size");
                // The size shown is whatever the snapshot reports for the running recording,
                // unlike the estimate that Describe works out before recording.
                builder.AddContent(77, SizeText(receiver.IqMegabytes));
                builder.CloseElement();
                builder.OpenComponent<MudButton>(79);
                builder.AddComponentParameter(80, "id", $"iq-stop-{receiver.Index}");
                builder.AddComponentParameter(81, "Size", Size.Small);
                builder.AddComponentParameter(82, "Variant", Variant.Outlined);
                // Asks to stop this receiver only. The row stays until a later snapshot no longer
                // reports the receiver as recording.
                builder.AddComponentParameter(83, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { Control.SetReceiverIqRecording(receiver.Index, false, -1); }));
                builder.AddAttribute(84, "ChildContent", (RenderFragment)(content => content.AddContent(85, Text["Iq_Stop"].Value)));
                builder.CloseComponent();
                builder.CloseElement();
            }

            // Stop-all appears only with two or more recordings running, since a single one
            // already has its own button.
            if (running.Count > 1)
            {
                builder.OpenComponent<MudButton>(86);
                builder.AddComponentParameter(87, "id", "iq-stop-all");
                builder.AddComponentParameter(88, "Size", Size.Small);
                builder.AddComponentParameter(89, "Variant", Variant.Text);
                builder.AddComponentParameter(90, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Control.StopAllIq));
                builder.AddAttribute(91, "ChildContent", (RenderFragment)(content => content.AddContent(92, Text["Iq_StopAll"].Value)));
                builder.CloseComponent();
            }

            builder.CloseElement();
        }

        // Step 1: what to record — a frequency typed in, or picked from a list.
        builder.OpenElement(93, "div");
        builder.AddAttribute(94, "id", "iq-step-what");
        builder.AddAttribute(95, "class", "selrovel-iq-step");
        builder.OpenElement(96, "h3");
        builder.AddAttribute(97, "class", "selrovel-iq-step-title");
        // Only this fixed literal goes in as raw markup. The localized title after it uses
        // AddContent, which HTML-encodes the text.
        builder.AddMarkupContent(98, "<span class=\"selrovel-iq-step-number\">1</span>");
        builder.AddContent(99, Text["Iq_What"].Value);
        builder.CloseElement();

        builder.OpenElement(101, "label");
        builder.AddAttribute(102, "for", "iq-frequency");
        builder.AddAttribute(103, "class", "selrovel-field-label");
        builder.AddContent(104, Text["Iq_Frequency_Label"].Value);
        builder.CloseElement();

        builder.OpenElement(106, "input");
        builder.AddAttribute(107, "id", "iq-frequency");
        builder.AddAttribute(108, "type", "text");
        builder.AddAttribute(109, "inputmode", "decimal");
        builder.AddAttribute(110, "autocomplete", "off");
        builder.AddAttribute(111, "class", "selrovel-iq-field");
        // Enter in the box calls Record, which builds its own plan and returns without effect when
        // that plan has a problem.
        builder.AddAttribute(112, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, key => { KeyboardComponent.OnEnter(key, Record); }));
        // A manual two-way binding. The value attribute is written from _mhz, oninput writes back
        // on every keystroke, and SetUpdatesAttributeName tells the renderer that the browser owns
        // value, so a re-render does not fight the typing.
        builder.AddAttribute(113, "value", BindConverter.FormatValue(_mhz));
        builder.AddAttribute(114, "oninput", EventCallback.Factory.CreateBinder(this, value =>
        {
            // Typing empties any chosen band, so PlanNow never sees both a frequency and a band
            // from the user.
            _mhz = value ?? string.Empty;
            _band = string.Empty;
        }, _mhz));
        builder.SetUpdatesAttributeName("value");
        builder.CloseElement();

        // All three lists are computed on every render, because each tab label shows its count
        // even when another list is showing.
        var heard = Heard();
        var saved = Saved();
        // The band list is built for the receiver being described, so switching receiver tabs can
        // change it. With no receiver it is empty, and the Bands tab shows the none-fits note.
        var bands = tune == null ? Array.Empty<BandView>() : IqBands.ThatFit(now, tune.Index);

        builder.OpenElement(115, "div");
        builder.AddAttribute(116, "id", "iq-lists");
        builder.AddAttribute(117, "class", "selrovel-iq-tabs selrovel-iq-subtabs");
        builder.AddAttribute(118, "role", "tablist");
        builder.AddAttribute(119, "aria-label", Text["Iq_Lists_Label"].Value);

        builder.OpenElement(120, "button");
        builder.AddAttribute(121, "type", "button");
        builder.AddAttribute(122, "id", "iq-list-heard");
        builder.AddAttribute(123, "role", "tab");
        builder.AddAttribute(124, "class", _list == ListTab.Heard ? "selrovel-iq-tab selrovel-iq-tab-chosen" : "selrovel-iq-tab");
        builder.AddAttribute(125, "aria-selected", _list == ListTab.Heard ? "true" : "false");
        builder.AddAttribute(126, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _list = ListTab.Heard; }));
        builder.OpenElement(127, "span");
        builder.AddAttribute(128, "class", "selrovel-iq-tab-name");
        // Each tab label fills one localized format with the list's name and its count, for
        // example the Recent name with 4.
        builder.AddContent(129, Text["Iq_ListTab", Text["Tab_Recent"].Value, heard.Count].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(131, "button");
        builder.AddAttribute(132, "type", "button");
        builder.AddAttribute(133, "id", "iq-list-saved");
        builder.AddAttribute(134, "role", "tab");
        builder.AddAttribute(135, "class", _list == ListTab.Saved ? "selrovel-iq-tab selrovel-iq-tab-chosen" : "selrovel-iq-tab");
        builder.AddAttribute(136, "aria-selected", _list == ListTab.Saved ? "true" : "false");
        builder.AddAttribute(137, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _list = ListTab.Saved; }));
        builder.OpenElement(138, "span");
        builder.AddAttribute(139, "class", "selrovel-iq-tab-name");
        builder.AddContent(140, Text["Iq_ListTab", Text["Tab_Saved"].Value, saved.Count].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.OpenElement(142, "button");
        builder.AddAttribute(143, "type", "button");
        builder.AddAttribute(144, "id", "iq-list-bands");
        builder.AddAttribute(145, "role", "tab");
        builder.AddAttribute(146, "class", _list == ListTab.Bands ? "selrovel-iq-tab selrovel-iq-tab-chosen" : "selrovel-iq-tab");
        builder.AddAttribute(147, "aria-selected", _list == ListTab.Bands ? "true" : "false");
        builder.AddAttribute(148, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _list = ListTab.Bands; }));
        builder.OpenElement(149, "span");
        builder.AddAttribute(150, "class", "selrovel-iq-tab-name");
        builder.AddContent(151, Text["Iq_ListTab", Text["Iq_Band"].Value, bands.Count].Value);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();

        // Only the chosen list is rendered. An empty list shows its own note instead of rows.
        if (_list == ListTab.Heard)
        {
            builder.OpenElement(152, "div");
            builder.AddAttribute(153, "id", "iq-heard");
            builder.AddAttribute(154, "class", "selrovel-iq-list");
            if (heard.Count == 0)
            {
                builder.OpenElement(155, "p");
                builder.AddAttribute(156, "id", "iq-heard-none");
                builder.AddAttribute(157, "class", "selrovel-iq-list-note");
                builder.AddContent(158, Text["Iq_Heard_None"].Value);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(159, "div");
                builder.AddAttribute(160, "class", "selrovel-iq-rows");
                foreach (var item in heard)
                {
                    // The parsed box value is passed into each row, so a row at 145500000 Hz shows
                    // as pressed while the box reads 145.5.
                    builder.AddContent(161, ChannelRow(item.Frequency, item.Name, typed));
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        }
        else if (_list == ListTab.Saved)
        {
            builder.OpenElement(162, "div");
            builder.AddAttribute(163, "id", "iq-saved");
            builder.AddAttribute(164, "class", "selrovel-iq-list");
            if (saved.Count == 0)
            {
                builder.OpenElement(165, "p");
                builder.AddAttribute(166, "id", "iq-saved-none");
                builder.AddAttribute(167, "class", "selrovel-iq-list-note");
                builder.AddContent(168, Text["Iq_Saved_None"].Value);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(169, "div");
                builder.AddAttribute(170, "class", "selrovel-iq-rows");
                foreach (var item in saved)
                {
                    builder.AddContent(171, ChannelRow(item.Frequency, item.Name, typed));
                }

                builder.CloseElement();
            }

            builder.CloseElement();
        }
        else if (bands.Count == 0)
        {
            builder.OpenElement(172, "div");
            builder.AddAttribute(173, "id", "iq-bands");
            builder.AddAttribute(174, "class", "selrovel-iq-list");
            builder.OpenElement(175, "p");
            builder.AddAttribute(176, "id", "iq-bands-none");
            builder.AddAttribute(177, "class", "selrovel-iq-list-note");
            builder.AddContent(178, Text["Iq_Band_NoneFits"].Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        else
        {
            builder.OpenElement(179, "div");
            builder.AddAttribute(180, "id", "iq-bands");
            builder.AddAttribute(181, "class", "selrovel-iq-list");
            builder.OpenElement(182, "p");
            builder.AddAttribute(183, "id", "iq-bands-note");
            builder.AddAttribute(184, "class", "selrovel-iq-list-note");
            builder.AddContent(185, Text["Iq_Band_Note"].Value);
            builder.CloseElement();
            builder.OpenElement(187, "div");
            builder.AddAttribute(188, "class", "selrovel-iq-rows");
            foreach (var band in bands)
            {
                // A band row shows as pressed by name match against _band, which ChooseBand sets
                // and typing empties.
                var chosen = _band == band.Name;
                builder.OpenElement(189, "button");
                builder.AddAttribute(190, "type", "button");
                // Slug turns the band name into id text; for example, a band named "VHF (Air)"
                // gets the id iq-band-vhf-air.
                builder.AddAttribute(191, "id", "iq-band-" + Slug(band.Name));
                builder.AddAttribute(192, "class", "selrovel-iq-row selrovel-iq-row-button");
                builder.AddAttribute(193, "aria-pressed", chosen ? "true" : "false");
                // Choosing a band empties the frequency box, so on the next render PlanNow plans
                // the band instead of a frequency.
                builder.AddAttribute(194, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { ChooseBand(band.Name); }));
                builder.OpenElement(195, "span");
                builder.AddAttribute(196, "class", "selrovel-iq-row-key");
                builder.AddContent(197, band.Name);
                builder.CloseElement();
                builder.OpenElement(199, "span");
                builder.AddAttribute(200, "class", "selrovel-iq-row-name");
                builder.AddContent(201, Text["Iq_Band_Channels", band.ChannelCount].Value);
                builder.CloseElement();
                builder.CloseElement();
            }

            builder.CloseElement();
            builder.CloseElement();
        }

        builder.CloseElement();

        // Step 2: how long to record.
        builder.OpenElement(203, "div");
        builder.AddAttribute(204, "id", "iq-step-how-long");
        builder.AddAttribute(205, "class", "selrovel-iq-step");
        builder.OpenElement(206, "h3");
        builder.AddAttribute(207, "class", "selrovel-iq-step-title");
        builder.AddMarkupContent(208, "<span class=\"selrovel-iq-step-number\">2</span>");
        builder.AddContent(209, Text["Iq_HowLong"].Value);
        builder.CloseElement();
        builder.OpenElement(211, "div");
        builder.AddAttribute(212, "id", "iq-durations");
        builder.AddAttribute(213, "class", "selrovel-iq-durations");
        builder.AddAttribute(214, "role", "group");
        builder.AddAttribute(215, "aria-label", Text["Iq_HowLong"].Value);
        // Each button's id carries its seconds, so the open-ended choice is iq-duration-0.
        foreach (var seconds in Durations)
        {
            var on = _seconds == seconds;
            builder.OpenComponent<MudButton>(216);
            builder.AddComponentParameter(217, "id", $"iq-duration-{seconds}");
            builder.AddComponentParameter(218, "Size", Size.Small);
            builder.AddComponentParameter(219, "Variant", on ? Variant.Filled : Variant.Outlined);
            builder.AddComponentParameter(220, "Color", on ? Color.Primary : Color.Default);
            builder.AddComponentParameter(221, "aria-pressed", on ? "true" : "false");
            // Only the dialog's choice changes here. The scanner's stored duration changes in
            // Record, and only if the two differ.
            builder.AddComponentParameter(222, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, () => { _seconds = seconds; }));
            builder.AddAttribute(223, "ChildContent", (RenderFragment)(content => content.AddContent(224, DurationName(seconds))));
            builder.CloseComponent();
        }

        builder.CloseElement();
        builder.CloseElement();

        // What Record would do, in words, and the buttons.
        var plan = PlanNow(now, tune);
        // The caption gets the refused class for any problem kind: "none", "busy" or "taken".
        builder.OpenElement(225, "div");
        builder.AddAttribute(226, "class", "selrovel-iq-result");
        builder.OpenComponent<MudText>(227);
        builder.AddComponentParameter(228, "id", "iq-caption");
        builder.AddComponentParameter(229, "Typo", Typo.body1);
        builder.AddComponentParameter(230, "Class", plan.Problem == null ? "selrovel-iq-caption" : "selrovel-iq-caption selrovel-iq-refused");
        // The receiver name and the tuning or band name in the caption are set in bold, as listed
        // in the plan's Emphasis.
        builder.AddAttribute(231, "ChildContent", (RenderFragment)(content => content.AddContent(232, Emphasised(plan.Caption, plan.Emphasis))));
        builder.CloseComponent();
        // The shortcut to the scan settings appears only for a "none" problem while the box holds
        // a readable frequency. That happens when no receiver exists, or when no tuning covers the
        // frequency and no move fits. Busy and taken refusals get no shortcut, and neither does
        // the case with no frequency at all.
        if (plan.Problem == "none" && typed.HasValue)
        {
            builder.OpenComponent<MudButton>(233);
            builder.AddComponentParameter(234, "id", "iq-fix-scan");
            builder.AddComponentParameter(235, "Size", Size.Small);
            builder.AddComponentParameter(236, "Variant", Variant.Outlined);
            builder.AddComponentParameter(237, "Color", Color.Warning);
            builder.AddComponentParameter(238, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenScan));
            builder.AddAttribute(239, "ChildContent", (RenderFragment)(content => content.AddContent(240, Text["Iq_Fix_Scan"].Value)));
            builder.CloseComponent();
        }

        builder.CloseElement();

        builder.OpenElement(242, "div");
        builder.AddAttribute(243, "class", "selrovel-notice-actions selrovel-iq-actions");
        builder.OpenComponent<MudButton>(244);
        builder.AddComponentParameter(245, "id", "iq-record");
        builder.AddComponentParameter(246, "Variant", Variant.Filled);
        builder.AddComponentParameter(247, "Color", Color.Primary);
        builder.AddComponentParameter(248, "Size", Size.Small);
        // Disabling the button is for display only. Record checks the plan again itself, since
        // Enter in the box also reaches it.
        builder.AddComponentParameter(249, "Disabled", plan.Problem != null);
        builder.AddComponentParameter(250, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Record));
        builder.AddAttribute(251, "ChildContent", (RenderFragment)(content => content.AddContent(252, Text["Iq_Record"].Value)));
        builder.CloseComponent();
        builder.OpenComponent<MudButton>(254);
        builder.AddComponentParameter(255, "id", "iq-cancel");
        builder.AddComponentParameter(256, "Variant", Variant.Text);
        builder.AddComponentParameter(257, "Size", Size.Small);
        builder.AddComponentParameter(258, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
        builder.AddAttribute(259, "ChildContent", (RenderFragment)(content => content.AddContent(260, Text["Iq_Cancel"].Value)));
        builder.CloseComponent();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
    }

    protected override void OnInitialized()
    {
        // Every later change to the scanner state re-renders the dialog, including while it is
        // closed, where the render adds nothing.
        Scanner.Changed += OnChanged;
    }

    public void Dispose()
    {
        // Removing the handler matters because the event would otherwise keep a reference to this
        // component and keep calling it after disposal.
        Scanner.Changed -= OnChanged;
    }

    private void OnChanged()
    {
        // InvokeAsync runs StateHasChanged on the renderer's dispatcher, whatever thread raised
        // Changed. The returned task is discarded.
        _ = InvokeAsync(StateHasChanged);
    }

    /// <summary>
    /// Opens the dialog on <paramref name="frequencyHz" /> or on <paramref name="band" />; with neither, on the frequency of the VFO being heard, else the first VFO.
    /// </summary>
    public void Open(long? frequencyHz = null, string? band = null)
    {
        // The duration restarts from the scanner's stored value each time, so a choice made in a
        // dialog closed without recording is dropped.
        _seconds = Scanner.Current.IqDurationSeconds;
        _band = band ?? string.Empty;

        // A band passed without a frequency leaves frequency null on purpose. A typed frequency
        // would take precedence over the band in PlanNow, so filling the box from a VFO would hide
        // the band.
        var frequency = frequencyHz ?? (band == null
            ? (Scanner.Current.Vfos.FirstOrDefault(vfo => vfo.IsHeard) ?? Scanner.Current.Vfos.FirstOrDefault())?.FrequencyHz
            : null);
        // MhzText keeps at most four decimals, so 145512345 Hz shows as 145.5123 and parses back
        // as 145512300 Hz.
        _mhz = frequency is { } f ? MhzText(f) : string.Empty;
        _receiver = FirstTab(Scanner.Current, frequency, band);
        // The list shown first is Bands when a band was passed, else Recent if it has entries,
        // else Saved if it has entries, else Bands.
        _list = band is { Length: > 0 } ? ListTab.Bands : Scanner.Current.Recent.Count > 0 ? ListTab.Heard : Scanner.Current.SavedChannels.Count > 0 ? ListTab.Saved : ListTab.Bands;
        _open = true;
        FocusNext("iq-frequency");
        // Open is called from outside any event callback of this component, so the re-render has
        // to be requested explicitly.
        StateHasChanged();
    }

    // The tab to open on: the receiver whose tunings hold the frequency or the band, else one not recording, else the first; -1 when there are no receivers.
    private static int FirstTab(ScannerSnapshot view, long? frequencyHz, string? band)
    {
        // A frequency takes precedence: when one is given, the band is never tested. Tuning bounds
        // are inclusive at both ends, so a tuning from 144 to 146 MHz holds exactly 146000000 Hz.
        var chosen = view.Receivers.FirstOrDefault(receiver => frequencyHz is { } hz
                ? receiver.Tunings.Any(tuning => tuning.StartHz <= hz && hz <= tuning.EndHz)
                : band is { Length: > 0 } && receiver.Tunings.Any(tuning => tuning.Bands.Contains(band)))
            ?? view.Receivers.FirstOrDefault(receiver => !receiver.IsIqRecording)
            ?? view.Receivers.FirstOrDefault();
        // With no receivers every fallback is null, and the tab index becomes -1.
        return chosen?.Index ?? -1;
    }

    private void Close()
    {
        _open = false;
        StateHasChanged();
    }

    /// <summary>
    /// Closes only when the press that carried the click began outside the dialog box, so a drag that began inside and ended on the backdrop keeps it open.
    /// </summary>
    private void CloseIfPressedOutside()
    {
        if (_pressedOutside)
        {
            Close();
        }
    }

    // One row of the channels heard recently or of the saved channels; pressed when its frequency is the one typed.
    private RenderFragment ChannelRow(long frequencyHz, string? name, long? typed) => builder =>
    {
        // Null-lifted equality: while the box is empty or unreadable, typed is null and no row is
        // pressed.
        var chosen = typed == frequencyHz;
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "id", $"iq-suggest-{frequencyHz}");
        builder.AddAttribute(3, "class", "selrovel-iq-row selrovel-iq-row-button");
        builder.AddAttribute(4, "aria-pressed", chosen ? "true" : "false");
        // Suggest fills the box and empties the band; the callback then re-renders the dialog.
        builder.AddAttribute(5, "onclick", EventCallback.Factory.Create(this, () => Suggest(frequencyHz)));
        builder.OpenElement(6, "span");
        builder.AddAttribute(7, "class", "selrovel-iq-row-key");
        // The frequency reaches the localized format as a double in megahertz, and the format
        // decides its digits.
        builder.AddContent(8, Text["Format_Mhz", frequencyHz / 1_000_000.0].Value);
        builder.CloseElement();
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "selrovel-iq-row-name");
        builder.AddAttribute(11, "title", name ?? string.Empty);
        builder.AddContent(12, name ?? string.Empty);
        builder.CloseElement();
        builder.CloseElement();
    };

    // A sentence with the given words, found in order, set in bold.
    private static RenderFragment Emphasised(string sentence, string[] words) => builder =>
    {
        var start = 0;
        var element = 0;
        foreach (var word in words)
        {
            // A word that is empty, or that is not found after the previous match, is skipped. For
            // example, "A records B now" with words A and B gives an empty text, bold A, " records
            // ", bold B and then " now".
            var at = word.Length == 0 ? -1 : sentence.IndexOf(word, start, StringComparison.Ordinal);
            if (at < 0)
            {
                continue;
            }

            // The frame sequence number grows with each piece, so the numbering depends on how
            // many words were found.
            builder.AddContent(element++, sentence[start..at]);
            builder.OpenElement(element++, "strong");
            builder.AddContent(element++, word);
            builder.CloseElement();
            start = at + word.Length;
        }

        builder.AddContent(element, sentence[start..]);
    };

    // Filling in the frequency, the band empties.
    private void Suggest(long frequencyHz)
    {
        _mhz = MhzText(frequencyHz);
        _band = string.Empty;
    }

    // Choosing a band, the frequency empties.
    private void ChooseBand(string band)
    {
        _band = band;
        _mhz = string.Empty;
    }

    /// <summary>
    /// Closes the dialog and opens the settings on the scan section.
    /// </summary>
    private async Task OpenScan()
    {
        // Closing first means the dialog is already hidden when the parent handles the callback.
        Close();
        await OnOpenSettings.InvokeAsync("scan");
    }

    /// <summary>
    /// What one recording plan says and whether it can be done: the caption, the reason it cannot (<see langword="null" /> when it can), the frequency to record at and the words of the caption to emphasise.
    /// </summary>
    private sealed record Plan(string Caption, string? Problem, long FrequencyHz, string[] Emphasis);

    /// <summary>
    /// Builds a new plan from a fresh snapshot and the current tab instead of reusing the rendered
    /// one, so a state change between render and click is respected. A plan with any problem, or
    /// without a positive frequency, does nothing.
    /// </summary>
    private void Record()
    {
        var now = Scanner.Current;
        var receiver = now.Receivers.FirstOrDefault(radio => radio.Index == _receiver) ?? now.Receivers.FirstOrDefault();
        var plan = PlanNow(now, receiver);
        if (plan.Problem != null || plan.FrequencyHz <= 0)
        {
            return;
        }

        // Recording that was never set up is set up on the first record.
        if (!now.IsRecordingSetUp)
        {
            Control.SetUpRecording(new RecordingSettingsView(now.RecordingsFolder, 2000d, true));
        }

        // Writes the duration back only when it differs from the stored one, which avoids a
        // command when nothing changed.
        if (_seconds != now.IqDurationSeconds)
        {
            Control.SetIqDuration(_seconds);
        }

        // A receiver index is passed only when there are several receivers; with one receiver, -1
        // is sent. The dialog closes right after the commands are issued.
        Control.RecordIq(plan.FrequencyHz, _seconds, now.Receivers.Count > 1 ? receiver?.Index ?? -1 : -1);
        Close();
    }

    private static string MhzText(long frequencyHz) =>
        (frequencyHz / 1_000_000.0).ToString("0.####", CultureInfo.CurrentCulture);

    // The typed megahertz in hertz, read in the user's culture or else the invariant one; nothing when empty, unreadable or not above zero.
    private long? FrequencyHz()
    {
        var text = _mhz.Trim();
        if (text.Length == 0)
        {
            return null;
        }

        // Current culture comes first, so "145,5" reads in a comma-decimal culture. The invariant
        // fallback still accepts "145.5" there, since NumberStyles.Float allows no group
        // separators and the first parse fails.
        if (!double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out var mhz)
            && !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out mhz))
        {
            return null;
        }

        // Written as a negation so that NaN, which parses and fails every comparison, is rejected
        // along with zero and negative values.
        if (!(mhz > 0))
        {
            return null;
        }

        // Rounding to whole hertz, for example "145.5" becomes 145500000.
        return (long)Math.Round(mhz * 1_000_000.0);
    }

    // What recording would do on this receiver: at the typed frequency inside one of its tunings (or the shared plan's), else by moving a receiver that can retune on its own; or on the chosen band the same way.
    private IqDialog.Plan PlanNow(ScannerSnapshot view, ReceiverView? receiver)
    {
        // Order of precedence: a typed frequency beats the band, and a receiver's own tuning beats
        // the shared plan. The shared plan counts only when ReceiversSharePlan is set. A move is
        // offered only when the receiver can retune and the plan is not shared.
        if (receiver == null)
        {
            return new IqDialog.Plan(Text["Iq_NoFrequency"], "none", 0, []);
        }

        if (FrequencyHz() is { } frequency)
        {
            var span = receiver.Tunings.FirstOrDefault(tuning => tuning.StartHz <= frequency && frequency <= tuning.EndHz)
                ?? (view.ReceiversSharePlan ? view.PlanTunings.FirstOrDefault(tuning => tuning.StartHz <= frequency && frequency <= tuning.EndHz) : null);
            if (span != null)
            {
                return Describe(view, receiver, span, frequency);
            }

            if (receiver.CanRetune && !view.ReceiversSharePlan && IqBands.At(view, frequency) is { } fitting)
            {
                return DescribeMove(view, receiver, fitting, frequency);
            }

            // The frequency parsed but nothing covers it, so the refusal names it in megahertz.
            return new IqDialog.Plan(Text["Iq_NoReceiver", frequency / 1_000_000.0], "none", 0, []);
        }

        if (_band.Length > 0)
        {
            if (receiver.Tunings.FirstOrDefault(tuning => tuning.Bands.Contains(_band)) is { } ownSpan)
            {
                // A band planned in a tuning records at the tuning's midpoint by integer division:
                // 144000000 and 146000000 give 145000000 Hz.
                return Describe(view, receiver, ownSpan, (ownSpan.StartHz + ownSpan.EndHz) / 2);
            }

            if (view.ReceiversSharePlan
                && view.PlanTunings.FirstOrDefault(tuning => tuning.Bands.Contains(_band)) is { } sharedSpan)
            {
                return Describe(view, receiver, sharedSpan, (sharedSpan.StartHz + sharedSpan.EndHz) / 2);
            }

            if (receiver.CanRetune && !view.ReceiversSharePlan
                && view.Bands.FirstOrDefault(band => band.Name == _band && band.WidthHz > 0) is { } movable)
            {
                // A band needs a positive width to be moved to, and the receiver records at its
                // centre. For example, FromHz 430000000 with WidthHz 10000000 gives 435000000 Hz.
                return DescribeMove(view, receiver, movable, movable.FromHz + movable.WidthHz / 2);
            }
        }

        // Reached when the box holds no readable frequency and either no band is chosen or no step
        // found the band.
        return new IqDialog.Plan(Text["Iq_NoFrequency"], "none", 0, []);
    }

    // What one receiver would do inside one of its tunings, after the busy and taken checks.
    private IqDialog.Plan Describe(ScannerSnapshot view, ReceiverView receiver, ReceiverTuningView span, long frequencyHz)
    {
        // The busy check comes before the taken check, so a receiver that is recording itself is
        // reported as busy even when another receiver overlaps.
        var name = ReceiverNames.Of(Text, view.Receivers, receiver.Index);

        // One recording at a time per receiver.
        if (receiver.IsIqRecording)
        {
            var recorded = SpanName(Recorded(view, receiver));
            return new IqDialog.Plan(Text["Iq_Already", name, recorded], "busy", 0, [name, recorded]);
        }

        // A tuning overlapping another receiver's recording is refused.
        if (TakenBy(view, receiver, span.StartHz, span.EndHz) is { } taken)
        {
            return taken;
        }

        // Four bytes a sample, per minute.
        var megabytes = receiver.SampleRateHz * 4d * 60d / 1_000_000.0;
        // For example, SampleRateHz 2000000 gives 480 MB a minute, so 300 seconds estimates 2400
        // MB, shown in gigabytes. Open-ended recordings show only the per-minute figure.
        return new IqDialog.Plan(
            _seconds > 0
                ? Text["Iq_Will", name, SpanName(span), SizeText(megabytes * _seconds / 60.0), DurationName(_seconds)]
                : Text["Iq_Will_Open", name, SpanName(span), SizeText(megabytes)],
            null, frequencyHz, [name, SpanName(span)]);
    }

    // What one receiver would do by moving to a band first.
    private IqDialog.Plan DescribeMove(ScannerSnapshot view, ReceiverView receiver, BandView band, long frequencyHz)
    {
        // Follows the same steps as Describe, but the caption names the band and the megahertz to
        // move to instead of a tuning.
        var name = ReceiverNames.Of(Text, view.Receivers, receiver.Index);
        if (receiver.IsIqRecording)
        {
            var recorded = SpanName(Recorded(view, receiver));
            return new IqDialog.Plan(Text["Iq_Already", name, recorded], "busy", 0, [name, recorded]);
        }

        // Only the single target frequency is tested for overlap here, where Describe tests the
        // whole tuning.
        if (TakenBy(view, receiver, frequencyHz, frequencyHz) is { } taken)
        {
            return taken;
        }

        // The size of the recording, worked out the same way.
        var megabytes = receiver.SampleRateHz * 4d * 60d / 1_000_000.0;
        var mhz = frequencyHz / 1_000_000.0;
        return new IqDialog.Plan(
            _seconds > 0
                ? Text["Iq_WillMove", name, band.Name, mhz, SizeText(megabytes * _seconds / 60.0), DurationName(_seconds)]
                : Text["Iq_WillMove_Open", name, band.Name, mhz, SizeText(megabytes)],
            null, frequencyHz, [name, band.Name]);
    }

    // The refusal when another receiver is already recording a tuning that overlaps the given range.
    private IqDialog.Plan? TakenBy(ScannerSnapshot view, ReceiverView receiver, long startHz, long endHz)
    {
        // Returns the first overlapping recording found, in receiver order. Bounds are inclusive,
        // so a busy tuning ending at 146000000 Hz blocks a range starting there. A busy receiver
        // whose recorded tuning cannot be found is ignored.
        foreach (var busy in view.Receivers)
        {
            if (busy.Index == receiver.Index || !busy.IsIqRecording)
            {
                continue;
            }

            var span = Recorded(view, busy);
            if (span != null && span.StartHz <= endHz && startHz <= span.EndHz)
            {
                var name = ReceiverNames.Of(Text, view.Receivers, busy.Index);
                return new IqDialog.Plan(Text["Iq_TakenBy", name, SpanName(span)], "taken", 0, [name, SpanName(span)]);
            }
        }

        return null;
    }

    // The tuning a receiver is recording, from its own tunings or else the shared plan's.
    private static ReceiverTuningView? Recorded(ScannerSnapshot view, ReceiverView receiver) =>
        receiver.Tunings.FirstOrDefault(tuning => tuning.Index == receiver.IqTuning) ?? view.PlanTunings.FirstOrDefault(tuning => tuning.Index == receiver.IqTuning);

    // The channels heard recently and the saved channels, one row per frequency.
    private IReadOnlyList<(long Frequency, string? Name)> Heard() =>
        [.. Scanner.Current.Recent.Select(heard => (heard.FrequencyHz, (string?)heard.Name)).DistinctBy(it => it.FrequencyHz)];

    /// <summary>
    /// DistinctBy keeps the first entry for each frequency, so that entry's name is the one shown.
    /// </summary>
    private IReadOnlyList<(long Frequency, string? Name)> Saved() =>
        [.. Scanner.Current.SavedChannels.Select(saved => (saved.FrequencyHz, (string?)saved.Name)).DistinctBy(it => it.FrequencyHz)];

    // A band name as an element id: lower-case ASCII letters and digits, other runs of characters as one dash.
    private static string Slug(string band)
    {
        // For example, "  VHF (Air) " becomes "vhf-air": the leading spaces add nothing, " ("
        // becomes one dash, and the trailing dash from ") " is trimmed.
        var id = new StringBuilder(band.Length);
        var lower = band.ToLowerInvariant();
        for (var i = 0; i < lower.Length; i++)
        {
            var c = lower[i];
            if (char.IsAsciiLetterOrDigit(c))
            {
                id.Append(c);
            }
            else if (id.Length > 0 && id[^1] != '-')
            {
                // A dash is added only after a letter or digit and never twice in a row. A name
                // with no ASCII letters or digits gives an empty slug.
                id.Append('-');
            }
        }

        return id.ToString().TrimEnd('-');
    }

    /// <summary>
    /// A null tuning renders as empty text. Otherwise the start and end go to the format in
    /// megahertz, with the band names joined by the localized comma.
    /// </summary>
    private string SpanName(ReceiverTuningView? span) =>
        span != null ? Text["Receiver_Iq_Tuning", span.StartHz / 1_000_000.0, span.EndHz / 1_000_000.0, string.Join(Text["Receiver_Iq_Tuning_Comma"].Value, span.Bands)] : string.Empty;

    /// <summary>
    /// Any other value is shown as whole minutes by integer division: 300 gives 5 and 900 gives 15.
    /// </summary>
    private string DurationName(int seconds) => seconds switch
    {
        0 => Text["Iq_UntilIStop"],
        60 => Text["Iq_Minute"],
        3_600 => Text["Iq_Hour"],
        _ => Text["Iq_Minutes", seconds / 60],
    };

    /// <summary>
    /// Shows the time left. No value means the recording has no end time.
    /// </summary>
    private string TimeLeft(ReceiverView receiver) =>
        receiver.IqSecondsLeft is { } seconds ? Clock(seconds) : Text["Iq_UntilStopped"];

    /// <summary>Seconds left as minutes and seconds, with hours only from an hour on: 125 is "02:05", 3600 "1:00:00".</summary>
    internal static string Clock(int seconds) =>
        TimeSpan.FromSeconds(seconds).ToString(seconds >= 3_600 ? "h\\:mm\\:ss" : "mm\\:ss", CultureInfo.InvariantCulture);

    // Megabytes, or gigabytes from a thousand megabytes on.
    private string SizeText(double megabytes) =>
        megabytes >= 1000
            ? Text["Iq_Size_Gb", megabytes / 1000]
            : Text["Iq_Size_Mb", megabytes];
}
