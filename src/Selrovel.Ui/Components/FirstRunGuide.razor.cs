using Selrovel.Ui.Resources;
using Selrovel.Ui.State;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace Selrovel.Ui.Components;

/// <summary>
/// Walks someone through their first start: receiver, region, then presets.
/// </summary>
public partial class FirstRunGuide : IDisposable
{
    private bool _sources;
    private bool _looked;

    [Inject]
    private IScannerControl Control { get; set; } = default!;

    [Inject]
    private ScannerState Scanner { get; set; } = default!;

    [Inject]
    private IStringLocalizer<UiText> Text { get; set; } = default!;

    private ScannerSnapshot _view = new();

    protected override void OnInitialized()
    {
        _view = Scanner.Current;
        Scanner.Changed += OnScannerChanged;
    }

    protected override void OnAfterRender(bool firstRender)
    {
        // Searching waits for the first render so the guide is already on screen.
        if (firstRender)
        {
            LookForAReceiver();
        }
    }

    /// <summary>
    /// Looks for a real receiver once, while the guide shows and only demo receivers are set up.
    /// </summary>
    private void LookForAReceiver()
    {
        if (_looked || !_view.ShowGuide)
        {
            return;
        }

        // All is true on an empty list, so no receivers at all also triggers a search.
        if (!_view.Receivers.All(receiver => receiver.IsSimulated))
        {
            return;
        }

        // Set before searching so later snapshot changes never start a second search.
        _looked = true;
        Control.FindReceivers();
    }

    /// <summary>
    /// Uses a receiver the scan has found, taking over from any demo audio.
    /// </summary>
    private void UseFound(NewReceiver found)
    {
        Control.AddReceiver(found);
        // Remove demo receivers only after adding the found one, so the list is never empty in
        // between; going highest index first keeps lower indexes valid if removal shifts the rest.
        foreach (var receiver in _view.Receivers.Where(receiver => receiver.IsSimulated)
            .OrderByDescending(receiver => receiver.Index))
        {
            Control.RemoveReceiver(receiver.Index);
        }
    }

    public void Dispose()
    {
        Scanner.Changed -= OnScannerChanged;
    }

    private void StartListening()
    {
        Control.FinishGuide();
        // Start only when not already scanning, so finishing the guide never restarts a running
        // scan.
        if (!_view.IsScanning)
        {
            Control.Start();
        }
    }

    private void OnScannerChanged()
    {
        // Changed may be raised off the render thread, so the snapshot swap and re-render are
        // marshalled through InvokeAsync.
        _ = InvokeAsync(() =>
        {
            _view = Scanner.Current;
            LookForAReceiver();
            StateHasChanged();
        });
    }
}
