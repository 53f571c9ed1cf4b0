/*
 * Shows the scanner's current report in a dialog where the user can add words and an email to a
 * preview, copy text, and close or dismiss it. The component follows ScannerState by subscribing
 * in OnInitialized and unsubscribing in Dispose. Clearing the Open parameter resets whatever the
 * user typed.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using Selrovel.Ui.Resources;
using Selrovel.Ui.State;

namespace Selrovel.Ui.Components;

public partial class ReportDialog : ComponentBase, IDisposable
{
    private bool _preview;
    private bool _copied;
    private bool _idCopied;
    private bool _copyFailed;
    private bool _pressedOutside;
    [Inject] private IJSRuntime JS { get; set; } = null!;
    [Inject] private IScannerControl Control { get; set; } = null!;
    [Inject] private ScannerState Scanner { get; set; } = null!;
    [Inject] private IStringLocalizer<UiText> Text { get; set; } = null!;
    [Parameter] public bool Open { get; set; }
    [Parameter] public EventCallback OnClose { get; set; }
    private ScannerSnapshot _view = new();
    private string _words = string.Empty;
    private string _email = string.Empty;

    private string Preview(ReportView report) => ReportText.WithWords(report.Text, _words, _email);

    protected override void OnInitialized()
    {
        _view = Scanner.Current;
        Scanner.Changed += OnScannerChanged;
    }

    protected override void OnParametersSet()
    {
        // Only when the parent closes the dialog are the words, email and status flags cleared, so
        // reopening starts blank while updates during an open dialog keep the input.
        if (!Open) (_words, _email, _preview, _copied, _idCopied, _copyFailed) =
            (string.Empty, string.Empty, false, false, false, false);
    }

    public void Dispose() => Scanner.Changed -= OnScannerChanged;

    private async Task Copy(string text, bool idCopied)
    {
        try
        {
            await JS.InvokeVoidAsync("navigator.clipboard.writeText", text);
        }
        catch (JSException)
        {
            // Clipboard access is denied or blocked: the report is still one
            // selection away, so say that plainly instead of hiding the failure.
            _copyFailed = true;
            return;
        }
        // Reaching here means writeText succeeded, so an earlier failure notice is cleared before
        // marking which copy action worked.
        _copyFailed = false;
        if (idCopied)
            _idCopied = true;
        else
            _copied = true;
    }

    private Task Close() => OnClose.InvokeAsync();

    private Task CloseIfPressedOutside()
    {
        // One outside press closes once, because the flag is cleared before Close runs.
        if (!_pressedOutside)
            return Task.CompletedTask;

        _pressedOutside = false;
        return Close();
    }

    private Task Done()
    {
        // Unlike Close, which only notifies the parent, Done also dismisses the report in the
        // scanner control first.
        Control.DismissReport();
        return OnClose.InvokeAsync();
    }

    /// <summary>
    /// The snapshot update and rerender go through InvokeAsync because Changed can be raised
    /// outside the component's rendering context.
    /// </summary>
    private void OnScannerChanged() => InvokeAsync(() =>
    {
        _view = Scanner.Current;
        StateHasChanged();
    });
}
