namespace Selrovel.Ui.Resources;

/// <summary>
/// Marker type for the UI's string resources, used as the type argument of the injected
/// <c>IStringLocalizer&lt;UiText&gt;</c>.
/// </summary>
public sealed class UiText;
