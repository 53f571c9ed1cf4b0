/*
 * Renders two setting groups, sharing the audio and sharing the raw streams, by building the
 * render tree by hand from fields copied out of ScannerState.Current. The switches go through
 * Switch, SwitchRaw and SwitchNames, which check the typed port first and store a resource key as
 * the error when it fails. The raw streams, sound and device controls call IScannerControl
 * directly. The component never writes those fields from a flip: OnInitialized takes the first
 * copy and subscribes to Scanner.Changed, and OnScannerChanged copies the new state back on the
 * component's dispatcher and re-renders. Dispose removes that subscription.
 */
using System;
using System.Linq;
using Selrovel.Licensing;
using Selrovel.Ui.Resources;
using Selrovel.Ui.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using MudBlazor;

namespace Selrovel.Ui.Components;

/// <summary>
/// The Share card: puts the audio on the localhost for other programs to read. It has a switch
/// and the port, and the address is shown beside them. Below it are the raw streams, each with
/// its own switch and port, and the sound device they play on. Each part is locked unless the
/// licence allows it.
/// </summary>
public class AudioSharePanel : ComponentBase, IDisposable
{
    /// <summary>
    /// Injected properties are set by the framework before OnInitialized runs; the null!
    /// initialisers only quiet nullable warnings, so these must not be read in a constructor.
    /// </summary>
    [Inject]
    private IScannerControl Control { get; set; } = null!;

    [Inject]
    private ScannerState Scanner { get; set; } = null!;

    [Inject]
    private IStringLocalizer<UiText> Text { get; set; } = null!;

    // The state last rendered, and the port box's text. The switch's checked is bound from the
    // state; the port box keeps what the user typed until the state changes, then it shows the
    // state's port again.
    private AudioShareView _view = new(false, AudioShareView.DefaultPort, null);
    /// <summary>
    /// Holds raw text, not a number, so a half-typed or out-of-range value can stay in the box; it
    /// is parsed only when the note is built or the switch is flipped.
    /// </summary>
    private string _port = string.Empty;

    // A port the switch refused, shown until the next flip.
    private string? _error;

    // The raw share, beside it, with its own switch and port, and the sound device.
    private AudioShareView _rawView = new(false, AudioShareView.DefaultRawPort, null);
    /// <summary>
    /// Same role as _port, for the raw share; reset from _rawView.Port whenever that view changes.
    /// </summary>
    private string _rawPort = string.Empty;
    /// <summary>
    /// Replaced whole on every state change, since it has no typed text to keep.
    /// </summary>
    private RawSoundView _rawSound = RawSoundView.Default;
    /// <summary>
    /// Like _error, this holds a resource key rather than a message; it is looked up through Text
    /// when rendered.
    /// </summary>
    private string? _rawError;

    // One stream per receiver, and the names share with its own switch and port.
    private bool _rawPerReceiver;
    /// <summary>
    /// Starts at the names default port only until OnInitialized copies the state's view over it.
    /// </summary>
    private AudioShareView _rawNames = new(false, AudioShareView.DefaultNamesPort, null);
    /// <summary>
    /// Text of the names port box, kept apart from the state in the same way as _port.
    /// </summary>
    private string _namesPort = string.Empty;
    private string? _namesError;

