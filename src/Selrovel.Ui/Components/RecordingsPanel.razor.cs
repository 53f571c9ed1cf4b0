using Selrovel.Ui.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;
using Selrovel.Ui.Resources;

namespace Selrovel.Ui.Components;

/// <summary>
/// The recordings browser: one day's captures at a time, searchable,
/// with replay and a two-step delete. Captures whose file is gone stay
/// listed and are marked as missing.
/// </summary>
public partial class RecordingsPanel : ComponentBase, IDisposable
{
    [Inject] IScannerControl Control { get; set; } = default!;
    [Inject] ScannerState Scanner { get; set; } = default!;

    [Inject] IStringLocalizer<UiText> Text { get; set; } = default!;

    /// <summary>True while the tab shows this panel; the listing is
    /// asked for the first time it is shown.</summary>
    [Parameter] public bool Shown { get; set; }

    ScannerSnapshot _view = new();
    string _search = string.Empty;

    protected override void OnInitialized()
    {
        _view = Scanner.Current;
        Scanner.Changed += OnScannerChanged;
    }

    // Ask for the listing once, when the tab is first shown: a tab
    // that never opens costs nothing, and reopening does not ask again.
    bool _asked;
    protected override void OnParametersSet()
    {
        if (Shown && !_asked)
        {
            _asked = true;
            Control.ShowRecordings();
        }
    }

    void Delete(string path)
    {
        // Clear the pending confirm first, so it closes whatever the scanner reports next.
        _deleting = null;
        Control.DeleteRecording(path);
    }

    /// <summary>Two-step delete: the path of the capture awaiting confirmation.</summary>
    string? _deleting;

    /// <summary>True while the speechless-bulk-delete confirm is open.</summary>
    bool _deletingSpeechless;
    void DeleteSpeechless()
    {
        _deletingSpeechless = false;
        Control.DeleteSpeechlessRecordings();
    }

    /// <summary>True when a capture passes the speech and search filters.</summary>
    bool Matches(RecordingView recording)
    {
        // HadVoice is nullable: a capture not yet judged (null) counts as speechless and is hidden
        // while "only speech" is on.
        if (_speechOnly && recording.HadVoice != true)
        {
            return false;
        }

        // A whitespace-only search counts as empty and lists every capture.
        string query = _search.Trim();
        // Frequency is matched against the same localized MHz text the row shows, e.g. 145,500,000
        // Hz is formatted from 145.5.
        return query.Length == 0
            || (recording.Name?.Contains(query, StringComparison.CurrentCultureIgnoreCase) ?? false)
            || Text["Format_Mhz", recording.FrequencyHz / 1e6].Value!
                .Contains(query, StringComparison.CurrentCultureIgnoreCase)
            || recording.Band.Contains(query, StringComparison.CurrentCultureIgnoreCase)
            || (recording.Text?.Contains(query, StringComparison.CurrentCultureIgnoreCase) ?? false);
    }

    // "Only speech": the captures the radio found voice in.
    // Composes with the search filter.
    bool _speechOnly;

    /// <summary>
    /// Unsubscribe so the shared state stops holding and calling this panel.
    /// </summary>
    public void Dispose() => Scanner.Changed -= OnScannerChanged;

    /// <summary>
    /// Changed may be raised off the renderer's thread, so the snapshot swap and re-render are
    /// marshalled through InvokeAsync.
    /// </summary>
    void OnScannerChanged() => InvokeAsync(() =>
    {
        _view = Scanner.Current;
        StateHasChanged();
    });
}
