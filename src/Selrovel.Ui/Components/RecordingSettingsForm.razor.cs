using System;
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
/// The questions about saving a recording — where it goes, how big it may grow, what to do
/// when out of room, and whether to keep the digital formats as WAV and as IQ — with a hint
/// next to the limit saying how many hours that many megabytes hold.
///
/// The two digital switches are disabled where the licence doesn't allow the digital feature.
///
/// On first use, saving also starts recording and the form finishes; otherwise it stays up
/// after saving.
/// </summary>
public class RecordingSettingsForm : KeyboardComponent, IDisposable
{
    [Inject]
    IScannerControl Control { get; set; } = null!;

    [Inject]
    ScannerState Scanner { get; set; } = null!;

    [Inject]
    IStringLocalizer<UiText> Text { get; set; } = null!;

    string _folder = string.Empty;
    string _limit = string.Empty;
    bool _deleteOldest = true;
    bool _digitalWav = true;
    bool _first;
    string? _error;

    /// <summary>Raised when the form, opened for first use, is saved or cancelled.</summary>
    [Parameter]
    public EventCallback Finished { get; set; }

    /// <summary>The element the focus goes back to when the form finishes.</summary>
    string _returnTo = "record-button";

    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        __builder.OpenElement(0, "div");
        __builder.AddAttribute(1, "id", "recording-form");
        __builder.AddAttribute(2, "onkeydown",
            EventCallback.Factory.Create<KeyboardEventArgs>(this, key => OnEscape(key, Cancel)));

        if (_first)
        {
            __builder.OpenComponent<MudText>(3);
            __builder.AddComponentParameter(4, "id", "recording-law");
            __builder.AddComponentParameter(5, "Typo", Typo.body2);
            __builder.AddComponentParameter(6, "Class", "selrovel-guide-law");
            __builder.AddAttribute(7, "ChildContent", (RenderFragment)(content =>
                content.AddContent(8, Text["Recording_Law"].Value)));
            __builder.CloseComponent();
        }

