namespace Selrovel.Ui.State;

/// <summary>
/// What went wrong loading a receiver's library: the kind of trouble, where it looked, the path it found (if any)
/// and the error it got (if any).
/// </summary>
public sealed record LibraryProblem(LibraryTrouble Trouble, string LookedAt, string? Path = null, string? Error = null);
