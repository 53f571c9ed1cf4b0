using System.Collections.Generic;
using Selrovel.Licensing;
using Selrovel.Ui.Resources;
using Selrovel.Ui.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Selrovel.Ui.Components;

/// <summary>
/// Every receiver the scanner is reading with, one row each, and — on Duos — the way to
/// add another. Clicking a row opens that receiver's own settings; everything here is one
/// receiver's own, and reads the same under one result source or two.
/// </summary>
public partial class ReceiverList : ComponentBase, IDisposable
{
    /// <summary>
    /// Starts empty and on Lite, so the markup has values before OnInitialized runs.
    /// </summary>
    private IReadOnlyList<ReceiverView> _receivers = [];
    private bool _canAdd = true;
    private LicenceView _licence = LicenceView.Lite;

    /// <summary>Which receiver's settings to show, by its <i>Index</i>.</summary>
    [Parameter] public EventCallback<int> Chosen { get; set; }

    /// <summary>Asked for a receiver to bring up.</summary>
    [Parameter] public EventCallback Add { get; set; }

    [Inject] private IScannerControl Control { get; set; } = null!;
    [Inject] private IStringLocalizer<UiText> Text { get; set; } = null!;
    [Inject] private ScannerState Scanner { get; set; } = null!;

    /// <summary>
    /// What one receiver is doing, in the words the user reads — the same words Settings
    /// shows for the whole scanner, one to a receiver now there can be two.
    /// </summary>
    private string Status(ReceiverView receiver) =>
        !receiver.IsEnabled ? Text["Receiver_Off"]
        : receiver.HasFailed ? Text["Receiver_Failed"]
        : receiver.ScreenCount == 0 && !receiver.IsScanning ? Text["Receiver_NothingToScan"]
        : !receiver.IsScanning ? Text["Receiver_Idle"]
        : receiver.SweepsPerSecond > 0
        ? Text["Receiver_Sweeping", receiver.SweepsPerSecond]
        : Text["Receiver_Holding"];

    /// <summary>
    /// Whether a receiver that is on wants looking at: it failed, it is losing samples, or its
    /// signal is too strong — the same troubles the trust line marks.
    /// </summary>
    private static bool NeedsAttention(ReceiverView receiver) =>
        receiver.IsEnabled && (receiver.HasFailed || receiver.IsLosingSamples || receiver.IsOverloaded);

    protected override void OnInitialized()
    {
        Take();
        // Subscribed after the first Take so the fields hold a full snapshot before any change can
        // arrive; Dispose removes this handler.
        Scanner.Changed += OnScannerChanged;
    }

    public void Dispose() => Scanner.Changed -= OnScannerChanged;

    private void Take()
    {
        // All three are read into locals first and then assigned together, so a render never mixes
        // a new receiver list with an old licence or add flag.
        IReadOnlyList<ReceiverView> receivers = Scanner.Receivers;
        bool canAdd = Scanner.CanAddReceiver;
        LicenceView licence = Scanner.Current.Licence;
        (_receivers, _canAdd, _licence) = (receivers, canAdd, licence);
    }

    private void OnScannerChanged() =>
        InvokeAsync(() =>
        {
            // Reads the scanner again on the renderer's thread; Changed may be raised from
            // elsewhere, and StateHasChanged must not run off that thread.
            Take();
            StateHasChanged();
        });
}
