/*
 * Code half of the scan page: it starts or stops the scan through the injected control, and builds
 * the localized message shown when a receiver fails. OnScannerChanged copies the scanner's current
 * snapshot into _view, and FailureNotice and ToggleScanning read only that copy. The failure
 * message tries the most specific resource key it can and falls back to broader ones.
 */
using Selrovel.Ui.State;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Selrovel.Licensing;
using Selrovel.Ui.Resources;
using Selrovel.Ui.Components;

namespace Selrovel.Ui.Pages;

/// <summary>
/// The main page: starts and stops the scan, and says why a receiver failed to start.
/// </summary>
public partial class Home
{
    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    [Inject]
    private SettingsGuide SettingsAsked { get; set; } = null!;

    [Inject]
    private GlossaryGuide Glossary { get; set; } = null!;

    [Inject]
    private KeyboardFocus Focus { get; set; } = null!;

    [Inject]
    private IScannerControl Control { get; set; } = null!;

    [Inject]
    private ScannerState Scanner { get; set; } = null!;

    [Inject]
    private IStringLocalizer<UiText> Text { get; set; } = null!;

    private ScannerSnapshot _view = new();
    private string _settingsPage = "scan";
    private string _tab = "open";

    private static readonly string[] SpectrumDetails = ["normal", "fine", "finest"];
    private static readonly string[] ScanChecks = ["careful", "quick", "fastest"];
    private static readonly int[] ChartRates = [10, 30, 60];

    /// <summary>
    /// Keys are tried in this order: the radio's own words quoted, then the Visual C++ variant when
    /// the snapshot says that runtime is needed, else the folder variant on Windows, then
    /// Kind_Problem, then Kind alone, then the bare key. For example, Kind "usb" with Problem
    /// "notFound" on Windows, with no runtime needed, uses Notice_EngineFailed_usb_notFound_Windows
    /// when that resource exists.
    /// </summary>
    private string FailureNotice(ReceiverView failed)
    {
        var name = ReceiverNames.Of(Text, _view.Receivers, failed.Index);
        var message = Text[$"Notice_EngineFailed_{failed.Kind}_{failed.Problem}", name, failed.Address];

        // A radio may say why it would not start: quote it when it did.
        var said = failed.ProblemSaid;
        if (said is { Length: > 0 })
        {
            var quoted = Text[$"Notice_EngineFailed_{failed.Kind}_{failed.Problem}_Said", name, failed.Address, said];
            if (quoted is not null && !quoted.ResourceNotFound)
                return quoted.Value;
        }

        var byFolder = Text[$"Notice_EngineFailed_{failed.Kind}_{failed.Problem}_Windows", name, failed.Address, _view.LibrariesFolder ?? string.Empty];
        var byInstall = Text[$"Notice_EngineFailed_{failed.Kind}_{failed.Problem}_VisualCpp", name, failed.Address];
        if (_view.NeedsVisualCppRuntime && !byInstall.ResourceNotFound)
            message = byInstall;
        else if (_view.OnWindows && !byFolder.ResourceNotFound)
            message = byFolder;

        // A missing key comes back from IStringLocalizer with ResourceNotFound set and its own
        // name as the value, so each fallback checks that flag.
        if (failed.Kind.Length > 0 && failed.Problem is not null && !message.ResourceNotFound)
        {
            // The USB hint is added only to a notFound problem, and only when at least one USB
            // receiver failed to start.
            if (_view.UsbFailedToStart > 0 && failed.Problem == "notFound")
                return message.Value + " " + Text["Notice_UsbFailed_Hint"].Value;
            return message.Value;
        }

        var generic = Text[$"Notice_EngineFailed_{failed.Kind}", name, failed.Address];
        if (failed.Kind.Length > 0 && !generic.ResourceNotFound)
            return generic.Value;

        return Text["Notice_EngineFailed", name];
    }

    private void ToggleScanning()
    {
        if (_view.IsScanning) Control.Stop();
        else Control.Start();
    }

    /// <summary>
    /// InvokeAsync runs the snapshot swap and the re-render on the component's dispatcher, whatever
    /// thread raised the scanner event.
    /// </summary>
    private void OnScannerChanged() => InvokeAsync(() => { _view = Scanner.Current; StateHasChanged(); });
}
