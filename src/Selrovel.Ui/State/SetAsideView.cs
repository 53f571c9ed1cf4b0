namespace Selrovel.Ui.State;

/// <summary>
/// A frequency set aside on a receiver: where, under which name and band, since when and why.
/// </summary>
public sealed record SetAsideView(long FrequencyHz, string Name, string Band, int ReceiverIndex, DateTimeOffset Since, string Reason)
{
    /// <summary>
    /// Left out of the constructor, so it stays 0 unless an initializer sets it.
    /// </summary>
    public long SpacingHz { get; init; }
}
