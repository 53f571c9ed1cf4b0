/*
 * Shows the receivers the scanner last found, each with a button that adds it, and below them the
 * scanner's survey turned into localized sentences, numbered steps and buttons for what is
 * missing. Rendering reads only _view, a snapshot taken from ScannerState at start and swapped on
 * the renderer's dispatcher whenever its Changed event fires; Dispose removes that handler. The
 * static Explain, ToNew, PortsInUse and OfferedPorts make their decisions from the snapshot's
 * lists alone. Presses leave through Chosen with a NewReceiver, or through IScannerControl. Typed
 * dongle ports and refusal messages persist in two dictionaries across snapshots.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Selrovel.Licensing;
using Selrovel.Ui.State;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;
using UiText = Selrovel.Ui.Resources.UiText;

namespace Selrovel.Ui.Components;

/// <summary>
/// What the scanner last found, and the buttons to act on it. A found receiver is handed to
/// <see cref="Chosen"/> when its button is pressed; an rtl_tcp dongle is started on the port
/// offered or typed for it. Below the list, what the scanner's survey means is explained,
/// with steps and buttons to choose, download or start what is missing.
///
/// <see cref="IdPrefix"/> names every element of it, so that more than one can be shown,
/// and <see cref="ButtonText"/> says what the add buttons read.
/// </summary>
public class FoundReceivers : ComponentBase, IDisposable
{
    /// <summary>Called with the receiver that was chosen to be added.</summary>
    [Parameter]
    public EventCallback<NewReceiver> Chosen { get; set; }

    /// <summary>
    /// Used bare as the id of the found list's container and as the start of every other id here,
    /// such as "{IdPrefix}-0-port" for the first row's port box, "{IdPrefix}-survey" and
    /// "{IdPrefix}-again". Two instances given the same prefix would put duplicate ids on the page.
    /// </summary>
    [Parameter, EditorRequired]
    public string IdPrefix { get; set; } = string.Empty;

    /// <summary>
    /// The key of the label of the buttons that add a found receiver through
    /// <see cref="Chosen"/>.
    /// </summary>
    [Parameter]
    public string ButtonText { get; set; } = "Receiver_Found_Add";

    /// <summary>
    /// When set, the looking line is not shown while a scan runs, so the previous found list stays
    /// in its place. Explain also drops the lines that only report what is on the list or that no
    /// dongle is known, and the survey section is skipped entirely when no line is left. Lines
    /// about missing drivers, missing USB drivers and unseen receivers are still shown.
    /// </summary>
    [Parameter]
    public bool Quiet { get; set; }

    /// <summary>
    /// Where the action buttons go: finding again, choosing rtl_tcp or a library file, opening the
    /// libraries folder, the rtl_tcp download and its cancel, the runtime download page and
    /// starting the sdrplay service.
    /// </summary>
    [Inject]
    private IScannerControl Control { get; set; } = null!;

    /// <summary>
    /// Source of the snapshot in _view and of the Changed event that replaces it. The handler is
    /// added in OnInitialized and removed in Dispose.
    /// </summary>
    [Inject]
    private ScannerState Scanner { get; set; } = null!;

    /// <summary>
    /// Looks up every shown sentence by key. A key's ResourceNotFound flag is what Here, Steps and
    /// Describe use to fall back or to stop.
    /// </summary>
    [Inject]
    private IStringLocalizer<UiText> Text { get; set; } = null!;

    /// <summary>
    /// The snapshot everything renders from. OnInitialized replaces this empty one with
    /// Scanner.Current before the first render.
    /// </summary>
    private ScannerSnapshot _view = new();
    /// <summary>
    /// Raw text typed into each dongle's port box, stored on every keystroke without checking.
    /// PortOf shows it in place of the offered port, and only StartRtlTcp parses and checks it.
    /// Entries are only ever set, so typed text stays for as long as the component lives.
    /// </summary>
    private readonly Dictionary<FoundReceiver, string> _ports = new();
    /// <summary>
    /// The message shown under a dongle's row after a refused start. StartRtlTcp sets it on a bad
    /// or taken port and removes it when a start goes through.
    /// </summary>
    private readonly Dictionary<FoundReceiver, string> _errors = new();

    /// <summary>
    /// The first TCP port an rtl_tcp server is offered on.
    /// </summary>
    public const int FirstRtlTcpPort = 1234;

    /// <summary>
    /// The lowest port the user may give an rtl_tcp server.
    /// </summary>
    public const int LowestPort = 1024;

    /// <summary>
    /// What the scanner's survey means, as lines to be said in the viewer's language.
    /// Only kinds that offered nothing, or whose driver is installed but some of whose
    /// receivers lack the USB driver, are explained.
    /// </summary>
    public static IReadOnlyList<Line> Explain(
        IReadOnlyList<ReceiverSurvey> survey,
        bool quiet,
        bool rtlTcpCannotStart = false,
        bool needsVisualCpp = false,
        int usbFailedToStart = 0)
    {
        ArgumentNullException.ThrowIfNull(survey);

        List<Line> lines = [];

        // A count of 1 picks the singular key and anything above it picks the plural. Zero or a
        // negative count adds no line.
        if (usbFailedToStart > 0)
        {
            lines.Add(new Line("usb",
                usbFailedToStart == 1 ? "Receiver_Survey_UsbFailed_One" : "Receiver_Survey_UsbFailed_Many"));
        }

        foreach (ReceiverSurvey kind in
            survey.Where(kind => kind.Offered == 0 || (kind.DriverInstalled && kind.NoUsbDriver > 0)))
        {
            // The name keys are built from the kind, so a kind "airspy" names itself by
            // "Receiver_Kind_airspy_One" or "_Many". NameKey carries the key, not the word, and
            // Say looks it up.
            string one = "Receiver_Kind_" + kind.Kind + "_One";
            string many = "Receiver_Kind_" + kind.Kind + "_Many";
            // isRtltcp is true only for the kind "rtlusb", whose lines have their own keys below.
            bool isRtltcp = kind.Kind == "rtlusb";

            // When rtl_tcp cannot start, that outranks anything the plug-in counts would say, so
            // the kind gets this one line and the switch is skipped. needsVisualCpp only changes
            // which wording is used and matters for no other kind.
            if (isRtltcp && rtlTcpCannotStart)
            {
                lines.Add(new Line(kind.Kind,
                    needsVisualCpp
                        ? "Receiver_Survey_rtlusb_CannotStart_VisualCpp"
                        : "Receiver_Survey_rtlusb_CannotStart"));

                continue;
            }

            // The arms are tried top to bottom, so trouble outranks good news. A kind with
            // PluggedIn 3, its driver installed, NoUsbDriver 0 and OnList 0 gets NotSeen. The same
            // kind with OnList 3 falls past the 1 and 2 arms to OnList_Many with Count 3, unless
            // quiet. A null PluggedIn means the count is unknown, and only rtlusb says anything
            // then. A negative count reaches the discard arm and gets no line.
            Line? line = kind.PluggedIn switch
            {
                // Plugged in but missing the driver.
                > 0 when !kind.DriverInstalled =>
                    isRtltcp
                        ? new Line(kind.Kind, "Receiver_Survey_rtlusb_NoDriver_" + (kind.PluggedIn == 1 ? "One" : "Many"))
                        : kind.Library is { } library
                            ? LibraryLine(kind.Kind, library)
                            : new Line(kind.Kind, "Receiver_Survey_" + kind.Kind + "_NoDriver"),

                // The driver is there, but some receivers lack the USB driver.
                > 0 when kind.NoUsbDriver > 0 =>
                    isRtltcp
                        ? new Line(kind.Kind, "Receiver_Survey_rtlusb_NoUsbDriver_" + (kind.NoUsbDriver == 1 ? "One" : "Many"))
                        : new Line(kind.Kind, "Receiver_Survey_NoUsbDriver", NameKey: one),

                > 0 when kind.OnList == 0 =>
                    new Line(kind.Kind, "Receiver_Survey_NotSeen", NameKey: one),

                1 =>
                    quiet ? null : new Line(kind.Kind, "Receiver_Survey_OnList_One", NameKey: one, Count: 1),

                2 =>
                    quiet ? null : new Line(kind.Kind, "Receiver_Survey_OnList_Two", NameKey: many, Count: 2),

                int plugged when plugged > 0 =>
                    quiet ? null
                        : new Line(kind.Kind, "Receiver_Survey_OnList_Many", NameKey: many, Count: plugged),

                0 =>
                    isRtltcp && !quiet ? new Line(kind.Kind, "Receiver_Survey_rtlusb_None") : null,

                // Nothing is known about what is plugged in.
                null when isRtltcp && !kind.DriverInstalled && !quiet =>
                    new Line(kind.Kind, "Receiver_Survey_rtlusb_NoDriverUnknown"),

                null when isRtltcp && !quiet =>
                    kind.OnList > 0
                        ? new Line(kind.Kind, "Receiver_Survey_OnList_Found", NameKey: one)
                        : new Line(kind.Kind, "Receiver_Survey_rtlusb_NoneFound"),

                _ => null,
            };

            if (line is not null)
            {
                lines.Add(line);
            }
        }

        // When no kind other than rtlusb offered anything or was explained, that is said once.
        bool seen = survey.Any(kind => kind.Kind != "rtlusb" && (kind.Offered > 0 || lines.Any(line => line.Kind == kind.Kind)));

        // The others line is left out when quiet or when the survey is empty. A survey holding
        // only rtlusb gives seen false, so that line is added.
        if (!quiet && !seen && survey.Count > 0)
        {
            lines.Add(new Line("others", "Receiver_Survey_Others"));
        }

        return lines;
    }

    /// <summary>
    /// Explains a receiver whose library is the trouble: where it was looked for when it
    /// was not found, where it is and what it said when it could not be loaded, or that its
    /// service is not running.
    /// </summary>
    private static Line LibraryLine(string kind, LibraryProblem library) => library.Trouble switch
    {
        LibraryTrouble.NotFound => new Line(kind,
            "Receiver_Survey_" + kind + "_NotFound",
            Detail: string.Join(", ",
                library.LookedAt.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))),

        LibraryTrouble.NotLoadable => new Line(kind,
            "Receiver_Survey_" + kind + "_NotLoadable",
            Detail: library.Path ?? string.Empty,
            Detail2: library.Error ?? string.Empty),

        _ => new Line(kind, "Receiver_Survey_" + kind + "_ServiceNotRunning"),
    };

    /// <summary>
    /// What adding a found receiver adds - an rtl_tcp server found on the network is added as
    /// the rtl_tcp it is, with the port it was found on, rather than as a bare host.
    /// </summary>
    public static NewReceiver ToNew(FoundReceiver found)
    {
        ArgumentNullException.ThrowIfNull(found);

        // LastIndexOf splits at the final colon, so "host:1234" gives host "host" and port 1234.
        // Requiring colon > 0 keeps an address that starts with its colon, such as ":1234", whole.
        int colon = found.Address.LastIndexOf(':');

        // Anything else, including an rtltcp address whose tail is not a number, is passed on with
        // its own kind and address and port 0.
        return found.Kind == "rtltcp" && colon > 0
                && int.TryParse(found.Address[(colon + 1)..], CultureInfo.InvariantCulture, out int port)
            ? new NewReceiver("rtltcp", found.Address[..colon], port)
            : new NewReceiver(found.Kind, found.Address, 0);
    }

    /// <summary>
    /// The ports that are taken - by a receiver already added, and by an rtl_tcp server
    /// found on the network.
    /// </summary>
    public static HashSet<int> PortsInUse(
        IReadOnlyList<ReceiverView> receivers,
        IReadOnlyList<FoundReceiver> found)
    {
        ArgumentNullException.ThrowIfNull(receivers);
        ArgumentNullException.ThrowIfNull(found);

        // Only positive local ports count; a receiver with LocalPort 0 or below takes none.
        HashSet<int> ports = receivers
            .Where(receiver => receiver.LocalPort > 0)
            .Select(receiver => receiver.LocalPort)
            .ToHashSet();

        // Found rtl_tcp servers go through ToNew, so each one takes the port written in its
        // address. One whose address carries no port adds 0, which is below any port offered or
        // accepted here.
        ports.UnionWith(found
            .Select(ToNew)
            .Where(server => server.Kind == "rtltcp")
            .Select(server => server.Port));

        return ports;
    }

    /// <summary>
    /// The port to serve each rtl_tcp dongle found on: the first from
    /// <see cref="FirstRtlTcpPort"/> that is not taken, a different one for each dongle.
    /// </summary>
    public static IReadOnlyDictionary<FoundReceiver, int> OfferedPorts(
        IReadOnlyList<ReceiverView> receivers,
        IReadOnlyList<FoundReceiver> found)
    {
        // The set is a fresh copy from PortsInUse and is added to below, so later dongles skip the
        // ports offered to earlier ones.
        HashSet<int> taken = PortsInUse(receivers, found);
        Dictionary<FoundReceiver, int> offered = new();
        // The counter is not reset between dongles, so offers rise in the order the dongles are
        // listed. With 1234 and 1236 taken and two dongles, the first is offered 1235 and the
        // second 1237.
        int port = FirstRtlTcpPort;

        // Only "rtlusb" entries get a port, so PortOf would read 0 for any other kind.
        foreach (FoundReceiver dongle in found.Where(each => each.Kind == "rtlusb"))
        {
            while (taken.Contains(port))
            {
                port++;
            }

            offered[dongle] = port;
            taken.Add(port);
        }

        return offered;
    }

    protected override void OnInitialized()
    {
        // Taking the snapshot before subscribing means the first render has data even if the state
        // never changes.
        _view = Scanner.Current;
        Scanner.Changed += OnScannerChanged;
    }

    /// <summary>
    /// ScannerState holds a reference to this component through the handler until it is removed
    /// here.
    /// </summary>
    public void Dispose() => Scanner.Changed -= OnScannerChanged;

    /// <summary>
    /// Sequence numbers are fixed literals, one per call site, and the same ones are reused by
    /// every loop iteration. The diff tells repeated rows apart by the SetKey calls on the found
    /// rows and survey lines, so new builder calls should take numbers not used elsewhere in this
    /// method.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // While a scan runs, the looking line replaces the found list, unless Quiet keeps the
        // previous list on screen. The survey section further down is skipped in both cases.
        if (_view.IsFinding && !Quiet)
        {
            builder.OpenComponent<MudText>(0);
            builder.AddComponentParameter(1, "id", IdPrefix + "-looking");
            builder.AddComponentParameter(2, "Typo", Typo.button);
            builder.AddComponentParameter(3, "Class", "selrovel-receiver-line");
            builder.AddAttribute(4, "ChildContent", (RenderFragment)(content =>
                content.AddContent(5, Text["Receiver_Found_Looking"].Value)));
            builder.CloseComponent();
        }
        else if (_view.Found.Count > 0)
        {
            // The found list's container carries IdPrefix itself as its id. It is opened only when
            // something was found and closed after the last row.
            builder.OpenElement(6, "div");
            builder.AddAttribute(7, "id", IdPrefix);
            builder.AddAttribute(8, "class", "selrovel-found mb-2");

            builder.OpenComponent<MudText>(9);
            builder.AddComponentParameter(10, "Typo", Typo.body2);
            builder.AddAttribute(11, "ChildContent", (RenderFragment)(content =>
                content.AddContent(12, Text["Receiver_Found_Title"].Value)));
            builder.CloseComponent();

            // When another receiver would need the full licence, this notice is shown once above
            // the rows, and the same flag disables each row's add or start button.
            if (_view.Licence.AnotherReceiverNeedsFull)
            {
                builder.OpenComponent<NeedsFull>(13);
                builder.AddComponentParameter(14, "Id", IdPrefix);
                builder.AddComponentParameter(15, "Feature", Feature.SeveralReceivers);
                builder.CloseComponent();
            }

            for (int index = 0; index < _view.Found.Count; index++)
            {
                FoundReceiver found = _view.Found[index];
                string described = Describe(found);
                // Row ids come from the position in the list, so "{IdPrefix}-0" is whichever
                // receiver is listed first. The key set on each row is the receiver itself, so the
                // diff follows receivers when the list reorders.
                string rowId = $"{IdPrefix}-{index}";

                // Dongles are started as rtl_tcp servers, which needs a port, so they get a port
                // box and a Start button. Every other kind is added as it is, through ToNew.
                if (found.Kind == "rtlusb")
                {
                    builder.OpenElement(16, "div");
                    builder.AddAttribute(17, "id", rowId);
                    builder.AddAttribute(18, "class", "selrovel-found-row selrovel-found-dongle");
                    builder.SetKey(found);

                    builder.OpenElement(19, "span");
                    builder.AddContent(20, described);
                    builder.CloseElement();
                    builder.AddMarkupContent(21, " ");

                    builder.OpenElement(22, "span");
                    builder.AddAttribute(23, "class", "selrovel-found-question");
                    builder.AddContent(24, Text["Receiver_Found_rtlusb_Question"].Value);
                    builder.CloseElement();

                    // The rtl_tcp location line appears only when the snapshot knows where rtl_tcp
                    // is, and its Change button appears only when choosing is possible.
                    if (_view.RtlTcpPath is { } at)
                    {
                        builder.OpenElement(25, "span");
                        builder.AddAttribute(26, "id", rowId + "-from");
                        builder.AddAttribute(27, "class", "selrovel-found-from");
                        builder.AddContent(28, Text["Receiver_Found_rtlusb_From", at].Value);

                        if (_view.CanChooseRtlTcp)
                        {
                            builder.OpenComponent<MudButton>(29);
                            builder.AddComponentParameter(30, "id", rowId + "-change");
                            builder.AddComponentParameter(31, "Size", Size.Small);
                            builder.AddComponentParameter(32, "Variant", Variant.Text);
                            builder.AddComponentParameter(33, "OnClick",
                                EventCallback.Factory.Create<MouseEventArgs>(this, ChooseRtlTcp));
                            builder.AddAttribute(34, "ChildContent", (RenderFragment)(content =>
                                content.AddContent(35, Text["Receiver_Found_rtlusb_Change"].Value)));
                            builder.CloseComponent();
                        }

                        builder.CloseElement();
                    }

                    builder.OpenElement(36, "span");
                    builder.AddAttribute(37, "class", "selrovel-found-port");

                    // The label's for attribute matches the box's id, so clicking the label
                    // focuses the box and screen readers name it.
                    builder.OpenElement(38, "label");
                    builder.AddAttribute(39, "for", rowId + "-port");
                    builder.AddContent(40, Text["Receiver_Found_rtlusb_Port"].Value);
                    builder.CloseElement();
                    builder.AddMarkupContent(41, " ");

                    // The box is a text input with a numeric input mode rather than a number
                    // input, so whatever is typed reaches _ports as typed and StartRtlTcp does all
                    // the checking.
                    builder.OpenElement(42, "input");
                    builder.AddAttribute(43, "id", rowId + "-port");
                    builder.AddAttribute(44, "type", "text");
                    builder.AddAttribute(45, "inputmode", "numeric");
                    builder.AddAttribute(46, "autocomplete", "off");
                    builder.AddAttribute(47, "size", "6");
                    builder.AddAttribute(48, "title", Text["Receiver_Found_rtlusb_PortHelp"].Value);
                    // The box shows the typed text when there is any, and otherwise the offered
                    // port. A render from a new snapshot therefore does not overwrite what the
                    // user typed.
                    builder.AddAttribute(49, "value", PortOf(found));
                    // Each keystroke stores the text unchecked, and validation waits for Start.
                    // The event callback re-renders the component, and PortOf then returns the
                    // stored text.
                    builder.AddAttribute(50, "oninput", EventCallback.Factory.Create<ChangeEventArgs>(this,
                        typed => _ports[found] = typed.Value?.ToString() ?? string.Empty));
                    builder.CloseElement();
                    builder.AddMarkupContent(51, " ");

                    builder.OpenComponent<MudButton>(52);
                    builder.AddComponentParameter(53, "id", rowId + "-add");
                    builder.AddComponentParameter(54, "Size", Size.Small);
                    builder.AddComponentParameter(55, "Variant", Variant.Outlined);
                    builder.AddComponentParameter(56, "aria-label", Text["Receiver_Found_rtlusb_StartThis", described].Value);
                    builder.AddComponentParameter(57, "Disabled", _view.Licence.AnotherReceiverNeedsFull);
                    // Start checks the port in StartRtlTcp before Chosen is called. A refused port
                    // shows an error under the row instead.
                    builder.AddComponentParameter(58, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => StartRtlTcp(found)));
                    builder.AddAttribute(59, "ChildContent", (RenderFragment)(content =>
                        content.AddContent(60, Text["Receiver_Found_rtlusb_Start"].Value)));
                    builder.CloseComponent();

                    builder.CloseElement();

                    // Shown only after a refused start, and only until a later start of the same
                    // dongle succeeds.
                    if (_errors.GetValueOrDefault(found) is { } error)
                    {
                        builder.OpenComponent<MudAlert>(61);
                        builder.AddComponentParameter(62, "id", rowId + "-error");
                        builder.AddComponentParameter(63, "Severity", Severity.Error);
                        builder.AddComponentParameter(64, "Dense", true);
                        builder.AddComponentParameter(65, "Class", "mt-1");
                        builder.AddAttribute(66, "ChildContent", (RenderFragment)(content =>
                            content.AddContent(67, error)));
                        builder.CloseComponent();
                    }

                    builder.CloseElement();
                }
                else
                {
                    builder.OpenElement(68, "div");
                    builder.AddAttribute(69, "id", rowId);
                    builder.AddAttribute(70, "class", "selrovel-found-row");
                    builder.SetKey(found);

                    builder.OpenElement(71, "span");
                    builder.AddContent(72, described);
                    builder.CloseElement();
                    builder.AddMarkupContent(73, " ");

                    builder.OpenComponent<MudButton>(74);
                    builder.AddComponentParameter(75, "id", rowId + "-add");
                    builder.AddComponentParameter(76, "Size", Size.Small);
                    builder.AddComponentParameter(77, "Variant", Variant.Outlined);
                    builder.AddComponentParameter(78, "aria-label", Text["Receiver_Found_AddThis", described].Value);
                    builder.AddComponentParameter(79, "Disabled", _view.Licence.AnotherReceiverNeedsFull);
                    // Other kinds go straight to Chosen, with rtltcp addresses split into host and
                    // port by ToNew.
                    builder.AddComponentParameter(80, "OnClick",
                        EventCallback.Factory.Create<MouseEventArgs>(this, () => Chosen.InvokeAsync(ToNew(found))));
                    builder.AddAttribute(81, "ChildContent", (RenderFragment)(content =>
                        content.AddContent(82, Text[ButtonText].Value)));
                    builder.CloseComponent();

                    builder.CloseElement();
                }
            }

            builder.CloseElement();
        }

        // The survey section waits until receivers have been looked for at least once and no scan
        // is running.
        if (!_view.HasLookedForReceivers || _view.IsFinding)
        {
            return;
        }

        // Explain is given the snapshot's extra conditions, so the rtl_tcp start failure, its
        // runtime need and failed USB starts appear as lines.
        IReadOnlyList<Line> lines = Explain(_view.Survey, Quiet, _view.RtlTcpCannotStart,
            _view.NeedsVisualCppRuntime, _view.UsbFailedToStart);

        // Without Quiet the section is still drawn when there are no lines, so the Again button
        // stays reachable. With Quiet and no lines, nothing is drawn.
        if (lines.Count == 0 && Quiet)
        {
            return;
        }

        // This container is closed at the very end of the method, so every button and alert below,
        // Again included, sits inside it.
        builder.OpenElement(83, "div");
        builder.AddAttribute(84, "id", IdPrefix + "-survey");
        builder.AddAttribute(85, "class", "selrovel-found-survey mb-2");

        foreach (Line line in lines)
        {
            builder.OpenComponent<MudText>(86);
            builder.AddComponentParameter(87, "id", IdPrefix + "-survey-" + line.Kind);
            builder.AddComponentParameter(88, "Typo", Typo.body2);
            builder.AddComponentParameter(89, "Class", "selrovel-receiver-line");
            builder.AddAttribute(90, "ChildContent", (RenderFragment)(content =>
            {
                content.OpenComponent<Linked>(91);
                content.AddComponentParameter(92, "Text", Say(line));
                content.CloseComponent();
            }));
            // Lines are keyed by kind. Explain adds at most one line per survey entry, plus the
            // usb and others lines.
            builder.SetKey(line.Kind);
            builder.CloseComponent();

            // Steps are read from the localizer rather than from the line, so adding _Step1,
            // _Step2 keys for a wording is enough to show a numbered list under it.
            List<string> steps = Steps(line);

            if (steps.Count > 0)
            {
                builder.OpenElement(93, "ol");
                builder.AddAttribute(94, "id", IdPrefix + "-survey-" + line.Kind + "-steps");
                builder.AddAttribute(95, "class", "selrovel-steps");

                foreach (string step in steps)
                {
                    builder.OpenElement(96, "li");
                    builder.OpenComponent<Linked>(97);
                    builder.AddComponentParameter(98, "Text", step);
                    builder.CloseComponent();
                    builder.CloseElement();
                }

                builder.CloseElement();
            }
        }

        // Only the plain _NoDriver keys count here. A kind with a LibraryProblem gets a _NotFound,
        // _NotLoadable or _ServiceNotRunning key from LibraryLine instead, so it does not show
        // this button.
        if (_view.OnWindows && _view.CanOpenFolders && !string.IsNullOrEmpty(_view.LibrariesFolder)
            && lines.Any(line => line.Kind is "airspy" or "airspyhf" or "hackrf"
                && line.Key.EndsWith("_NoDriver", StringComparison.Ordinal)))
        {
            builder.OpenComponent<MudButton>(99);
            builder.AddComponentParameter(100, "id", IdPrefix + "-open-libraries");
            builder.AddComponentParameter(101, "Size", Size.Small);
            builder.AddComponentParameter(102, "Variant", Variant.Outlined);
            builder.AddComponentParameter(103, "Class", "mt-1 mr-2");
            builder.AddComponentParameter(104, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => Control.OpenFolder("libraries")));
            builder.AddAttribute(105, "ChildContent", (RenderFragment)(content =>
                content.AddContent(106, Text["Receiver_Found_OpenLibraries"].Value)));
            builder.CloseComponent();
        }

        // Each of the two kinds gets its own choose button, and its own warning when the file last
        // chosen for it was not taken. LibraryFileOf names the file each kind expects.
        foreach (string kind in new[] { "airspy", "airspyhf" })
        {
            if (_view.OnWindows && _view.CanChooseLibrary
                && lines.Any(line => line.Kind == kind && line.Key.EndsWith("_NoDriver", StringComparison.Ordinal)))
            {
                builder.OpenComponent<MudButton>(107);
                builder.AddComponentParameter(108, "id", IdPrefix + "-choose-" + kind);
                builder.AddComponentParameter(109, "Size", Size.Small);
                builder.AddComponentParameter(110, "Variant", Variant.Outlined);
                builder.AddComponentParameter(111, "Class", "mt-1 mr-2");
                builder.AddComponentParameter(112, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, () => ChooseLibrary(kind)));
                builder.AddAttribute(113, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(114, Text["Receiver_Found_ChooseLibrary", LibraryFileOf(kind)].Value)));
                builder.CloseComponent();
            }

            // LibraryNotChosen is one value for all kinds, so at most one of these warnings, or
            // the sdrplay one below, appears at a time.
            if (_view.LibraryNotChosen is { } notLibrary && notLibrary.Kind == kind)
            {
                builder.OpenComponent<MudAlert>(115);
                builder.AddComponentParameter(116, "id", IdPrefix + "-not-" + kind);
                builder.AddComponentParameter(117, "Severity", Severity.Warning);
                builder.AddComponentParameter(118, "Dense", true);
                builder.AddComponentParameter(119, "Class", "mt-1");
                builder.AddAttribute(120, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(121,
                        Text["Receiver_Found_LibraryNotChosen", notLibrary.FileName, LibraryFileOf(kind)].Value)));
                builder.CloseComponent();
            }
        }

        // Shown only when Explain chose the Visual C++ wording, which needs both rtlTcpCannotStart
        // and needsVisualCpp.
        if (lines.Any(line => line.Key == "Receiver_Survey_rtlusb_CannotStart_VisualCpp"))
        {
            builder.OpenComponent<MudButton>(122);
            builder.AddComponentParameter(123, "id", IdPrefix + "-vcpp");
            builder.AddComponentParameter(124, "Size", Size.Small);
            builder.AddComponentParameter(125, "Variant", Variant.Outlined);
            builder.AddComponentParameter(126, "Class", "mt-1 mr-2");
            builder.AddComponentParameter(127, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, Control.OpenVisualCppDownload));
            builder.AddAttribute(128, "ChildContent", (RenderFragment)(content =>
                content.AddContent(129, Text["Notice_NeedsVisualCpp_Get"].Value)));
            builder.CloseComponent();
        }

        // This warning and the sdrplay wordings go through Here, so Windows can have its own
        // sentences for them.
        if (_view.RtlTcpNotChosen is { } notRtlTcp)
        {
            builder.OpenComponent<MudAlert>(130);
            builder.AddComponentParameter(131, "id", IdPrefix + "-not-rtltcp");
            builder.AddComponentParameter(132, "Severity", Severity.Warning);
            builder.AddComponentParameter(133, "Dense", true);
            builder.AddComponentParameter(134, "Class", "mt-1");
            builder.AddAttribute(135, "ChildContent", (RenderFragment)(content =>
                content.AddContent(136, Text[Here("Receiver_Found_RtlTcpNotChosen"), notRtlTcp].Value)));
            builder.CloseComponent();
        }

        if (_view.LibraryNotChosen is { } notSdrplay && notSdrplay.Kind == "sdrplay")
        {
            builder.OpenComponent<MudAlert>(137);
            builder.AddComponentParameter(138, "id", IdPrefix + "-not-sdrplay");
            builder.AddComponentParameter(139, "Severity", Severity.Warning);
            builder.AddComponentParameter(140, "Dense", true);
            builder.AddComponentParameter(141, "Class", "mt-1");
            builder.AddAttribute(142, "ChildContent", (RenderFragment)(content =>
                content.AddContent(143, Text[Here("Receiver_Found_SdrplayNotChosen"), notSdrplay.FileName].Value)));
            builder.CloseComponent();
        }

        // Unlike the airspy buttons, this one does not require Windows. It appears for a missing,
        // unloadable or driverless sdrplay library.
        if (_view.CanChooseLibrary
            && lines.Any(line => line.Kind == "sdrplay" && line.Key is "Receiver_Survey_sdrplay_NotFound"
                or "Receiver_Survey_sdrplay_NotLoadable" or "Receiver_Survey_sdrplay_NoDriver"))
        {
            builder.OpenComponent<MudButton>(144);
            builder.AddComponentParameter(145, "id", IdPrefix + "-choose-sdrplay");
            builder.AddComponentParameter(146, "Size", Size.Small);
            builder.AddComponentParameter(147, "Variant", Variant.Outlined);
            builder.AddComponentParameter(148, "Class", "mt-1 mr-2");
            builder.AddComponentParameter(149, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, () => ChooseLibrary("sdrplay")));
            builder.AddAttribute(150, "ChildContent", (RenderFragment)(content =>
                content.AddContent(151, Text[Here("Receiver_Found_ChooseSdrplay")].Value)));
            builder.CloseComponent();
        }

        // Starting the service is offered only on Windows, and only when LibraryLine reported the
        // service as not running.
        if (_view.OnWindows && lines.Any(line => line.Key == "Receiver_Survey_sdrplay_ServiceNotRunning"))
        {
            builder.OpenComponent<MudButton>(152);
            builder.AddComponentParameter(153, "id", IdPrefix + "-start-sdrplay-service");
            builder.AddComponentParameter(154, "Size", Size.Small);
            builder.AddComponentParameter(155, "Variant", Variant.Outlined);
            builder.AddComponentParameter(156, "Class", "mt-1 mr-2");
            builder.AddComponentParameter(157, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, Control.StartSdrplayService));
            builder.AddAttribute(158, "ChildContent", (RenderFragment)(content =>
                content.AddContent(159, Text["Notice_StartSdrplayService"].Value)));
            builder.CloseComponent();
        }

        if (_view.RtlTcpChosenGone is { } gone)
        {
            builder.OpenComponent<MudAlert>(160);
            builder.AddComponentParameter(161, "id", IdPrefix + "-rtltcp-gone");
            builder.AddComponentParameter(162, "Severity", Severity.Warning);
            builder.AddComponentParameter(163, "Dense", true);
            builder.AddComponentParameter(164, "Class", "mt-1");
            builder.AddAttribute(165, "ChildContent", (RenderFragment)(content =>
                content.AddContent(166, Text["Receiver_Found_RtlTcpChosenGone", gone].Value)));
            builder.CloseComponent();
        }

        // rtl_tcp counts as missing when the chosen one is gone or when any rtlusb NoDriver
        // wording was picked. The prefix covers NoDriver_One, NoDriver_Many and NoDriverUnknown,
        // but not the CannotStart wordings.
        bool rtlTcpMissing = _view.RtlTcpChosenGone != null
            || lines.Any(line => line.Key.StartsWith("Receiver_Survey_rtlusb_NoDriver", StringComparison.Ordinal));

        // The download is offered only on Windows. While it runs, the progress bar and Cancel
        // replace the button, and a problem is shown under either.
        if (_view.CanDownloadRtlTcp && _view.OnWindows && rtlTcpMissing)
        {
            if (_view.RtlTcpDownloading)
            {
                // Progress is read as a fraction, so 0.456 shows a bar at 45.6 and the text 46.
                // Math.Round rounds halves to even, so 0.125 shows 12.
                double percent = _view.RtlTcpDownloadProgress * 100d;

                builder.OpenElement(167, "div");
                builder.AddAttribute(168, "class", "mt-1");

                builder.OpenComponent<MudProgressLinear>(169);
                builder.AddComponentParameter(170, "id", IdPrefix + "-get-rtltcp-progress");
                builder.AddComponentParameter(171, "Value", percent);
                builder.AddComponentParameter(172, "Color", Color.Primary);
                builder.AddComponentParameter(173, "aria-label", Text["Receiver_Found_GetRtlTcp_Downloading"].Value);
                builder.AddComponentParameter(174, "aria-valuenow",
                    Math.Round(percent).ToString(CultureInfo.InvariantCulture));
                builder.AddComponentParameter(175, "aria-valuemin", "0");
                builder.AddComponentParameter(176, "aria-valuemax", "100");
                builder.CloseComponent();
                builder.AddMarkupContent(177, " ");

                builder.OpenElement(178, "span");
                builder.AddAttribute(179, "class", "selrovel-row-hint");
                builder.AddContent(180, Text["Receiver_Found_GetRtlTcp_Downloading_Percent", Math.Round(percent)].Value);
                builder.CloseElement();
                builder.AddMarkupContent(181, " ");

                builder.OpenComponent<MudButton>(182);
                builder.AddComponentParameter(183, "id", IdPrefix + "-get-rtltcp-cancel");
                builder.AddComponentParameter(184, "Size", Size.Small);
                builder.AddComponentParameter(185, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, Control.CancelRtlTcpDownload));
                builder.AddAttribute(186, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(187, Text["Receiver_Found_GetRtlTcp_Cancel"].Value)));
                builder.CloseComponent();

                builder.CloseElement();
            }
            else
            {
                builder.OpenComponent<MudButton>(188);
                builder.AddComponentParameter(189, "id", IdPrefix + "-get-rtltcp");
                builder.AddComponentParameter(190, "Size", Size.Small);
                builder.AddComponentParameter(191, "Variant", Variant.Filled);
                builder.AddComponentParameter(192, "Color", Color.Primary);
                builder.AddComponentParameter(193, "Class", "mt-1 mr-2");
                builder.AddComponentParameter(194, "StartIcon",
                    "<g><rect fill=\"none\" height=\"24\" width=\"24\"/></g><g><path d=\"M5,20h14v-2H5V20z M19,9h-4V3H9v6H5l7,7L19,9z\"/></g>");
                builder.AddComponentParameter(195, "OnClick",
                    EventCallback.Factory.Create<MouseEventArgs>(this, Control.DownloadRtlTcp));
                // The button text is given the download size in millions of bytes, so 2,500,000
                // bytes reads as 2.5.
                builder.AddAttribute(196, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(197, Text["Receiver_Found_GetRtlTcp", _view.RtlTcpDownloadBytes / 1e6].Value)));
                builder.CloseComponent();
                builder.AddMarkupContent(198, " ");

                builder.OpenElement(199, "div");
                builder.AddAttribute(200, "id", IdPrefix + "-get-rtltcp-hint");
                builder.AddAttribute(201, "class", "selrovel-row-hint");
                builder.OpenComponent<Linked>(202);
                builder.AddComponentParameter(203, "Text", Text["Receiver_Found_GetRtlTcp_Hint"].Value);
                builder.CloseComponent();
                builder.CloseElement();
            }

            // The problem is a resource key that is looked up here, not a message.
            if (_view.RtlTcpDownloadProblem is { } getProblem)
            {
                builder.OpenComponent<MudAlert>(204);
                builder.AddComponentParameter(205, "id", IdPrefix + "-get-rtltcp-error");
                builder.AddComponentParameter(206, "Severity", Severity.Warning);
                builder.AddComponentParameter(207, "Dense", true);
                builder.AddComponentParameter(208, "Class", "mt-1");
                builder.AddAttribute(209, "ChildContent", (RenderFragment)(content =>
                    content.AddContent(210, Text[getProblem].Value)));
                builder.CloseComponent();
            }
        }

        // Choosing an rtl_tcp already on the computer is offered whenever the snapshot allows
        // choosing and rtl_tcp counts as missing, with no Windows check.
        if (_view.CanChooseRtlTcp && rtlTcpMissing)
        {
            builder.OpenComponent<MudButton>(211);
            builder.AddComponentParameter(212, "id", IdPrefix + "-choose-rtltcp");
            builder.AddComponentParameter(213, "Size", Size.Small);
            builder.AddComponentParameter(214, "Variant", Variant.Outlined);
            builder.AddComponentParameter(215, "Class", "mt-1 mr-2");
            builder.AddComponentParameter(216, "OnClick",
                EventCallback.Factory.Create<MouseEventArgs>(this, ChooseRtlTcp));
            builder.AddAttribute(217, "ChildContent", (RenderFragment)(content =>
                content.AddContent(218, Text[Here("Receiver_Found_ChooseRtlTcp")].Value)));
            builder.CloseComponent();
        }

        // Scanning again is offered every time the survey section is drawn.
        builder.OpenComponent<MudButton>(219);
        builder.AddComponentParameter(220, "id", IdPrefix + "-again");
        builder.AddComponentParameter(221, "Size", Size.Small);
        builder.AddComponentParameter(222, "Variant", Variant.Outlined);
        builder.AddComponentParameter(223, "Class", "mt-1");
        builder.AddComponentParameter(224, "OnClick",
            EventCallback.Factory.Create<MouseEventArgs>(this, Control.FindReceivers));
        builder.AddAttribute(225, "ChildContent", (RenderFragment)(content =>
            content.AddContent(226, Text["Receiver_Found_Again"].Value)));
        builder.CloseComponent();

        builder.CloseElement();
    }

    /// <summary>
    /// The port typed for a dongle, or else the one offered to it.
    /// </summary>
    private string PortOf(FoundReceiver found) =>
        _ports.TryGetValue(found, out string? port)
            ? port
            : OfferedPorts(_view.Receivers, _view.Found).GetValueOrDefault(found)
                .ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Adds an rtl_tcp server on the port that the dongle has been offered on,
    /// or the one the user gave - which has to be a real TCP port that is not
    /// already taken.
    /// </summary>
    private void StartRtlTcp(FoundReceiver found)
    {
        // The taken ports are worked out afresh at each press, from the current snapshot.
        HashSet<int> taken = PortsInUse(_view.Receivers, _view.Found);

        // NumberStyles.None accepts digits only, so after trimming "1234" parses while "+1234",
        // "1,234" and "12 34" do not. A value outside 1024 to 65535 also counts as unparsed, so
        // "80" gets the range message rather than the taken one.
        bool parsed = int.TryParse(PortOf(found).Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int port)
            && port is >= LowestPort and <= 65535;

        if (!parsed || taken.Contains(port))
        {
            // The free port suggested in the message is searched from FirstRtlTcpPort the same way
            // OfferedPorts does, but without the other dongles' offers. With 1234 and 1235 taken,
            // typing "1234" gives PortUsed with 1234 and 1236.
            int next = FirstRtlTcpPort;

            while (taken.Contains(next))
            {
                next++;
            }

            _errors[found] = parsed
                ? Text["Receiver_Found_Error_PortUsed", port, next]
                : Text["Receiver_Found_Error_Port", LowestPort, next];

            return;
        }

        // A good port clears any earlier error before the receiver goes to Chosen with kind
        // rtlusb, the dongle's address and the port.
        _errors.Remove(found);
        Chosen.InvokeAsync(new NewReceiver("rtlusb", found.Address, port));
    }

    /// <summary>
    /// The line as it is said: with its NameKey's word and Count, or with its details.
    /// </summary>
    private string Say(Line line)
    {
        // With a NameKey, the sentence gets the receiver's name, already localized, as its first
        // argument and Count as its second.
        if (line.NameKey is { } nameKey)
        {
            return Text[Here(line.Key), Text[nameKey].Value, line.Count];
        }

        // Otherwise the details are passed as one or two arguments, and a line with neither uses
        // its sentence as it stands. Detail2 is read only when Detail is set.
        return line.Detail is { } detail
            ? line.Detail2 is { } second ? Text[Here(line.Key), detail, second] : Text[Here(line.Key), detail]
            : Text[Here(line.Key)];
    }

    /// <summary>
    /// What to do about a line - the steps keyed <c>Key_Step1</c>, <c>Key_Step2</c>, ...,
    /// in order, stopping at the first that is missing. Each is given the libraries folder.
    /// </summary>
    private List<string> Steps(Line line)
    {
        List<string> steps = [];
        string key = Here(line.Key);

        // The loop has no upper bound and ends at the first step key the localizer lacks. With
        // _Step1 and _Step2 present and _Step3 absent, two steps are returned.
        for (int number = 1; ; number++)
        {
            // The base key comes from Here, so on Windows a _Windows wording has its own
            // _Windows_Step keys. Every step is formatted with the libraries folder, or with an
            // empty string when the snapshot has none.
            LocalizedString step = Text[key + "_Step" + number, _view.LibrariesFolder ?? string.Empty];

            if (step is null || step.ResourceNotFound)
            {
                break;
            }

            steps.Add(step.Value);
        }

        return steps;
    }

    /// <summary>
    /// The key to say a line by: on Windows, its <c>_Windows</c> wording where there is one.
    /// </summary>
    private string Here(string key) =>
        _view.OnWindows && !Text[key + "_Windows"].ResourceNotFound ? key + "_Windows" : key;

    /// <summary>Ask where on this computer rtl_tcp is.</summary>
    private void ChooseRtlTcp() =>
        Control.ChooseRtlTcp(Text[Here("Receiver_ChooseRtlTcp_Title")]);

    /// <summary>
    /// Ask where on this computer the library that a kind of receiver needs is, titled
    /// for the kind of receiver it is for.
    /// </summary>
    private void ChooseLibrary(string kind) =>
        Control.ChooseLibrary(kind, kind switch
        {
            "sdrplay" => Text[Here("Receiver_ChooseSdrplay_Title")],
            _ => Text["Receiver_ChooseLibrary_Title", LibraryFileOf(kind)],
        });

    /// <summary>
    /// The library file a kind of receiver needs.
    /// </summary>
    private static string LibraryFileOf(string kind) => kind switch
    {
        "airspyhf" => "airspyhf.dll",
        _ => "airspy.dll",
    };

    /// <summary>
    /// Gives the text a found receiver is listed under, which is also used in its button's
    /// accessible label. A dongle whose address is "#" followed by a number is counted from one, so
    /// "#0" reads as number 1. Anything else uses its kind's own wording with the address, or its
    /// name and address when that kind has no wording.
    /// </summary>
    private string Describe(FoundReceiver found)
    {
        if (found.Kind == "rtlusb" &&
            found.Address.StartsWith('#') &&
            int.TryParse(found.Address.AsSpan(1), NumberStyles.None, CultureInfo.InvariantCulture, out int number))
        {
            return Text["Receiver_Found_rtlusb_Numbered", number + 1];
        }

        LocalizedString given = Text["Receiver_Found_" + found.Kind, found.Address];

        return given.ResourceNotFound ? found.Name + " " + found.Address : given.Value;
    }

    /// <summary>
    /// InvokeAsync runs the snapshot swap and the render request on the component's dispatcher,
    /// whatever thread raises Changed.
    /// </summary>
    private void OnScannerChanged() => InvokeAsync(() =>
    {
        _view = Scanner.Current;
        StateHasChanged();
    });

    /// <summary>What the survey found about one kind of receiver, ready to be said in any language.</summary>
    /// <param name="Kind">
    /// The receivers the line is about: the driver that provides them.
    /// </param>
    /// <param name="Key">The key of the Receiver_Survey sentence.</param>
    /// <param name="NameKey">
    /// The key of a word to be named in the sentence - a receiver's name in Count_One or
    /// Count_Many.
    /// </param>
    /// <param name="Count">How many there are to be named, where a sentence is named for that.</param>
    /// <param name="Detail">A detail of the receiver the line is about - where its driver is.</param>
    /// <param name="Detail2">A second detail - what it said when it was asked, when it failed.</param>
    public sealed record Line(
        string Kind,
        string Key,
        string? NameKey = null,
        int Count = 0,
        string? Detail = null,
        string? Detail2 = null);
}