    /// <summary>
    /// The sequence numbers are fixed per source position, and Blazor's diff matches frames by
    /// them, so they must stay unique and keep their order; reusing or reordering them makes the
    /// renderer pair the wrong frames.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Locked means the licence does not allow the feature; the inputs are then disabled and
        // NeedsFull is shown in place of any error.
        var locked = !Scanner.Current.Licence.Allows(Feature.AudioForOtherPrograms);
        builder.OpenComponent<SettingGroup>(0);
        builder.AddComponentParameter(1, "Id", "audio-share");
        builder.AddComponentParameter(2, "Title", Text["Share_Title"].Value);
        builder.AddComponentParameter(3, "Note", Text["Share_Note"].Value);
        builder.AddComponentParameter(4, "Locked", locked);
        // This fragment runs when SettingGroup renders its content, and it reads the fields as
        // they stand at that time.
        builder.AddAttribute(5, "ChildContent", (RenderFragment)(group =>
        {
            group.OpenComponent<SettingRow>(6);
            group.AddComponentParameter(7, "Id", "audio-share-switch-row");
            group.AddComponentParameter(8, "For", "audio-share-switch");
            group.AddComponentParameter(9, "Label", Text["Share_Switch"].Value);
            group.AddAttribute(10, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenElement(11, "input");
                row.AddAttribute(12, "id", "audio-share-switch");
                row.AddAttribute(13, "type", "checkbox");
                row.AddAttribute(14, "checked", _view.IsOn);
                row.AddAttribute(15, "disabled", locked);
                row.AddAttribute(16, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    change => Switch(change.Value is true)));
                row.CloseElement();
            }));
            group.CloseComponent();
            group.AddMarkupContent(17, "\r\n    ");
            group.OpenComponent<SettingRow>(18);
            group.AddComponentParameter(19, "Id", "audio-share-port-row");
            group.AddComponentParameter(20, "For", "audio-share-port");
            group.AddComponentParameter(21, "Label", Text["Share_Port"].Value);
            group.AddComponentParameter(22, "Note", Text[_view.IsOn ? "Share_Where" : "Share_Where_Off",
                "127.0.0.1:" + (_view.IsOn ? _view.Port : PortTyped()).ToString(System.Globalization.CultureInfo.InvariantCulture),
                48000].Value);
            group.AddAttribute(23, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenElement(24, "input");
                row.AddAttribute(25, "id", "audio-share-port");
                row.AddAttribute(26, "type", "text");
                row.AddAttribute(27, "inputmode", "numeric");
                row.AddAttribute(28, "autocomplete", "off");
                // The box is disabled while sharing is on, so the port the share runs on cannot be
                // edited under it; it must be switched off first.
                row.AddAttribute(29, "disabled", locked || _view.IsOn);
                row.AddAttribute(30, "value", BindConverter.FormatValue(_port));
                // Every keystroke is written into _port without any check; null becomes empty so
                // the later Trim calls never see null.
                row.AddAttribute(31, "oninput", EventCallback.Factory.CreateBinder(this,
                    value => _port = value ?? string.Empty, _port));
                // Tells the renderer that the browser changes value itself, so the diff does not
                // overwrite what the user is typing.
                row.SetUpdatesAttributeName("value");
                row.CloseElement();
            }));
            group.CloseComponent();
            if (locked)
            {
                group.OpenComponent<NeedsFull>(32);
                group.AddComponentParameter(33, "Id", "audio-share");
                group.AddComponentParameter(34, "Feature", Feature.AudioForOtherPrograms);
                group.CloseComponent();
                // This return leaves only this ChildContent fragment, so when locked no error
                // alert is added; the outer builder still closes the group below.
                return;
            }
            // A switch that was refused here comes before the problem the state reports; both are
            // resource keys.
            var problem = _error ?? _view.Problem;
            if (problem != null)
            {
                group.OpenComponent<MudAlert>(35);
                group.AddComponentParameter(36, "id", "audio-share-error");
                group.AddComponentParameter(37, "Severity", Severity.Warning);
                group.AddComponentParameter(38, "Dense", true);
                group.AddComponentParameter(39, "Class", "mt-1");
                group.AddAttribute(40, "ChildContent", (RenderFragment)(alert =>
                    alert.AddContent(41, Text[problem].Value)));
                group.CloseComponent();
            }
        }));
        builder.CloseComponent();

        // This checks the same feature as the first group, so both groups lock and unlock
        // together.
        var rawLocked = !Scanner.Current.Licence.Allows(Feature.AudioForOtherPrograms);
        builder.OpenComponent<SettingGroup>(42);
        builder.AddComponentParameter(43, "Id", "raw-share");
        builder.AddComponentParameter(44, "Title", Text["RawShare_Title"].Value);
        builder.AddComponentParameter(45, "Note", Text["RawShare_Note"].Value);
        builder.AddComponentParameter(46, "Locked", rawLocked);
        builder.AddAttribute(47, "ChildContent", (RenderFragment)(group =>
        {
            group.OpenComponent<SettingRow>(48);
            group.AddComponentParameter(49, "Id", "raw-share-switch-row");
            group.AddComponentParameter(50, "For", "raw-share-switch");
            group.AddComponentParameter(51, "Label", Text["RawShare_Switch"].Value);
            group.AddAttribute(52, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenElement(53, "input");
                row.AddAttribute(54, "id", "raw-share-switch");
                row.AddAttribute(55, "type", "checkbox");
                row.AddAttribute(56, "checked", _rawView.IsOn);
                row.AddAttribute(57, "disabled", rawLocked);
                row.AddAttribute(58, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    change => SwitchRaw(change.Value is true)));
                row.CloseElement();
            }));
            group.CloseComponent();
            group.AddMarkupContent(59, "\r\n    ");
            group.OpenComponent<SettingRow>(60);
            group.AddComponentParameter(61, "Id", "raw-share-port-row");
            group.AddComponentParameter(62, "For", "raw-share-port");
            group.AddComponentParameter(63, "Label", Text["Share_Port"].Value);
            // The note follows the same rule as the first port note: the running port when on,
            // otherwise the typed port if it is valid, else the state's port.
            group.AddComponentParameter(64, "Note", Text[_rawView.IsOn ? "RawShare_Where" : "RawShare_Where_Off",
                "127.0.0.1:" + (_rawView.IsOn ? _rawView.Port : RawPortTyped()).ToString(System.Globalization.CultureInfo.InvariantCulture),
                48000].Value);
            group.AddAttribute(65, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenElement(66, "input");
                row.AddAttribute(67, "id", "raw-share-port");
                row.AddAttribute(68, "type", "text");
                row.AddAttribute(69, "inputmode", "numeric");
                row.AddAttribute(70, "autocomplete", "off");
                // As above, the port cannot change while the raw share is on.
                row.AddAttribute(71, "disabled", rawLocked || _rawView.IsOn);
                row.AddAttribute(72, "value", BindConverter.FormatValue(_rawPort));
                row.AddAttribute(73, "oninput", EventCallback.Factory.CreateBinder(this,
                    value => _rawPort = value ?? string.Empty, _rawPort));
                row.SetUpdatesAttributeName("value");
                row.CloseElement();
            }));
            group.CloseComponent();
            // Unlike the first group, this branch does not return, because the rows below must
            // still render, disabled, when locked.
            if (rawLocked)
            {
                group.OpenComponent<NeedsFull>(74);
                group.AddComponentParameter(75, "Id", "raw-share");
                group.AddComponentParameter(76, "Feature", Feature.AudioForOtherPrograms);
                group.CloseComponent();
            }
            else
            {
                var problem = _rawError ?? _rawView.Problem;
                if (problem != null)
                {
                    group.OpenComponent<MudAlert>(77);
                    group.AddComponentParameter(78, "id", "raw-share-error");
                    group.AddComponentParameter(79, "Severity", Severity.Warning);
                    group.AddComponentParameter(80, "Dense", true);
                    group.AddComponentParameter(81, "Class", "mt-1");
                    group.AddAttribute(82, "ChildContent", (RenderFragment)(alert =>
                        alert.AddContent(83, Text[problem].Value)));
                    group.CloseComponent();
                }
            }

            // The raw streams switch has no local check. Its checked value comes from
            // _rawPerReceiver, which changes only when the state reports back through
            // OnScannerChanged.
            group.OpenComponent<SettingRow>(84);
            group.AddComponentParameter(85, "Id", "raw-streams-switch-row");
            group.AddComponentParameter(86, "For", "raw-streams-switch");
            group.AddComponentParameter(87, "Label", Text["RawStreams_Switch"].Value);
            group.AddComponentParameter(88, "Note", Text["RawStreams_Note"].Value);
            group.AddAttribute(89, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenElement(90, "input");
                row.AddAttribute(91, "id", "raw-streams-switch");
                row.AddAttribute(92, "type", "checkbox");
                row.AddAttribute(93, "checked", _rawPerReceiver);
                row.AddAttribute(94, "disabled", rawLocked);
                row.AddAttribute(95, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, change =>
                {
                    // This passes the box's new value straight on; _rawPerReceiver is not touched
                    // here.
                    Control.SetRawStreams(change.Value is true);
                }));
                row.CloseElement();
            }));
            group.CloseComponent();
            group.AddMarkupContent(96, "\r\n    ");
            group.OpenComponent<SettingRow>(97);
            group.AddComponentParameter(98, "Id", "raw-names-switch-row");
            group.AddComponentParameter(99, "For", "raw-names-switch");
            group.AddComponentParameter(100, "Label", Text["RawNames_Switch"].Value);
            group.AddAttribute(101, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenElement(102, "input");
                row.AddAttribute(103, "id", "raw-names-switch");
                row.AddAttribute(104, "type", "checkbox");
                row.AddAttribute(105, "checked", _rawNames.IsOn);
                row.AddAttribute(106, "disabled", rawLocked);
                row.AddAttribute(107, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this,
                    change => SwitchNames(change.Value is true)));
                row.CloseElement();
            }));
            group.CloseComponent();
            group.AddMarkupContent(108, "\r\n    ");
            group.OpenComponent<SettingRow>(109);
            group.AddComponentParameter(110, "Id", "raw-names-port-row");
            group.AddComponentParameter(111, "For", "raw-names-port");
            group.AddComponentParameter(112, "Label", Text["Share_Port"].Value);
            // The second argument is the raw share's port as the state has it, not the text typed
            // in the raw port box.
            group.AddComponentParameter(113, "Note", Text["RawNames_Where",
                "127.0.0.1:" + (_rawNames.IsOn ? _rawNames.Port : NamesPortTyped()).ToString(System.Globalization.CultureInfo.InvariantCulture),
                _rawView.Port].Value);
            group.AddAttribute(114, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenElement(115, "input");
                row.AddAttribute(116, "id", "raw-names-port");
                row.AddAttribute(117, "type", "text");
                row.AddAttribute(118, "inputmode", "numeric");
                row.AddAttribute(119, "autocomplete", "off");
                row.AddAttribute(120, "disabled", rawLocked || _rawNames.IsOn);
                row.AddAttribute(121, "value", BindConverter.FormatValue(_namesPort));
                row.AddAttribute(122, "oninput", EventCallback.Factory.CreateBinder(this,
                    value => _namesPort = value ?? string.Empty, _namesPort));
                row.SetUpdatesAttributeName("value");
                row.CloseElement();
            }));
            group.CloseComponent();
            // As with the raw share, names errors are hidden while locked.
            if (!rawLocked)
            {
                var namesProblem = _namesError ?? _rawNames.Problem;
                if (namesProblem != null)
                {
                    group.OpenComponent<MudAlert>(123);
                    group.AddComponentParameter(124, "id", "raw-names-error");
                    group.AddComponentParameter(125, "Severity", Severity.Warning);
                    group.AddComponentParameter(126, "Dense", true);
                    group.AddComponentParameter(127, "Class", "mt-1");
                    group.AddAttribute(128, "ChildContent", (RenderFragment)(alert =>
                        alert.AddContent(129, Text[namesProblem].Value)));
                    group.CloseComponent();
                }
            }

            group.OpenComponent<SettingRow>(130);
            group.AddComponentParameter(131, "Id", "raw-sound-switch-row");
            group.AddComponentParameter(132, "For", "raw-sound-switch");
            group.AddComponentParameter(133, "Label", Text["RawSound_Switch"].Value);
            group.AddAttribute(134, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenElement(135, "input");
                row.AddAttribute(136, "id", "raw-sound-switch");
                row.AddAttribute(137, "type", "checkbox");
                row.AddAttribute(138, "checked", _rawSound.IsOn);
                row.AddAttribute(139, "disabled", rawLocked);
                row.AddAttribute(140, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, change =>
                {
                    // Flipping sound passes the current device so the device is kept; picking a
                    // device below passes the current on/off, so each control changes only one of
                    // the two values.
                    Control.SetRawSound(change.Value is true, _rawSound.Device);
                }));
                row.CloseElement();
            }));
            group.CloseComponent();
            group.AddMarkupContent(141, "\r\n    ");
            group.OpenComponent<SettingRow>(142);
            group.AddComponentParameter(143, "Id", "raw-sound-device-row");
            group.AddComponentParameter(144, "For", "raw-sound-device");
            group.AddComponentParameter(145, "Label", Text["RawSound_Device"].Value);
            group.AddComponentParameter(146, "Note", Text["RawSound_Device_Note"].Value);
            group.AddAttribute(147, "ChildContent", (RenderFragment)(row =>
            {
                row.OpenElement(148, "select");
                row.AddAttribute(149, "id", "raw-sound-device");
                // An empty value matches the first option, which stands for Device being null.
                row.AddAttribute(150, "value", _rawSound.Device ?? string.Empty);
                row.AddAttribute(151, "disabled", rawLocked);
                row.AddAttribute(152, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, change =>
                {
                    Control.SetRawSound(_rawSound.IsOn, change.Value?.ToString());
                }));
                row.OpenElement(153, "option");
                row.AddAttribute(154, "value");
                // This first option is selected only when no device has been chosen, and it shows
                // the cable text.
                row.AddAttribute(155, "selected", _rawSound.Device == null);
                row.AddContent(156, Text["RawSound_Device_Cable"].Value);
                row.CloseElement();
                foreach (var device in _rawSound.Devices)
                {
                    row.OpenElement(157, "option");
                    row.AddAttribute(158, "value", device);
                    row.AddAttribute(159, "selected", device == _rawSound.Device);
                    // Keys the options by device name, so the diff matches them by name rather
                    // than by position when the list changes.
                    row.SetKey(device);
                    row.AddContent(160, device);
                    row.CloseElement();
                }
                // A device chosen before that is no longer there stays shown as gone.
                var chosen = _rawSound.Device;
                // Example: with Device "X" and Devices holding only "Y", the options are the cable
                // entry, Y, and then X, which is selected and shown with the gone text.
                if (chosen != null && !_rawSound.Devices.Contains(chosen))
                {
                    row.OpenElement(161, "option");
                    row.AddAttribute(162, "value", chosen);
                    row.AddAttribute(163, "selected", "selected");
                    row.AddContent(164, Text["Listening_AudioDevice_Gone", chosen].Value);
                    row.CloseElement();
                }
                row.CloseElement();
            }));
            group.CloseComponent();
            if (!rawLocked)
            {
                // Sound has no local error field; only the problem the state reports is shown.
                var soundProblem = _rawSound.Problem;
                if (soundProblem != null)
                {
                    group.OpenComponent<MudAlert>(165);
                    group.AddComponentParameter(166, "id", "raw-sound-error");
                    group.AddComponentParameter(167, "Severity", Severity.Warning);
                    group.AddComponentParameter(168, "Dense", true);
                    group.AddComponentParameter(169, "Class", "mt-1");
                    group.AddAttribute(170, "ChildContent", (RenderFragment)(alert =>
                        alert.AddContent(171, Text[soundProblem].Value)));
                    group.CloseComponent();
                }
            }
        }));
        builder.CloseComponent();
    }

    /// <summary>
    /// Ports are formatted with the invariant culture, so each box starts with plain digits that
    /// the port checks accept. The subscription comes last, after every field is set.
    /// </summary>
    protected override void OnInitialized()
    {
        _view = Scanner.Current.AudioShare;
        _port = _view.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _rawView = Scanner.Current.RawShare;
        _rawPort = _rawView.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _rawSound = Scanner.Current.RawSound;
        _rawPerReceiver = Scanner.Current.RawPerReceiver;
        _rawNames = Scanner.Current.RawNames;
        _namesPort = _rawNames.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        Scanner.Changed += OnScannerChanged;
    }

    // Whether the text is a port: plain digits of 1024 to 65535. No sign, decimal point,
    // thousands grouping or other text is accepted.
    private static bool IsPort(string text, out int port) =>
        int.TryParse(text.Trim(), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out port)
        && port >= 1024
        && port <= 65535;

    // The port's number: what the box holds, or - were it not a port - where the state says so.
    private int RawPortTyped() =>
        IsPort(_rawPort, out var port) ? port : _rawView.Port;

    // same, names: what the box holds, else where the state says so.
    private int NamesPortTyped() =>
        IsPort(_namesPort, out var port) ? port : _rawNames.Port;

    // On, the port has to be a number from 1024 up to 65535; off, the port the state has is
    // passed. A port that is not so is reported and nothing is switched.
    private void SwitchNames(bool on)
    {
        // Only switching on needs a valid port; switching off goes ahead even if the box holds
        // junk. For example, " 6000 " passes after trimming, while "6000a" or "1023" sets the
        // error and leaves the state untouched.
        if (on && !IsPort(_namesPort, out _))
        {
            _namesError = "Share_Error_Port";
            return;
        }
        // Clearing the error before the call means an earlier refusal disappears on the next
        // accepted flip, whether on or off.
        _namesError = null;
        // int.Parse runs on the same trimmed text that IsPort has already accepted under a
        // stricter style, so it cannot throw here.
        Control.SetRawNames(on, on ? int.Parse(_namesPort.Trim(), System.Globalization.CultureInfo.InvariantCulture)
            : _rawNames.Port);
    }

    /// <summary>
    /// Same rule as SwitchNames, for the raw share, with refusals stored in _rawError.
    /// </summary>
    private void SwitchRaw(bool on)
    {
        if (on && !IsPort(_rawPort, out _))
        {
            _rawError = "Share_Error_Port";
            return;
        }
        _rawError = null;
        // On, the trimmed typed port is passed; off, the port the state already has.
        Control.SetRawSharing(on, on ? int.Parse(_rawPort.Trim(), System.Globalization.CultureInfo.InvariantCulture)
            : _rawView.Port);
    }

    /// <summary>
    /// Without this unsubscribe, the state would keep this component alive and call StateHasChanged
    /// on a disposed one.
    /// </summary>
    public void Dispose() => Scanner.Changed -= OnScannerChanged;

    // The port the user typed, if it is plain digits of 1024 to 65535; else the state's port.
    private int PortTyped() =>
        int.TryParse(_port.Trim(), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var port)
            && port >= 1024 && port <= 65535
            ? port
            : _view.Port;

    // On or off: on, the port has to be a number in its range before the localhost points the
    // audio at it - and off, the state's port is passed (it stops either way). A port that is
    // not so is reported and nothing is switched.
    private void Switch(bool on)
    {
        // This is the same test as IsPort, written inline. NumberStyles.None rejects signs, spaces
        // and separators, so Trim comes first; "+7000" and "7,000" are refused, as is anything
        // outside 1024 to 65535.
        if (on && (!int.TryParse(_port.Trim(), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out var chosen)
            || chosen < 1024 || chosen > 65535))
        {
            _error = "Share_Error_Port";
            return;
        }
        // Cleared before the call, so a refusal stays shown only until the next accepted flip.
        _error = null;
        // on, the chosen port; off, the port it had
        Control.SetAudioSharing(on, on
            ? int.Parse(_port.Trim(), System.Globalization.CultureInfo.InvariantCulture) : _view.Port);
    }

    /// <summary>
    /// InvokeAsync runs the update on the component's dispatcher, which StateHasChanged needs; the
    /// returned task is not awaited.
    /// </summary>
    private void OnScannerChanged() => InvokeAsync(() =>
    {
        // A port box is reset only when its view differs from the one held, so text typed in it
        // survives changes to other parts of the state. Once that share's view changes, the box
        // shows the state's port again.
        if (Scanner.Current.AudioShare != _view)
        {
            _view = Scanner.Current.AudioShare;
            _port = _view.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        if (Scanner.Current.RawShare != _rawView)
        {
            _rawView = Scanner.Current.RawShare;
            _rawPort = _rawView.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        // Sound and per-receiver have no typed text to keep, so they are replaced on every change.
        _rawSound = Scanner.Current.RawSound;
        _rawPerReceiver = Scanner.Current.RawPerReceiver;
        if (Scanner.Current.RawNames != _rawNames)
        {
            _rawNames = Scanner.Current.RawNames;
            _namesPort = _rawNames.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
        // The error fields are not cleared here, so a refused port stays reported until the next
        // flip of that switch.
        StateHasChanged();
    });
}
