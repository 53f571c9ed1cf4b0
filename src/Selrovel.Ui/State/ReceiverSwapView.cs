namespace Selrovel.Ui.State;

/// <summary>A ready-but-unapplied switch to a different receiver, for the dialog.</summary>
public sealed record ReceiverSwapView(int ReceiverIndex, string Asked, string Opened);
