using System;
using System.Collections.Generic;
using Selrovel.Ui.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;

namespace Selrovel.Ui.Components;

/// <summary>
/// The Receivers panel: the list of receivers, and the screen behind each for renaming it and
/// creating another.
/// </summary>
public class ReceiverPanel : KeyboardComponent, IDisposable
{
    enum Place { List, Receiver, Add }

    [Inject]
    ScannerState Scanner { get; set; } = null!;

    Place _place = Place.List;
    int _index;
    IReadOnlyList<ReceiverView> _receivers = [];

    protected override void OnInitialized()
    {
        _receivers = Scanner.Receivers;
        Scanner.Changed += OnScannerChanged;
    }

    /// <summary>
    /// Unsubscribing stops the scanner from calling into a disposed component.
    /// </summary>
    public void Dispose() => Scanner.Changed -= OnScannerChanged;

    /// <summary>
    /// Changed may be raised off the renderer's thread, so the update and repaint are marshalled
    /// through InvokeAsync.
    /// </summary>
    void OnScannerChanged() => InvokeAsync(() =>
    {
        _receivers = Scanner.Receivers;

        // If the receiver whose page this is has gone from the list, the list is the place
        // that still exists — the index it was reading is gone.
        if (_place == Place.Receiver && _index >= _receivers.Count)
        {
            _place = Place.List;
        }

        StateHasChanged();
    });

    /// <summary>
    /// The receiver's page, the add form, or else the list.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder __builder)
    {
        switch (_place)
        {
            // The guard keeps a stale index from reaching ReceiverPage; if it is out of range, the
            // list renders instead.
            case Place.Receiver when _index < _receivers.Count:
                // Each branch uses its own sequence numbers, so switching place replaces the
                // component rather than diffing one into another.
                __builder.OpenComponent<ReceiverPage>(2);
                __builder.AddComponentParameter(3, "Index", _index);
                __builder.AddComponentParameter(4, "Back", EventCallback.Factory.Create(this, ShowList));
                __builder.CloseComponent();
                break;

            case Place.Add:
                __builder.OpenComponent<ReceiverAddForm>(0);
                __builder.AddComponentParameter(1, "Done", EventCallback.Factory.Create(this, ShowList));
                __builder.CloseComponent();
                break;

            default:
                __builder.OpenComponent<ReceiverList>(5);
                __builder.AddComponentParameter(6, "Chosen", EventCallback.Factory.Create<int>(this, Show));
                __builder.AddComponentParameter(7, "Add", EventCallback.Factory.Create(this, ShowAdd));
                __builder.CloseComponent();
                break;
        }
    }

    /// <summary>Back to the list from outside, keeping the row of the receiver just seen focused.</summary>
    public void ShowList()
    {
        switch (_place)
        {
            case Place.Receiver:
                FocusNext($"receiver-row-{_index}", "receiver-add", null);
                break;

            case Place.Add:
                FocusNext("receiver-add", null, "receiver-add-form");
                break;
        }

        _place = Place.List;
        // Needed for calls from outside; the Back and Done callbacks would repaint anyway.
        StateHasChanged();
    }

    void Show(int index)
    {
        _place = Place.Receiver;
        _index = index;
        // No StateHasChanged here: the EventCallback bound to this component repaints it after
        // Show returns, and ShowReceiver repaints for outside callers.
        FocusNext("receivers-back", null, null);
    }

    /// <summary>Shows a particular receiver from outside the panel.</summary>
    public void ShowReceiver(int index)
    {
        Show(index);
        StateHasChanged();
    }

    /// <summary>Repaints the panel from outside.</summary>
    public void Refresh() => StateHasChanged();

    void ShowAdd()
    {
        _place = Place.Add;
        FocusNext("receiver-add-title", null, null);
    }
}
