namespace Selrovel.Ui.State;

/// <summary>A saved channel, as the list shows it: just the facts, no behaviour.</summary>
public sealed record SavedChannelView(
    long FrequencyHz,
    string Name,
    int BandwidthHz,
    string Modulation,
    IReadOnlyList<string> Tags)
{
    /// <summary>Whether the frequency is also one the receiver has swept.</summary>
    public bool IsScanned { get; init; }

    /// <summary>
    /// Tags are compared by content and in order, so the same tags in another order make the
    /// channels unequal.
    /// </summary>
    public bool Equals(SavedChannelView? other)
        => other is not null
            && FrequencyHz == other.FrequencyHz
            && Name == other.Name
            && BandwidthHz == other.BandwidthHz
            && Modulation == other.Modulation
            && IsScanned == other.IsScanned
            && Tags.SequenceEqual(other.Tags);

    /// <summary>
    /// Tags are left out of the hash, which stays consistent with Equals.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(FrequencyHz, Name, BandwidthHz, Modulation, IsScanned);
}
