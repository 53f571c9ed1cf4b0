/*
 * Builds the Help pane by hand in a Blazor render tree. It starts with a nav list whose buttons
 * move focus to the matching section element, followed by four sections whose bodies come from
 * Start, Receivers, Problems and Morse. Section, Paragraph, Need and Button each open a region, so
 * their own sequence numbers restart at zero. Content lists come from Help and MorseAbbreviations,
 * all visible text from the localizer, and the problem rows and report block read ShownIn and
 * ScannerState each time the tree is built.
 */
using Selrovel.Ui.Resources;
using Selrovel.Ui.State;

using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

using MudBlazor;

namespace Selrovel.Ui.Components;

// The contents of Help: a button per section that moves focus to it, then
// getting started, the receivers, the problem panel, and Morse.
public class HelpPanel : KeyboardComponent
{
    /// <summary>
    /// SVG path markup passed unchanged to MudButton as StartIcon for the guide-again button.
    /// </summary>
    private const string GuideIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M5 13.18v4L12 21l7-3.82v-4L12 17l-7-3.82zM12 3 1 9l11 6 9-4.91V17h2V9L12 3z\"/>";

    /// <summary>
    /// SVG path markup used as StartIcon for the report button, which is rendered only when
    /// reporting is possible.
    /// </summary>
    private const string ReportIcon =
        "<path d=\"M0 0h24v24H0z\" fill=\"none\"/><path d=\"M14.4 6L14 4H5v17h2v-7h5.6l.4 2h7V6z\"/>";

