namespace Selrovel.Ui.State;

/// <summary>A receiver kind's library file that was not chosen.</summary>
public sealed record LibraryNotChosen(string Kind, string FileName);
