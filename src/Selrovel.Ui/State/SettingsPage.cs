namespace Selrovel.Ui.State;

/// <summary>One page of the settings. See also: [SettingsNav](SettingsNav.cs).</summary>
/// <param name="Id">How the URL names the page, and how the panel knows to draw it.</param>
/// <param name="Icon">Its glyph in the rail.</param>
public sealed record SettingsPage(string Id, string Icon)
{
    /// <summary>The localization key of its caption.</summary>
    public string TitleKey => "Settings_Page_" + Id;
}
