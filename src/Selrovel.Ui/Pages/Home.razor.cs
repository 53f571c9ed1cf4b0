/*
 * Blazor page routed at the site root, holding references to child components, open, copied and
 * failed flags for panels, dialogs and a report, and range, locking and bulk unlock or unmute
 * state.
 */
using Selrovel.Ui.Components;
using Microsoft.AspNetCore.Components;
using Microsoft.JSInterop;
#nullable enable
namespace Selrovel.Ui.Pages;
[Route("/")]
public partial class Home : ComponentBase, IDisposable
{
    private RecordingSettingsForm? _recordingForm;
    private SidePanel? _settings;
    private SidePanel? _help;
    private bool _settingsOpen;
    private bool _reportCopied;
    private bool _reportOpen;
    private bool _reportCopyFailed;
    private bool _helpOpen;
    private string? _glossaryFrom = null;
    private string? _wordToShow;
    private ReceiverPanel? _receivers;
    private (bool Now, string Status)? _recordingToOpen;
    private IqDialog? _iqDialog;
    /// <summary>
    /// Starts as a no-op delegate, so calling it before another opener is assigned does nothing
    /// instead of failing on null.
    /// </summary>
    private Action<long?, string> _iqOpener = (_, _) => { };
    private (int? Index, bool Latch)? _receiverToShow;
    private IJSObjectReference? _tooltips;
    private bool _unlockingAll;
    private const string EveryProtocol = "*";
    /// <summary>
    /// Starts at the shared "*" constant rather than a named protocol.
    /// </summary>
    private string _lockingProtocol = EveryProtocol;
    private bool _customRange;
    /// <summary>
    /// Range bounds start empty rather than null.
    /// </summary>
    private string _rangeFrom = "";
    private string _rangeTo = "";
    private bool _unmutingAll;
    public const int SetAsideRowsDrawn = 200;
}
