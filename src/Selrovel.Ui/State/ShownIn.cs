namespace Selrovel.Ui.State;

/// <summary>Where a control is shown. See also: [MenuButton](../Components/MenuButton.razor), [ThemeButton](../Components/ThemeButton.razor), [MainLayout](MainLayout.razor).</summary>
public sealed class ShownIn
{
    /// <summary>Whether it is shown in the window.</summary>
    public bool Window { get; set; }
}
