/*
 * Shows the update part of the shared scanner state and offers the one action it allows. It reads
 * the current update view on start, listens to the state's Changed event, and redraws only when
 * that view differs from the one it holds. The buttons call the scanner control, whose calls
 * return at once; the new status comes back later through Changed.
 */
using Selrovel.Ui.Resources;
using Selrovel.Ui.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Selrovel.Ui.Components;

/// <summary>
/// Where a program update has got to, and the one step the listener can take next: look again, or
/// restart into the update once it is downloaded.
/// </summary>
public class UpdatesPanel : ComponentBase, IDisposable
{
    [Inject] private IScannerControl Control { get; set; } = default!;
    [Inject] private ScannerState Scanner { get; set; } = default!;
    [Inject] private IStringLocalizer<UiText> Text { get; set; } = default!;

    private UpdateView? _view;

    protected override void OnInitialized()
    {
        _view = Scanner.Current.Updates;
        // ScannerState is a singleton, so this handler must be removed in Dispose, or the state
        // keeps calling a panel that is gone.
        Scanner.Changed += OnScannerChanged;
    }

    public void Dispose() => Scanner.Changed -= OnScannerChanged;

    // Only a change to the updates redraws the panel.
    private void OnScannerChanged() => InvokeAsync(() =>
    {
        // InvokeAsync runs this on the component's dispatcher, where StateHasChanged must be
        // called, whatever thread raised Changed.
        UpdateView? view = Scanner.Current.Updates;
        if (view != _view)
        {
            _view = view;
            StateHasChanged();
        }
    });

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // With no update view yet, nothing is drawn, not even the outer div.
        if (_view is not { } updates)
        {
            return;
        }

        // Each sequence number is a fixed constant for its place in the code, and the two button
        // branches use separate ranges, so the renderer can diff the same parts across redraws.
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", "updates");
        builder.AddAttribute(2, "class", "selrovel-updates");
        builder.AddAttribute(3, "role", "status");

        // One key per state, e.g. Updates_Downloading, given the new version and the problem (itself a key).
        builder.OpenComponent<MudText>(4);
        builder.AddComponentParameter(5, "id", "updates-status");
        builder.AddComponentParameter(6, "Typo", Typo.body2);
        // A missing version or problem becomes an empty string. For example, Failed with problem P
        // looks up Updates_Failed with the version and the localized text of P.
        builder.AddAttribute(7, "ChildContent", (RenderFragment)(text => text.AddContent(8,
            Text["Updates_" + updates.Status, updates.NewVersion ?? string.Empty, updates.Problem is { } problem ? Text[problem].Value : string.Empty].Value)));
        builder.CloseComponent();

        if (updates.Status == UpdateStatus.Downloading)
        {
            builder.OpenComponent<MudProgressLinear>(9);
            builder.AddComponentParameter(10, "id", "updates-progress");
            builder.AddComponentParameter(11, "Color", Color.Primary);
            // Progress is a fraction, and the bar's default range is 0 to 100, so 0.42 shows as
            // 42.
            builder.AddComponentParameter(12, "Value", updates.Progress * 100);
            builder.CloseComponent();
        }

        // A newer version the licence does not cover is named, so the listener knows it is there.
        if (updates.Beyond is { Length: > 0 } beyond)
        {
            builder.OpenComponent<MudText>(13);
            builder.AddComponentParameter(14, "id", "updates-beyond");
            builder.AddComponentParameter(15, "Typo", Typo.caption);
            builder.AddAttribute(16, "ChildContent", (RenderFragment)(text => text.AddContent(17, Text["Updates_Beyond", beyond].Value)));
            builder.CloseComponent();
        }

        // Only Ready offers a restart. Idle, UpToDate and Failed offer a check. Checking,
        // Downloading, Applying and NotAvailable show no button.
        if (updates.Status == UpdateStatus.Ready)
        {
            builder.OpenComponent<MudButton>(18);
            builder.AddComponentParameter(19, "id", "updates-restart");
            builder.AddComponentParameter(20, "Size", Size.Small);
            builder.AddComponentParameter(21, "Variant", Variant.Filled);
            builder.AddComponentParameter(22, "Color", Color.Primary);
            builder.AddComponentParameter(23, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Control.RestartToUpdate));
            builder.AddAttribute(24, "ChildContent", (RenderFragment)(label => label.AddContent(25, Text["Updates_Restart"].Value)));
            builder.CloseComponent();
        }
        else if (updates.Status is UpdateStatus.Idle or UpdateStatus.UpToDate or UpdateStatus.Failed)
        {
            builder.OpenComponent<MudButton>(26);
            builder.AddComponentParameter(27, "id", "updates-check");
            builder.AddComponentParameter(28, "Size", Size.Small);
            builder.AddComponentParameter(29, "Variant", Variant.Outlined);
            builder.AddComponentParameter(30, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Control.CheckForUpdates));
            builder.AddAttribute(31, "ChildContent", (RenderFragment)(label => label.AddContent(32, Text["Updates_Check"].Value)));
            builder.CloseComponent();
        }

        builder.CloseElement();
    }
}
