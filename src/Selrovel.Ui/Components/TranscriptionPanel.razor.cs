/*
 * Renders the transcription settings from the scanner state's transcription view and passes each
 * user action on to the scanner control. OnInitialized caches the view and subscribes to the
 * state's Changed event. Each event re-enters the renderer through InvokeAsync, swaps in the newer
 * view and re-renders. BuildRenderTree shows only an upgrade notice when the licence lacks speech
 * to text. Otherwise it shows three setting rows whose contents come from the switch, model and
 * language fragment builders, all reading the same view snapshot. Dispose removes the handler so
 * the state stops calling a component that is gone.
 */
using System;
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

/// <summary>The transcription: one on/off switch, the model the user wants, its download,
/// and the language the talk is in.</summary>
public class TranscriptionPanel : ComponentBase, IDisposable
{
    // The languages the user can pick; the empty choice leaves it to automatic detection.
    public static readonly string[] Languages =
        ["en", "fi", "sv", "no", "da", "de", "nl", "fr", "es", "it", "pt", "pl", "et", "ru", "uk", "ja", "zh"];

    [Inject] private IScannerControl Control { get; set; } = null!;
    [Inject] private ScannerState Scanner { get; set; } = null!;
    [Inject] private IStringLocalizer<UiText> Text { get; set; } = null!;

    /// <summary>
    /// Snapshot that rendering reads; it is replaced only from OnInitialized and OnScannerChanged,
    /// so one render sees one consistent view.
    /// </summary>
    private TranscriptionView _view = null!;

    protected override void OnInitialized()
    {
        _view = Scanner.Current.Transcription;
        Scanner.Changed += OnScannerChanged;
    }

    public void Dispose() => Scanner.Changed -= OnScannerChanged;

    /// <summary>
    /// Changed may be raised off the renderer's synchronization context, so the update is
    /// marshalled through InvokeAsync. A re-render is requested on every event, even when the view
    /// is unchanged, because the licence is read live from Scanner.Current during rendering.
    /// </summary>
    private void OnScannerChanged() => InvokeAsync(() =>
    {
        if (Scanner.Current.Transcription != _view)
        {
            _view = Scanner.Current.Transcription;
        }

        StateHasChanged();
    });

