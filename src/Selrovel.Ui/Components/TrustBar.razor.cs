/*
 * Renders the trust line as a row of items computed by TrustLine from the current scanner state.
 * The items are built once at initialization and rebuilt on each Changed event. A re-render
 * happens only when the new list differs, compared item by item with Equals. Each item becomes one
 * of three kinds: a button that opens the receivers settings at one receiver, a button that opens
 * them with no receiver, or a plain span.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Selrovel.Ui.Resources;
using Selrovel.Ui.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace Selrovel.Ui.Components;

/// <summary>The trust line: buttons that open the receiver settings, and plain spans.</summary>
public class TrustBar : ComponentBase, IDisposable
{
    [Inject] private SettingsGuide Settings { get; set; } = null!;
    [Inject] private ScannerState Scanner { get; set; } = null!;
    [Inject] private IStringLocalizer<UiText> Text { get; set; } = null!;

    /// <summary>
    /// Starts empty so rendering is valid before OnInitialized fills it.
    /// </summary>
    private IReadOnlyList<TrustItem> _items = Array.Empty<TrustItem>();

    protected override void OnInitialized()
    {
        _items = TrustLine.Items(Scanner.Current, Text);
        Scanner.Changed += OnScannerChanged;
    }

    public void Dispose() => Scanner.Changed -= OnScannerChanged;

    /// <summary>
    /// Events are marshalled through InvokeAsync, and an equal list skips StateHasChanged to avoid
    /// needless diffs.
    /// </summary>
    private void OnScannerChanged() => InvokeAsync(() =>
    {
        IReadOnlyList<TrustItem> items = TrustLine.Items(Scanner.Current, Text);
        if (!items.SequenceEqual(_items))
        {
            _items = items;
            StateHasChanged();
        }
    });

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "id", "trust");
        builder.AddAttribute(2, "class", "selrovel-trust");
        builder.AddAttribute(3, "role", "group");
        builder.AddAttribute(4, "aria-label", Text["Trust_Label"].Value);

        foreach (TrustItem item in _items)
        {
            // Classes are appended per flag: an item with both Trouble and Lesser set gets all
            // three classes.
            string css = "selrovel-trust-item"
                + (item.Trouble ? " selrovel-trust-trouble" : string.Empty)
                + (item.Lesser ? " selrovel-trust-more" : string.Empty);

            // A receiver number is checked first, so an item that also sets OpensReceivers opens
            // at that receiver.
            if (item.Receiver is int receiver)
            {
                builder.OpenElement(5, "button");
                builder.AddAttribute(6, "type", "button");
                builder.AddAttribute(7, "id", item.Id);
                builder.AddAttribute(8, "class", css);
                builder.AddAttribute(9, "title", item.Tip);
                builder.AddAttribute(10, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => Settings.Open("receivers", receiver)));
                builder.SetKey(item.Id);
                builder.AddContent(11, item.Text);
                builder.CloseElement();
            }
            else if (item.OpensReceivers)
            {
                builder.OpenElement(12, "button");
                builder.AddAttribute(13, "type", "button");
                builder.AddAttribute(14, "id", item.Id);
                builder.AddAttribute(15, "class", css);
                builder.AddAttribute(16, "title", item.Tip);
                builder.AddAttribute(17, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this,
                    () => Settings.Open("receivers", (int?)null)));
                builder.SetKey(item.Id);
                builder.AddContent(18, item.Text);
                builder.CloseElement();
            }
            else
            {
                builder.OpenElement(19, "span");
                builder.AddAttribute(20, "id", item.Id);
                builder.AddAttribute(21, "class", css);
                builder.AddAttribute(22, "title", item.Tip);
                builder.SetKey(item.Id);
                builder.AddContent(23, item.Text);
                builder.CloseElement();
            }
        }

        builder.CloseElement();
    }
}
