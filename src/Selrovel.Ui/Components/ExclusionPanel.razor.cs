using Selrovel.Ui.Resources;
using Selrovel.Ui.State;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Selrovel.Ui.Components;

/// <summary>Steer the scanner around frequencies it should leave alone: one row per
/// exclusion — its range and the count of channels it withholds — each with a remove
/// control, above one add control. Both edits answer the scanner's change signal, so
/// the list below updates itself; inputs in megahertz, the engine's hertz only
/// underneath.</summary>
public partial class ExclusionPanel : KeyboardComponent, IDisposable
{
    [Inject] private IScannerControl Control { get; set; } = null!;
    [Inject] private ScannerState Scanner { get; set; } = null!;
    [Inject] private IStringLocalizer<UiText> Text { get; set; } = null!;

    /// <summary>The edited range, or null while the form is closed.</summary>
    private ExclusionForm? _form;
    /// <summary>The last save's complaint in words, or null.</summary>
    private string? _error;

    /// <summary>The ranges the engine withholds now, in hertz; answers every
    /// scanner change, snapshot first so a change to something else draws nothing
    /// new here.</summary>
    private IReadOnlyList<ExclusionView> _exclusions = [];

    /// <summary>The exclusion's frequency or range in megahertz, followed by the count
    /// of channels it withholds.</summary>
    private string Line(ExclusionView exclusion)
    {
        // Hertz divided by 1e6 gives megahertz, so 145500000 shows as 145.5.
        var at = exclusion.StartHz == exclusion.EndHz
            ? Text["Exclusion_At", exclusion.StartHz / 1e6]
            : Text["Exclusion_Span", exclusion.StartHz / 1e6, exclusion.EndHz / 1e6];
        // Exactly one channel takes the singular text.
        var count = exclusion.ChannelCount == 1
            ? Text["Band_Channels_One"].Value
            : Text["Band_Channels", exclusion.ChannelCount].Value;

        return $"{at} · {count}";
    }

    /// <summary>Opens an empty add form and puts the cursor in its start field.</summary>
    private void Open()
    {
        _form = new ExclusionForm();
        _error = null;
        FocusNext("exclusion-start", null, null);
    }

    /// <summary>Puts the add button back and leaves its label under the cursor.</summary>
    private void Close()
    {
        _form = null;
        _error = null;
        FocusNext("exclusion-add", null, "exclusion-form");
    }

    /// <summary>Commits the entered range once both boundaries read and the range
    /// passes the exclusion rules; an empty end means the start alone. A range that
    /// passes closes the form, one that does not says why and stays open.</summary>
    private void Save()
    {
        // Save is wired only inside the open form, so _form is non-null here.
        var form = _form!;
        // Needs a starting value because the short-circuit can skip the end read, which leaves
        // endHz unassigned by TryRead.
        long endHz = 0;

        // && binds tighter than ||, so the end is parsed only when its trimmed text is non-empty;
        // a blank end is never a number error.
        if (!FrequencyText.TryRead(form.StartMhz, 1e6, out var startHz)
            || form.EndMhz.Trim().Length > 0 && !FrequencyText.TryRead(form.EndMhz, 1e6, out endHz))
        {
            _error = Text["Exclusion_Error_Number"];
            return;
        }

        // An empty end field means a single frequency, so the range collapses to start equals end;
        // otherwise endHz holds what TryRead parsed.
        endHz = form.EndMhz.Trim().Length == 0 ? startHz : endHz;

        // Checks the range against the list as currently shown, so it must be called after endHz
        // is final.
        var problem = ExclusionRules.Problem(startHz, endHz, _exclusions);

        if (problem != null)
        {
            // The rule result is used as a resource key, with 100 filling its placeholder.
            _error = Text[problem, 100];
            return;
        }

        Control.AddExclusion(startHz, endHz);
        Close();
    }

    protected override void OnInitialized()
    {
        _exclusions = Scanner.Current.Exclusions;
        Scanner.Changed += OnScannerChanged;
    }

    /// <summary>
    /// Unsubscribes the handler added in OnInitialized, so the scanner state stops invoking it
    /// after this panel is disposed.
    /// </summary>
    public void Dispose() => Scanner.Changed -= OnScannerChanged;

    /// <summary>
    /// The event may fire off the renderer's context, so the update is marshalled through
    /// InvokeAsync before touching state.
    /// </summary>
    private void OnScannerChanged() => InvokeAsync(() =>
    {
        var snapshot = Scanner.Current;

        // The exclusion list changes only when its own event does, and every event
        // delivers a new snapshot — an unchanged field is the same object, so any
        // other change redraws nothing here.
        if (!ReferenceEquals(snapshot.Exclusions, _exclusions))
        {
            _exclusions = snapshot.Exclusions;
            StateHasChanged();
        }
    });

    /// <summary>The two boundaries as entered, in megahertz — the end empty when one is meant.</summary>
    private sealed class ExclusionForm
    {
        public string StartMhz { get; set; } = string.Empty;
        public string EndMhz { get; set; } = string.Empty;
    }
}