        // The folder.
        __builder.OpenComponent<SettingRow>(9);
        __builder.AddComponentParameter(10, "Id", "recording-folder-row");
        __builder.AddComponentParameter(11, "For", "recording-folder");
        __builder.AddComponentParameter(12, "Label", Text["Recording_Folder"].Value);
        __builder.AddAttribute(13, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenElement(14, "input");
            row.AddAttribute(15, "id", "recording-folder");
            row.AddAttribute(16, "type", "text");
            row.AddAttribute(17, "spellcheck", "false");
            row.AddAttribute(18, "autocomplete", "off");
            row.AddAttribute(19, "class", "selrovel-wide-input");
            row.AddAttribute(20, "onkeydown",
                EventCallback.Factory.Create<KeyboardEventArgs>(this, key => OnEnter(key, Save)));
            row.AddAttribute(21, "value", BindConverter.FormatValue(_folder));
            row.AddAttribute(22, "oninput",
                EventCallback.Factory.CreateBinder(this, value => _folder = value, _folder));
            row.SetUpdatesAttributeName("value");
            row.CloseElement();
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(23, "\r\n    ");

        // The limit, and how many hours it holds.
        __builder.OpenComponent<SettingRow>(24);
        __builder.AddComponentParameter(25, "Id", "recording-limit-row");
        __builder.AddComponentParameter(26, "For", "recording-limit");
        __builder.AddComponentParameter(27, "Label", Text["Recording_Limit"].Value);
        __builder.AddAttribute(28, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenElement(29, "div");
            row.AddAttribute(30, "class", "selrovel-row-stack");

            row.OpenElement(31, "input");
            row.AddAttribute(32, "id", "recording-limit");
            row.AddAttribute(33, "type", "text");
            row.AddAttribute(34, "inputmode", "decimal");
            row.AddAttribute(35, "autocomplete", "off");
            row.AddAttribute(36, "onkeydown",
                EventCallback.Factory.Create<KeyboardEventArgs>(this, key => OnEnter(key, Save)));
            row.AddAttribute(37, "value", BindConverter.FormatValue(_limit));
            row.AddAttribute(38, "oninput",
                EventCallback.Factory.CreateBinder(this, value => _limit = value, _limit));
            row.SetUpdatesAttributeName("value");
            row.CloseElement();

            if (ReadLimit() is double limit && limit > 0)
            {
                row.OpenElement(39, "span");
                row.AddAttribute(40, "id", "recording-limit-hint");
                row.AddAttribute(41, "class", "selrovel-row-hint");
                row.AddContent(42, Text["Recording_Limit_Hint", limit, Math.Round(RecordingRules.HoursHeldBy(limit))].Value);
                row.CloseElement();
            }

            row.CloseElement();
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(43, "\r\n    ");

        // What to do when full.
        __builder.OpenComponent<SettingRow>(44);
        __builder.AddComponentParameter(45, "Id", "recording-when-full-row");
        __builder.AddComponentParameter(46, "Label", Text["Recording_WhenFull"].Value);
        __builder.AddAttribute(47, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenElement(48, "div");
            row.AddAttribute(49, "class", "selrovel-row-radios");
            row.AddAttribute(50, "role", "radiogroup");
            row.AddAttribute(51, "aria-labelledby", "recording-when-full-row-label");

            row.OpenElement(52, "label");
            row.OpenElement(53, "input");
            row.AddAttribute(54, "id", "recording-when-full-delete");
            row.AddAttribute(55, "type", "radio");
            row.AddAttribute(56, "name", "recording-when-full");
            row.AddAttribute(57, "checked", _deleteOldest);
            row.AddAttribute(58, "onchange",
                EventCallback.Factory.Create<ChangeEventArgs>(this, () => _deleteOldest = true));
            row.CloseElement();
            row.AddContent(59, " ");
            row.AddContent(60, Text["Recording_WhenFull_Delete"].Value);
            row.CloseElement();
            row.AddMarkupContent(61, "\r\n            ");

            row.OpenElement(62, "label");
            row.OpenElement(63, "input");
            row.AddAttribute(64, "id", "recording-when-full-stop");
            row.AddAttribute(65, "type", "radio");
            row.AddAttribute(66, "name", "recording-when-full");
            row.AddAttribute(67, "checked", !_deleteOldest);
            row.AddAttribute(68, "onchange",
                EventCallback.Factory.Create<ChangeEventArgs>(this, () => _deleteOldest = false));
            row.CloseElement();
            row.AddContent(69, " ");
            row.AddContent(70, Text["Recording_WhenFull_Stop"].Value);
            row.CloseElement();

            row.CloseElement();
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(71, "\r\n    ");

        // Digital as WAV.
        __builder.OpenComponent<SettingRow>(72);
        __builder.AddComponentParameter(73, "Id", "recording-digital-wav-row");
        __builder.AddComponentParameter(74, "For", "recording-digital-wav");
        __builder.AddComponentParameter(75, "Label", Text["Recording_DigitalWav"].Value);
        __builder.AddComponentParameter(76, "Note", Text["Recording_DigitalWav_Note", 5.76].Value);
        __builder.AddAttribute(77, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenElement(78, "input");
            row.AddAttribute(79, "id", "recording-digital-wav");
            row.AddAttribute(80, "type", "checkbox");
            row.AddAttribute(81, "checked", _digitalWav);
            row.AddAttribute(82, "disabled", !Digital);
            row.AddAttribute(83, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, change =>
            {
                _digitalWav = change.Value is true;
                ApplyDigital();
            }));
            row.CloseElement();
        }));
        __builder.CloseComponent();
        __builder.AddMarkupContent(84, "\r\n    ");

