using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Selrovel.Licensing;
using Selrovel.Ui.Resources;
using Selrovel.Ui.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Localization;

namespace Selrovel.Ui.Components;

// The licence block - what this copy owns, and how to change it.
public partial class LicencePanel : ComponentBase, IDisposable
{
    /// <summary>The most a pasted-in licence might be; anything past this is no licence.</summary>
    private const long MaxFileBytes = 16 * 1024;

    [Inject]
    private IScannerControl Control { get; set; } = default!;

    [Inject]
    private ScannerState Scanner { get; set; } = default!;

    [Inject]
    private IStringLocalizer<UiText> Text { get; set; } = default!;

    private LicenceView _view = LicenceView.Lite;
    private string _text = string.Empty;
    private string? _fileProblem;

    // The one sentence identifying the copy - the name and email fields are kept
    // apart, but someone reading the screen wants the person, not a field name.
    private string Holder => string.Equals(_view.Name?.Trim(), _view.Email?.Trim(),
        StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(_view.Name)
            ? Text["Licence_Holder_Email", _view.Email ?? string.Empty]
            : Text["Licence_Holder", _view.Name ?? string.Empty, _view.Email ?? string.Empty];

    protected override void OnInitialized()
    {
        _view = Scanner.Current.Licence;
        Scanner.Changed += OnScannerChanged;
    }

    public void Dispose() => Scanner.Changed -= OnScannerChanged;

    private void Use()
    {
        // Clearing this lets the alert fall back to the licence's own entry problem; otherwise an
        // old file complaint would hide the result of this entry.
        _fileProblem = null;
        Control.EnterLicence(_text);
    }

    private async Task OnFile(InputFileChangeEventArgs change)
    {
        // The check is on the stream too, but refusing the file's own size here
        // means nothing bigger is read in the first place, licence or not.
        if (change.File.Size > MaxFileBytes)
        {
            // This is a resource key, not text; the markup looks it up through Text.
            _fileProblem = "Licence_Problem_NotALicence";
            return;
        }

        // Passing the same limit makes the read itself throw past 16 KiB, so a file whose reported
        // size is too small still cannot be read in full.
        using var reader = new StreamReader(change.File.OpenReadStream(MaxFileBytes));
        _text = await reader.ReadToEndAsync();
        Use();
    }

    // Fresh from the scan rather than from what Enter did this turn, so the page
    // shows what is really loaded - including a problem Enter found that this
    // side could not have made.
    // The text is cleared only when the licence shown changes to a Full one with
    // no problem; while the licence stays the same, what is typed is left alone.
    private void OnScannerChanged() => InvokeAsync(() =>
    {
        if (Scanner.Current.Licence != _view)
        {
            _view = Scanner.Current.Licence;

            if (_view.EntryProblem == null && _view.Standing == Standing.Full)
            {
                _text = string.Empty;
            }
        }

        // Always re-render, since the markup also reads the update status, which can change while
        // the licence stays the same.
        StateHasChanged();
    });
}
