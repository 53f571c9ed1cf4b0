namespace Selrovel.Ui.State;

/// <summary>Asks the listener's settings page to open. See also: [MainLayout](MainLayout.razor), [MenuButton](../Components/MenuButton.razor), [Home](../Components/Pages/Home.razor).</summary>
public sealed class SettingsGuide
{
    /// <summary>Asking for a page, and optionally the receiver whose settings to show.</summary>
    public event Action<string, int?>? PageAsked;

    /// <summary>Asks for the page to open; receiver is an optional receiver to start from.</summary>
    public void Open(string page, int? receiver = null) => PageAsked?.Invoke(page, receiver);
}