    /// <summary>
    /// Decimal megabytes rounded to a whole number with Math.Round's default to-even rule:
    /// 75_500_000 bytes gives 75.5 and then 76, while 74_500_000 gives 74.5 and then 74.
    /// </summary>
    private static double Megabytes(long bytes) => Math.Round(bytes / 1_000_000.0);

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The licence gate is checked only once a view exists; it keeps the same outer id so the
        // area can be found either way. Its sequence numbers 0 to 4 differ from the main layout's,
        // so the diff treats the two layouts as different frames when the licence changes.
        if (_view is not null && !Scanner.Current.Licence.Allows(Feature.SpeechToText))
        {
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "id", "transcription");
            builder.OpenComponent<NeedsFull>(2);
            builder.AddComponentParameter(3, "Id", "transcription");
            builder.AddComponentParameter(4, "Feature", Feature.SpeechToText);
            builder.CloseComponent();
            builder.CloseElement();
            return;
        }

        // With no view there is nothing to show, and the component renders empty rather than a
        // partial panel.
        TranscriptionView view = _view;
        if (view is null)
        {
            return;
        }

        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "id", "transcription");

        builder.OpenComponent<SettingRow>(7);
        builder.AddComponentParameter(8, "Id", "transcription-switch-row");
        builder.AddComponentParameter(9, "For", "transcription-switch");
        builder.AddComponentParameter(10, "Label", Text["Transcription_Switch"].Value);
        builder.AddComponentParameter(11, "Note", Text["Transcription_Note"].Value);
        builder.AddComponentParameter(12, "Term", "transcription");
        builder.AddComponentParameter(13, "Where", "transcription");
        builder.AddComponentParameter(14, "ChildContent", SwitchContent(view));
        builder.CloseComponent();
        builder.AddMarkupContent(15, "\n");

        builder.OpenComponent<SettingRow>(16);
        builder.AddComponentParameter(17, "Id", "transcription-model-row");
        builder.AddComponentParameter(18, "Label", Text["Transcription_Model"].Value);
        builder.AddComponentParameter(19, "ChildContent", ModelContent(view));
        builder.CloseComponent();
        builder.AddMarkupContent(20, "\n");

        builder.OpenComponent<SettingRow>(21);
        builder.AddComponentParameter(22, "Id", "transcription-language-row");
        builder.AddComponentParameter(23, "For", "transcription-language");
        builder.AddComponentParameter(24, "Label", Text["Transcription_Language"].Value);
        builder.AddComponentParameter(25, "Note", Text["Transcription_Language_Hint"].Value);
        builder.AddComponentParameter(26, "ChildContent", LanguageContent(view));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// The checkbox reflects IsOn but does not change the view; the next Changed event brings the
    /// new state back. A change value that is not a bool is treated as off.
    /// </summary>
    private RenderFragment SwitchContent(TranscriptionView view) => content =>
    {
        content.OpenElement(0, "input");
        content.AddAttribute(1, "id", "transcription-switch");
        content.AddAttribute(2, "type", "checkbox");
        content.AddAttribute(3, "checked", view.IsOn);
        content.AddAttribute(4, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            change => Control.SetTranscription(change.Value is bool on && on)));
        content.CloseElement();
    };

    /// <summary>
    /// Builds the model radios, then one status block chosen by download state, then optional hints
    /// and warnings, all inside one stacked container. This fragment has its own builder, so its
    /// sequence numbers start again at 0.
    /// </summary>
    private RenderFragment ModelContent(TranscriptionView view) => content =>
    {
        content.OpenElement(0, "div");
        content.AddAttribute(1, "class", "selrovel-row-stack");

        content.OpenElement(2, "div");
        content.AddAttribute(3, "id", "transcription-models");
        content.AddAttribute(4, "class", "selrovel-row-radios");
        content.AddAttribute(5, "role", "radiogroup");
        content.AddAttribute(6, "aria-labelledby", "transcription-model-row-label");
        foreach (TranscriptionModelView model in view.Models)
        {
            content.OpenElement(7, "label");
            // Keying each label by model id lets the diff keep each radio's element when the list
            // reorders or grows, rather than reusing one that belonged to another model.
            content.SetKey(model.Id);
            content.OpenElement(8, "input");
            content.AddAttribute(9, "id", "transcription-model-" + model.Id);
            content.AddAttribute(10, "type", "radio");
            content.AddAttribute(11, "name", "transcription-model");
            content.AddAttribute(12, "checked", model.Id == view.ModelId);
            // Every radio is locked while any download runs, so the chosen model cannot change
            // under an active download.
            content.AddAttribute(13, "disabled", view.DownloadingId != null);
            content.AddAttribute(14, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                () => Control.ChooseTranscriptionModel(model.Id)));
            content.CloseElement();
            content.AddContent(15, " ");
            // Each model has its own resource key, built from its id, and receives its size in
            // rounded megabytes as the format argument.
            content.AddContent(16, Text["Transcription_Model_" + model.Id, Megabytes(model.Bytes)].Value);
            content.CloseElement();
        }
        content.CloseElement();
        content.AddMarkupContent(17, "\n");

        content.OpenElement(18, "span");
        content.AddAttribute(19, "id", "transcription-models-hint");
        content.AddAttribute(20, "class", "selrovel-row-hint");
        content.AddContent(21, Text["Transcription_Models_Hint"].Value);
        content.CloseElement();

        // A running download replaces the ready and download states with a progress bar, a
        // percentage and a cancel button.
        if (view.DownloadingId != null)
        {
            // Progress is scaled by 100 for the bar: 0.4237 becomes 42.37, shown and announced as
            // 42.
            double percent = view.Progress * 100d;
            content.OpenElement(22, "div");
            content.OpenComponent<MudProgressLinear>(23);
            content.AddComponentParameter(24, "id", "transcription-progress");
            content.AddComponentParameter(25, "Value", percent);
            content.AddComponentParameter(26, "Color", Color.Primary);
            content.AddComponentParameter(27, "aria-label", Text["Transcription_Downloading"].Value);
            // Invariant culture keeps the ARIA number free of locale separators.
            content.AddComponentParameter(28, "aria-valuenow", Math.Round(percent).ToString(CultureInfo.InvariantCulture));
            content.AddComponentParameter(29, "aria-valuemin", "0");
            content.AddComponentParameter(30, "aria-valuemax", "100");
            content.CloseComponent();
            content.AddMarkupContent(31, "\n");
            content.OpenElement(32, "span");
            content.AddAttribute(33, "class", "selrovel-row-hint");
            content.AddContent(34, Text["Transcription_Downloading_Percent", Math.Round(percent)].Value);
            content.CloseElement();
            content.AddMarkupContent(35, "\n");
            content.OpenComponent<MudButton>(36);
            content.AddComponentParameter(37, "id", "transcription-cancel");
            content.AddComponentParameter(38, "Size", Size.Small);
            content.AddComponentParameter(39, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
                () => Control.CancelTranscriptionDownload()));
            content.AddComponentParameter(40, "ChildContent", (RenderFragment)(inner =>
                inner.AddContent(0, Text["Transcription_Cancel"].Value)));
            content.CloseComponent();
            content.CloseElement();
        }
        else
        {
            // With no running download, the status follows the model matching ModelId. If no model
            // matches, no status is rendered.
            TranscriptionModelView? chosen = view.Models.FirstOrDefault(item => item.Id == view.ModelId);
            if (chosen is not null)
            {
                if (chosen.IsDownloaded)
                {
                    content.OpenElement(41, "span");
                    content.AddAttribute(42, "id", "transcription-ready");
                    content.AddAttribute(43, "class", "selrovel-row-hint");
                    content.AddContent(44, Text["Transcription_Ready"].Value);
                    content.CloseElement();
                }
                else
                {
                    content.OpenElement(45, "div");
                    content.OpenComponent<MudButton>(46);
                    content.AddComponentParameter(47, "id", "transcription-download");
                    content.AddComponentParameter(48, "Size", Size.Small);
                    content.AddComponentParameter(49, "Variant", Variant.Outlined);
                    content.AddComponentParameter(50, "StartIcon",
                        "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M5,20h14v-2H5V20z M19,9h-4V3H9v6H5l7,7L19,9z\"/></g>");
                    content.AddComponentParameter(51, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this,
                        () => Control.DownloadTranscriptionModel(chosen.Id)));
                    content.AddComponentParameter(52, "ChildContent", (RenderFragment)(inner =>
                        inner.AddContent(0, Text["Transcription_Download", Megabytes(chosen.Bytes)].Value)));
                    content.CloseComponent();
                    content.CloseElement();
                }
            }
        }

        // The hint appears only while the switch is off and a download is running or the chosen
        // model is not ready.
        if (!view.IsOn && (view.DownloadingId != null || !view.IsModelReady))
        {
            content.OpenElement(53, "span");
            content.AddAttribute(54, "id", "transcription-turns-on");
            content.AddAttribute(55, "class", "selrovel-row-hint");
            content.AddContent(56, Text["Transcription_Download_TurnsOn"].Value);
            content.CloseElement();
        }

        // Problem is itself a resource key, so the warning shows its localized text and nothing
        // appears while it is null.
        string problem = view.Problem;
        if (problem != null)
        {
            content.OpenComponent<MudAlert>(57);
            content.AddComponentParameter(58, "id", "transcription-error");
            content.AddComponentParameter(59, "Severity", Severity.Warning);
            content.AddComponentParameter(60, "Dense", true);
            content.AddComponentParameter(61, "ChildContent", (RenderFragment)(inner =>
                inner.AddContent(0, Text[problem].Value)));
            content.CloseComponent();
        }

        // LeftOut is passed as the format argument of the behind warning; zero or a negative value
        // hides it.
        if (view.LeftOut > 0)
        {
            content.OpenComponent<MudAlert>(62);
            content.AddComponentParameter(63, "id", "transcription-behind");
            content.AddComponentParameter(64, "Severity", Severity.Warning);
            content.AddComponentParameter(65, "Dense", true);
            content.AddComponentParameter(66, "ChildContent", (RenderFragment)(inner =>
                inner.AddContent(0, Text["Transcription_Behind", view.LeftOut].Value)));
            content.CloseComponent();
        }

        content.CloseElement();
    };

    /// <summary>
    /// The empty option stands for automatic detection. A change value that is not a string is sent
    /// as the empty string, which selects that option.
    /// </summary>
    private RenderFragment LanguageContent(TranscriptionView view) => content =>
    {
        content.OpenElement(0, "select");
        content.AddAttribute(1, "id", "transcription-language");
        // Both the select's value and each option's selected flag follow view.Language, so the
        // shown choice matches the view after any re-render.
        content.AddAttribute(2, "value", view.Language);
        content.AddAttribute(3, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
            change => Control.SetTranscriptionLanguage(change.Value as string ?? string.Empty)));

        content.OpenElement(4, "option");
        content.AddAttribute(5, "value");
        content.AddAttribute(6, "selected", view.Language.Length == 0);
        content.AddContent(7, Text["Transcription_Language_Auto"].Value);
        content.CloseElement();

        // An option is drawn for each code in Languages, each labelled by its own resource key; a
        // code outside this list leaves only the automatic option able to be selected.
        foreach (string language in Languages)
        {
            content.OpenElement(8, "option");
            content.AddAttribute(9, "value", language);
            content.AddAttribute(10, "selected", language == view.Language);
            content.AddContent(11, Text["Transcription_Language_" + language].Value);
            content.CloseElement();
        }

        content.CloseElement();
    };
}
