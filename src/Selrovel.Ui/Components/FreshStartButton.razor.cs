using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using MudBlazor;
using Selrovel.Ui.Resources;
using Selrovel.Ui.State;
namespace Selrovel.Ui.Components;

/// <summary>
/// Button on the scanner screen that asks for confirmation before
/// starting a fresh list.
/// </summary>
public partial class FreshStartButton : ComponentBase
{
    [Inject] private IScannerControl Control { get; set; } = default!;
    [Inject] private IStringLocalizer<UiText> Text { get; set; } = default!;

    [Parameter, EditorRequired] public string Id { get; set; } = "fresh-start";

    /// <summary>
    /// While true the confirmation notice replaces the button; Yes and Cancel both clear it, so the
    /// button returns after either choice.
    /// </summary>
    private bool _asking;

    private void Start()
    {
        // Cleared before the call so the notice closes even if StartFreshList throws.
        _asking = false;
        Control.StartFreshList();
    }
}