    /// <summary>
    /// Raised by the guide-again button at the end of the getting-started section.
    /// </summary>
    [Parameter] public EventCallback GuideAgain { get; set; }
    /// <summary>
    /// Raised by the report button, which exists only while Scanner.Current.CanReport is true.
    /// </summary>
    [Parameter] public EventCallback ReportProblem { get; set; }
    [Inject] private ScannerState Scanner { get; set; } = null!;
    [Inject] private ShownIn Shown { get; set; } = null!;
    [Inject] private IStringLocalizer<UiText> Text { get; set; } = null!;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "nav");
        builder.AddAttribute(1, "id", "help-contents");
        builder.AddAttribute(2, "class", "selrovel-help-contents");
        builder.AddAttribute(3, "aria-label", Text["Help_Contents"].Value);
        builder.OpenElement(4, "ul");
        // Sequence numbers 5–11 are the same on every pass, and SetKey on each li lets the diff
        // match entries by section id rather than by position.
        foreach (var section in Help.Sections)
        {
            builder.OpenElement(5, "li");
            builder.SetKey(section.Id);
            builder.OpenElement(6, "button");
            builder.AddAttribute(7, "type", "button");
            builder.AddAttribute(8, "id", "help-go-" + section.Id);
            builder.AddAttribute(9, "class", "selrovel-help-go");
            builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(
                this, () => FocusNext(Help.SectionId(section.Id), null, null)));
            builder.AddContent(11, Text[section.TitleKey].Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        builder.CloseElement();

        // Numbers 12–15 continue after the nav's 0–11, and the region opened inside Section keeps
        // each body's numbering separate.
        Section(builder, 12, "start", Start);
        Section(builder, 13, "receivers", Receivers);
        Section(builder, 14, "problems", Problems);
        Section(builder, 15, "morse", Morse);
    }

    private void Section(RenderTreeBuilder builder, int sequence, string name, RenderFragment body)
    {
        // The region gives this helper its own sequence space, so the fixed numbers 0–10 below can
        // repeat across the four calls.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "section");
        builder.AddAttribute(1, "id", Help.SectionId(name));
        builder.AddAttribute(2, "class", "selrovel-settings-section selrovel-help");
        // A tabindex of -1 lets FocusNext focus the section from script without adding it to the
        // Tab order.
        builder.AddAttribute(3, "tabindex", "-1");
        // Points at the heading id set on the MudText below, so screen readers name the section by
        // its title.
        builder.AddAttribute(4, "aria-labelledby", "help-title-" + name);
        builder.OpenComponent<MudText>(5);
        builder.AddComponentParameter(6, "id", "help-title-" + name);
        builder.AddComponentParameter(7, "Typo", Typo.subtitle1);
        builder.AddComponentParameter(8, "HtmlTag", "h3");
        // Title key is built from the name, for example "start" gives "Help_Section_start".
        builder.AddComponentParameter(9, "ChildContent",
            (RenderFragment)(b => b.AddContent(0, Text["Help_Section_" + name].Value)));
        builder.CloseComponent();
        builder.AddContent(10, body);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void Start(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "ol");
        builder.AddAttribute(1, "id", "help-start-steps");
        // Each step string is both the diff key and the localizer key for its list item.
        foreach (var step in Help.StartSteps)
        {
            builder.OpenElement(2, "li");
            builder.SetKey(step);
            builder.AddContent(3, Text[step].Value);
            builder.CloseElement();
        }
        builder.CloseElement();
        Paragraph(builder, 4, null, "selrovel-note", "Help_Start_GuideNote");
        Button(builder, 5, "guide-again", GuideIcon, GuideAgain, "Guide_Again");
    }

    private void Receivers(RenderTreeBuilder builder)
    {
        Paragraph(builder, 0, null, "mb-2", "Help_Receivers_Intro");
        foreach (var device in Help.Devices)
        {
            // A details element keeps each receiver collapsed until its summary is opened, and
            // rows are keyed by device.Kind.
            builder.OpenElement(1, "details");
            builder.AddAttribute(2, "id", device.ElementId);
            builder.AddAttribute(3, "class", "selrovel-help-device");
            builder.SetKey(device.Kind);
            builder.OpenElement(4, "summary");
            builder.AddContent(5, Text[device.NameKey].Value);
            builder.AddContent(6, " ");
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "selrovel-note");
            builder.AddContent(9, Text[device.ModelsKey].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.OpenElement(10, "dl");
            builder.AddAttribute(11, "class", "selrovel-help-needs");
            // Three term/description pairs per device, using sequences 12–14 so each Need call
            // gets a distinct region.
            Need(builder, 12, "Help_Device_OnMac", device.MacKey);
            Need(builder, 13, "Help_Device_OnWindows", device.WindowsKey);
            Need(builder, 14, "Help_Device_Then", device.ThenKey);
            builder.CloseElement();
            builder.CloseElement();
        }
    }

    private void Need(RenderTreeBuilder builder, int sequence, string termKey, string valueKey)
    {
        // Need runs three times inside one loop body, so the region stops its inner 0–3 from
        // clashing between calls.
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "dt");
        builder.AddContent(1, Text[termKey].Value);
        builder.CloseElement();
        builder.OpenElement(2, "dd");
        builder.AddContent(3, Text[valueKey].Value);
        builder.CloseElement();
        builder.CloseRegion();
    }

    private void Problems(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "dl");
        builder.AddAttribute(1, "class", "selrovel-help-problems");
        foreach (var problem in Help.Problems)
        {
            builder.OpenElement(2, "div");
            builder.AddAttribute(3, "id", "help-problem-" + problem.Id);
            builder.SetKey(problem.Id);
            builder.OpenElement(4, "dt");
            // Both the question and the advice keys depend on Shown.Window, so the same problem
            // can read differently depending on where Help is shown.
            builder.AddContent(5, Text[problem.WhatKeyFor(Shown.Window)].Value);
            builder.CloseElement();
            builder.OpenElement(6, "dd");
            builder.AddContent(7, Text[problem.DoKeyFor(Shown.Window)].Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
        Paragraph(builder, 8, null, "selrovel-note", "Help_Problems_Note");
        // Checked on every render, so the report block appears or disappears whenever this
        // component re-renders after the scanner state changes.
        if (Scanner.Current.CanReport)
        {
            builder.OpenElement(9, "div");
            builder.AddAttribute(10, "id", "help-report");
            Paragraph(builder, 11, null, "mb-1", "Help_Report_What");
            Button(builder, 12, "help-report-button", ReportIcon, ReportProblem, "Report_Problem_Button");
            builder.CloseElement();
        }
    }

    private void Morse(RenderTreeBuilder builder)
    {
        Paragraph(builder, 0, "help-morse-intro", "selrovel-note", "Help_Morse_Intro");
        builder.OpenElement(1, "dl");
        builder.AddAttribute(2, "id", "help-morse-list");
        builder.AddAttribute(3, "class", "selrovel-help-morse");
        foreach (var term in MorseAbbreviations.Terms)
        {
            builder.OpenElement(4, "div");
            builder.SetKey(term);
            builder.OpenElement(5, "dt");
            // Marks the abbreviation so browser page translation leaves it as typed, while the
            // meaning beside it is localized.
            builder.AddAttribute(6, "translate", "no");
            builder.AddContent(7, term);
            builder.CloseElement();
            builder.OpenElement(8, "dd");
            builder.AddContent(9, Text[MorseAbbreviations.MeaningKey(term)].Value);
            builder.CloseElement();
            builder.CloseElement();
        }
        builder.CloseElement();
    }

    private void Paragraph(RenderTreeBuilder builder, int sequence, string? id, string cssClass, string key)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudText>(0);
        // The id parameter is added only when one is given. Sequence 1 is simply skipped
        // otherwise, which the diff allows.
        if (id is not null)
        {
            builder.AddComponentParameter(1, "id", id);
        }
        builder.AddComponentParameter(2, "Typo", Typo.body2);
        builder.AddComponentParameter(3, "Class", cssClass);
        builder.AddComponentParameter(4, "ChildContent",
            (RenderFragment)(b => b.AddContent(0, Text[key].Value)));
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void Button(RenderTreeBuilder builder, int sequence, string id, string icon, EventCallback onClick, string key)
    {
        builder.OpenRegion(sequence);
        builder.OpenComponent<MudButton>(0);
        builder.AddComponentParameter(1, "id", id);
        builder.AddComponentParameter(2, "Variant", Variant.Outlined);
        builder.AddComponentParameter(3, "Size", Size.Small);
        builder.AddComponentParameter(4, "StartIcon", icon);
        // Converts the parameterless callback into the MouseEventArgs callback MudButton expects,
        // with this component as receiver, so it re-renders after the handler runs.
        builder.AddComponentParameter(5, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, onClick));
        builder.AddComponentParameter(6, "ChildContent",
            (RenderFragment)(b => b.AddContent(0, Text[key].Value)));
        builder.CloseComponent();
        builder.CloseRegion();
    }
}