        // Digital as IQ.
        __builder.OpenComponent<SettingRow>(85);
        __builder.AddComponentParameter(86, "Id", "recording-digital-iq-row");
        __builder.AddComponentParameter(87, "For", "recording-digital-iq");
        __builder.AddComponentParameter(88, "Label", Text["Recording_DigitalIq"].Value);
        __builder.AddComponentParameter(89, "Note", Text["Recording_DigitalIq_Note", 11.52].Value);
        __builder.AddAttribute(90, "ChildContent", (RenderFragment)(row =>
        {
            row.OpenElement(91, "input");
            row.AddAttribute(92, "id", "recording-digital-iq");
            row.AddAttribute(93, "type", "checkbox");
            row.AddAttribute(94, "checked", _digitalIq);
            row.AddAttribute(95, "disabled", !Digital);
            row.AddAttribute(96, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, change =>
            {
                _digitalIq = change.Value is true;
                ApplyDigital();
            }));
            row.CloseElement();
        }));
        __builder.CloseComponent();

        if (!Digital)
        {
            __builder.OpenComponent<NeedsFull>(97);
            __builder.AddComponentParameter(98, "Id", "recording-digital");
            __builder.AddComponentParameter(99, "Feature", Feature.DigitalSignals);
            __builder.AddComponentParameter(100, "Compact", true);
            __builder.CloseComponent();
        }

        if (_error is not null)
        {
            string error = _error;
            __builder.OpenComponent<MudAlert>(101);
            __builder.AddComponentParameter(102, "id", "recording-error");
            __builder.AddComponentParameter(103, "Severity", Severity.Error);
            __builder.AddComponentParameter(104, "Dense", true);
            __builder.AddComponentParameter(105, "Class", "mt-2");
            __builder.AddAttribute(106, "ChildContent", (RenderFragment)(content =>
                content.AddContent(107, Text[error].Value)));
            __builder.CloseComponent();
        }

        __builder.OpenElement(108, "div");
        __builder.AddAttribute(109, "class", "mt-2");

        __builder.OpenComponent<MudButton>(110);
        __builder.AddComponentParameter(111, "id", "recording-save");
        __builder.AddComponentParameter(112, "Size", Size.Small);
        __builder.AddComponentParameter(113, "Variant", Variant.Filled);
        __builder.AddComponentParameter(114, "Color", Color.Primary);
        __builder.AddComponentParameter(115, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Save));
        __builder.AddAttribute(116, "ChildContent", (RenderFragment)(content =>
            content.AddContent(117, Text[_first ? "Recording_Save_First" : "Recording_Save"].Value)));
        __builder.CloseComponent();
        __builder.AddMarkupContent(118, "\r\n        ");

        __builder.OpenComponent<MudButton>(119);
        __builder.AddComponentParameter(120, "id", "recording-cancel");
        __builder.AddComponentParameter(121, "Size", Size.Small);
        __builder.AddComponentParameter(122, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Cancel));
        __builder.AddAttribute(123, "ChildContent", (RenderFragment)(content =>
            content.AddContent(124, Text["Recording_Cancel"].Value)));
        __builder.CloseComponent();

        __builder.CloseElement();
        __builder.CloseElement();
    }

    /// <summary>Opens the form: `first` marks the first use, where saving also starts recording; `returnTo` is the element the focus goes back to when the form finishes.</summary>
    public void Open(bool first, string returnTo)
    {
        _first = first;
        _returnTo = returnTo;
        _error = null;
        Load();

        // The folder's box — the head of the form.
        FocusNext("recording-folder");
        StateHasChanged();
    }

    void Load()
    {
        // From the current settings, or the defaults where nothing is set up yet.
        RecordingSettingsView settings = Scanner.Current.RecordingSettings
            ?? new RecordingSettingsView(Scanner.Current.RecordingsFolder, RecordingRules.DefaultLimitMb, DeleteOldest: true);

        _folder = settings.Folder;
        _limit = settings.LimitMb.ToString(CultureInfo.CurrentCulture);
        _deleteOldest = settings.DeleteOldest;
        _digitalWav = settings.DigitalWav;
        _digitalIq = settings.DigitalIq;
    }

    bool _digitalIq;

    /// <summary>
    /// Whether the licence allows the digital formats.
    /// </summary>
    bool Digital => Scanner.Current.Licence.Allows(Feature.DigitalSignals);

    /// <summary>
    /// The typed limit, read in the current culture or else the invariant one; null if it
    /// is no number.
    /// </summary>
    double? ReadLimit() =>
        double.TryParse(_limit.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out double value) ||
        double.TryParse(_limit.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            ? value
            : null;

    /// <summary>
    /// Applies the two format switches right away where recording is already set up; with
    /// nothing set up there's nothing to apply the change to.
    /// </summary>
    void ApplyDigital()
    {
        if (Scanner.Current.IsRecordingSetUp)
        {
            // Only the formats changed: the current settings, so everything else in them
            // stays what it is.
            if (Scanner.Current.RecordingSettings is { } settings)
            {
                Control.SetUpRecording(settings with { DigitalWav = _digitalWav, DigitalIq = _digitalIq });
            }
        }
    }

    void Save()
    {
        RecordingSettingsView settings = new(
            _folder.Trim(), ReadLimit() ?? 0, _deleteOldest) { DigitalWav = _digitalWav, DigitalIq = _digitalIq };
        _error = RecordingRules.Problem(settings);
        if (_error is not null)
        {
            return;
        }

        Control.SetUpRecording(settings);

        // First use also starts — what Cancel never does, so dismissing leaves the recorder
        // as it stood.
        if (_first)
        {
            Control.SetRecording(enabled: true);
            Finish();
        }
    }

    void Cancel()
    {
        _error = null;
        Load();
        if (_first)
        {
            Finish();
        }
    }

    void Finish()
    {
        _first = false;

        // Back where the form was reached from, so the focus lands somewhere rather than on
        // an element that's gone.
        FocusNext(_returnTo);

        Finished.InvokeAsync();
    }

    protected override void OnInitialized()
    {
        // Loaded here too, so the first showing has the current values without an `Open`.
        Load();
        Scanner.Changed += OnScannerChanged;
    }

    public void Dispose() => Scanner.Changed -= OnScannerChanged;

    /// <summary>
    /// Repaints on any state change, marshalled onto the renderer, since the event arrives
    /// wherever it's raised.
    /// </summary>
    void OnScannerChanged() => InvokeAsync(StateHasChanged);
}
