namespace Selrovel.Ui.State;

/// <summary>A saved profile, as the profiles list's markup shows it.</summary>
/// <param name="Name">The name it's saved under.</param>
/// <param name="IsActive">Whether it's the active profile right now.</param>
public sealed record ProfileView(string Name, bool IsActive);
