/*
 * Renders a panel for adding a receiver to the scanner. On initialization it keeps a snapshot of
 * the scanner's receivers and subscribes to changes. It also picks a free local port, starting at
 * 1234, as the default, and asks the control to search for receivers. A found receiver or a demo
 * is added through the control straight away. The server path instead reveals host and port
 * inputs, bound on every keystroke, which Add validates against that snapshot before adding an
 * "rtltcp" receiver. Every successful add ends in Close, which raises Done, and Dispose removes
 * the subscription made during initialization.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Selrovel.Licensing;
using Selrovel.Ui.Resources;
using Selrovel.Ui.State;
using MudBlazor;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;

namespace Selrovel.Ui.Components;

/// <summary>
/// The add-receiver panel. It lists the receivers the scanner finds (a search starts when it opens),
/// then offers to open a rtl_tcp server (revealing the host/port fields) or to start a demo; the
/// digital demo is offered only where the licence allows it. Escape closes it.
/// </summary>
public class ReceiverAddForm : KeyboardComponent, IDisposable
{
    private const string LocalHost = "127.0.0.1";
    /// <summary>
    /// The default-port scan starts here and counts upward until it reaches a port no known
    /// receiver uses.
    /// </summary>
    private const int FirstPort = 1234;

    /// <summary>
    /// False shows the open-server and demo buttons; OpenServer sets it to true, which swaps them
    /// for the host and port fields. Nothing in this class sets it back.
    /// </summary>
    private bool _server;

    /// <summary>Invoked after a receiver is added or the user closes the panel.</summary>
    [Parameter]
    public EventCallback Done { get; set; }

    [Inject]
    private IScannerControl Control { get; set; } = null!;

    [Inject]
    private ScannerState Scanner { get; set; } = null!;

    [Inject]
    private IStringLocalizer<UiText> Text { get; set; } = null!;

    /// <summary>
    /// Bound to the host input; it starts as the loopback address, while the port text is filled in
    /// by OnInitialized.
    /// </summary>
    private string _host = LocalHost;
    private string _port = string.Empty;
    /// <summary>
    /// A snapshot of the scanner's receivers, read by the default-port scan and the duplicate
    /// check, and replaced on every Changed event.
    /// </summary>
    private IReadOnlyList<ReceiverView> _receivers = [];
    /// <summary>
    /// Holds a resource key rather than message text; it is localized only when rendered, and Close
    /// clears it.
    /// </summary>
    private string? _error;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The sequence numbers are fixed literals that stay unique across both branches of the
        // server switch, so the renderer can match elements between renders; new elements need
        // fresh numbers rather than reused ones.
        builder.OpenComponent<MudPaper>(0);
        builder.AddComponentParameter(1, "id", "receiver-add-form");
        builder.AddComponentParameter(2, "Class", "selrovel-receiver-add pa-3");
        builder.AddComponentParameter(3, "Outlined", true);
        // Key presses from the inner inputs bubble up to this handler, so Escape closes the panel
        // from any field through the base class helper.
        builder.AddComponentParameter(4, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, key =>
        {
            OnEscape(key, Close);
        }));
        builder.AddComponentParameter(5, "ChildContent", (RenderFragment)(panel =>
        {
            panel.OpenComponent<MudText>(6);
            panel.AddComponentParameter(7, "id", "receiver-add-title");
            panel.AddComponentParameter(8, "Typo", Typo.subtitle2);
            panel.AddComponentParameter(9, "HtmlTag", "h3");
            // A tabindex of -1 lets script focus the title without adding it to the tab order.
            panel.AddComponentParameter(10, "tabindex", "-1");
            panel.AddComponentParameter(11, "ChildContent", (RenderFragment)(title => title.AddContent(12, Text["Receiver_Add"].Value)));
            panel.CloseComponent();
            panel.AddMarkupContent(13, "\r\n    ");

            // The found list reports the user's pick through Chosen, which leads to AddFound.
            panel.OpenComponent<FoundReceivers>(14);
            panel.AddComponentParameter(15, "IdPrefix", "receiver-found");
            panel.AddComponentParameter(16, "Chosen", EventCallback.Factory.Create<NewReceiver>(this, AddFound));
            panel.CloseComponent();

            if (_server)
            {
                panel.OpenElement(17, "div");
                panel.AddAttribute(18, "id", "receiver-add-server");
                panel.AddAttribute(19, "class", "selrovel-receiver-add-server mt-2");

                panel.OpenComponent<MudText>(20);
                panel.AddComponentParameter(21, "Typo", Typo.body2);
                panel.AddComponentParameter(22, "ChildContent", (RenderFragment)(title => title.AddContent(23, Text["Receiver_Add_Server_Title"].Value)));
                panel.CloseComponent();
                panel.AddMarkupContent(24, "\r\n            ");

                panel.OpenElement(25, "label");
                panel.AddAttribute(26, "for", "receiver-add-host");
                panel.AddContent(27, Text["Receiver_Add_Host"].Value);
                panel.CloseElement();
                panel.AddMarkupContent(28, "\r\n            ");

                panel.OpenElement(29, "input");
                panel.AddAttribute(30, "id", "receiver-add-host");
                panel.AddAttribute(31, "type", "text");
                panel.AddAttribute(32, "spellcheck", "false");
                panel.AddAttribute(33, "autocomplete", "off");
                panel.AddAttribute(34, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, key =>
                {
                    // Enter in either field submits through Add, just as the confirm button does.
                    OnEnter(key, Add);
                }));
                // This is a hand-written two-way binding. The value is formatted from the field,
                // the oninput binder writes back on each keystroke rather than on change, and
                // SetUpdatesAttributeName marks value as browser-updated so re-renders don't
                // overwrite typing.
                panel.AddAttribute(35, "value", BindConverter.FormatValue(_host));
                panel.AddAttribute(36, "oninput", EventCallback.Factory.CreateBinder(this, value => _host = value, _host));
                panel.SetUpdatesAttributeName("value");
                panel.CloseElement();
                panel.AddMarkupContent(37, "\r\n            ");

                panel.OpenElement(38, "label");
                panel.AddAttribute(39, "for", "receiver-add-port");
                panel.AddContent(40, Text["Receiver_Add_Port"].Value);
                panel.CloseElement();
                panel.AddMarkupContent(41, "\r\n            ");

                panel.OpenElement(42, "input");
                panel.AddAttribute(43, "id", "receiver-add-port");
                panel.AddAttribute(44, "type", "text");
                // The numeric input mode only changes the on-screen keyboard; any text can still
                // be typed, and Add does the real check.
                panel.AddAttribute(45, "inputmode", "numeric");
                panel.AddAttribute(46, "autocomplete", "off");
                panel.AddAttribute(47, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, key =>
                {
                    OnEnter(key, Add);
                }));
                panel.AddAttribute(48, "value", BindConverter.FormatValue(_port));
                panel.AddAttribute(49, "oninput", EventCallback.Factory.CreateBinder(this, value => _port = value, _port));
                panel.SetUpdatesAttributeName("value");
                panel.CloseElement();
                panel.AddMarkupContent(50, "\r\n            ");

                panel.OpenComponent<MudText>(51);
                panel.AddComponentParameter(52, "id", "receiver-add-help");
                panel.AddComponentParameter(53, "Typo", Typo.caption);
                panel.AddComponentParameter(54, "Class", "selrovel-receiver-line");
                panel.AddComponentParameter(55, "ChildContent", (RenderFragment)(help => help.AddContent(56, Text["Receiver_Add_Help"].Value)));
                panel.CloseComponent();

                // Add is only reachable from this section, through Enter or the confirm button, so
                // this is the only place an error can show.
                if (_error is { } error)
                {
                    panel.OpenComponent<MudAlert>(57);
                    panel.AddComponentParameter(58, "id", "receiver-add-error");
                    panel.AddComponentParameter(59, "Severity", Severity.Error);
                    panel.AddComponentParameter(60, "Dense", true);
                    panel.AddComponentParameter(61, "Class", "mt-2");
                    // The stored key is looked up here, so the message follows the current
                    // culture.
                    panel.AddComponentParameter(62, "ChildContent", (RenderFragment)(alert => alert.AddContent(63, Text[error].Value)));
                    panel.CloseComponent();
                }

                panel.OpenComponent<MudButton>(64);
                panel.AddComponentParameter(65, "id", "receiver-add-confirm");
                panel.AddComponentParameter(66, "Size", Size.Small);
                panel.AddComponentParameter(67, "Variant", Variant.Filled);
                panel.AddComponentParameter(68, "Color", Color.Primary);
                panel.AddComponentParameter(69, "Class", "mt-2");
                panel.AddComponentParameter(70, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Add));
                panel.AddComponentParameter(71, "ChildContent", (RenderFragment)(label => label.AddContent(72, Text["Receiver_Add_Confirm"].Value)));
                panel.CloseComponent();

                panel.CloseElement();
            }
            else
            {
                panel.OpenElement(73, "div");
                panel.AddAttribute(74, "class", "selrovel-receiver-add-more mt-2");

                panel.OpenComponent<MudButton>(75);
                panel.AddComponentParameter(76, "id", "receiver-add-server-open");
                panel.AddComponentParameter(77, "Size", Size.Small);
                panel.AddComponentParameter(78, "Variant", Variant.Text);
                panel.AddComponentParameter(79, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, OpenServer));
                panel.AddComponentParameter(80, "ChildContent", (RenderFragment)(label => label.AddContent(81, Text["Receiver_Add_Server_Open"].Value)));
                panel.CloseComponent();
                panel.AddMarkupContent(82, "\r\n            ");

                panel.OpenComponent<MudButton>(83);
                panel.AddComponentParameter(84, "id", "receiver-add-demo");
                panel.AddComponentParameter(85, "Size", Size.Small);
                panel.AddComponentParameter(86, "Variant", Variant.Text);
                panel.AddComponentParameter(87, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddDemo));
                panel.AddComponentParameter(88, "ChildContent", (RenderFragment)(label => label.AddContent(89, Text["Receiver_Add_Demo"].Value)));
                panel.CloseComponent();

                // Without the licence feature, a NeedsFull notice takes the button's place under
                // the same element id.
                if (Scanner.Current.Licence.Allows(Feature.DigitalSignals))
                {
                    panel.OpenComponent<MudButton>(90);
                    panel.AddComponentParameter(91, "id", "receiver-add-digital-demo");
                    panel.AddComponentParameter(92, "Size", Size.Small);
                    panel.AddComponentParameter(93, "Variant", Variant.Text);
                    panel.AddComponentParameter(94, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, AddDigitalDemo));
                    panel.AddComponentParameter(95, "ChildContent", (RenderFragment)(label => label.AddContent(96, Text["Receiver_Add_DigitalDemo"].Value)));
                    panel.CloseComponent();
                }
                else
                {
                    panel.OpenComponent<NeedsFull>(97);
                    panel.AddComponentParameter(98, "Id", "receiver-add-digital-demo");
                    panel.AddComponentParameter(99, "Feature", Feature.DigitalSignals);
                    panel.AddComponentParameter(100, "Compact", true);
                    panel.CloseComponent();
                }

                panel.CloseElement();
            }

            // Cancel is rendered in both modes and closes without adding anything.
            panel.OpenElement(101, "div");
            panel.AddAttribute(102, "class", "mt-2");
            panel.OpenComponent<MudButton>(103);
            panel.AddComponentParameter(104, "id", "receiver-add-cancel");
            panel.AddComponentParameter(105, "Size", Size.Small);
            panel.AddComponentParameter(106, "OnClick", EventCallback.Factory.Create<MouseEventArgs>(this, Close));
            panel.AddComponentParameter(107, "ChildContent", (RenderFragment)(label => label.AddContent(108, Text["Receiver_Add_Cancel"].Value)));
            panel.CloseComponent();
            panel.CloseElement();
        }));
        builder.CloseComponent();
    }

    protected override void OnInitialized()
    {
        // The snapshot is taken and the handler subscribed before the search starts, so Changed
        // events raised by that search reach this panel.
        _receivers = Scanner.Receivers;
        Scanner.Changed += OnScannerChanged;

        int port = FirstPort;
        while (_receivers.Any(receiver => receiver.Address == Address(LocalHost, port) || receiver.LocalPort == port))
        {
            port++;
        }

        // Invariant formatting keeps the digits plain with no group separators, so the text parses
        // back in Add.
        _port = port.ToString(CultureInfo.InvariantCulture);
        Control.FindReceivers();
    }

    /// <summary>
    /// Unsubscribing stops the scanner state from holding this component and calling
    /// StateHasChanged on it after it is gone.
    /// </summary>
    public void Dispose() => Scanner.Changed -= OnScannerChanged;

    /// <summary>
    /// Re-render when the scanner's receivers change — a discovery may land while the panel is open.
    /// This hops onto the renderer's context rather than rendering from whoever fired
    /// <see cref="ScannerState.Changed"/>.
    /// </summary>
    private void OnScannerChanged() => InvokeAsync(() =>
    {
        // Refreshing the snapshot here means a receiver found while the panel is open counts in
        // the duplicate check.
        _receivers = Scanner.Receivers;
        StateHasChanged();
    });

    /// <summary>
    /// The chosen receiver is passed on unchanged, and the panel closes at once.
    /// </summary>
    private void AddFound(NewReceiver found)
    {
        Control.AddReceiver(found);
        Close();
    }
    private void Close()
    {
        // Clearing the error first means a stale message isn't kept for whatever the parent shows
        // next.
        _error = null;
        Done.InvokeAsync();
    }

    /// <summary>
    /// Focus goes to the host input. That input exists only once _server is true and the panel has
    /// rendered again.
    /// </summary>
    private void OpenServer()
    {
        _server = true;
        FocusNext("receiver-add-host", null, null);
    }

    private void AddDemo()
    {
        // Demo receivers are told apart only by their type string; they carry an empty host and
        // port 0.
        Control.AddReceiver(new NewReceiver("demo", string.Empty, 0));
        Close();
    }

    private void AddDigitalDemo()
    {
        Control.AddReceiver(new NewReceiver("digitaldemo", string.Empty, 0));
        Close();
    }

    /// <summary>
    /// Both fields are trimmed, so " 8080 " parses to 8080. NumberStyles.None rejects signs, inner
    /// spaces and separators, so "+80", "-1" and "1,234" fail, and the result must be in 1 to
    /// 65535.
    /// </summary>
    private void Add()
    {
        string host = _host.Trim();
        bool validPort = int.TryParse(_port.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int port)
                         && port is >= 1 and <= 65535;

        // Validation order: bad host, then bad port, then duplicate — each message names one problem.
        _error = host.Length == 0 || host.Any(char.IsWhiteSpace) || host.Contains(':', StringComparison.Ordinal)
            ? "Receiver_Add_Error_Host"
            : !validPort
                ? "Receiver_Add_Error_Port"
                : _receivers.Any(receiver => receiver.Address == Address(host, port))
                    ? "Receiver_Add_Error_Duplicate"
                    : null;
        // On error the panel stays open and the next render shows the alert, with the fields
        // keeping what the user typed.
        if (_error is not null)
        {
            return;
        }

        Control.AddReceiver(new NewReceiver("rtltcp", host, port));
        Close();
    }

    /// <summary>Invariant host:port address text.</summary>
    private static string Address(string host, int port) => FormattableString.Invariant($"{host}:{port}");
}
