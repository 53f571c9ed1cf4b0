namespace Selrovel.Ui.State;

/// <summary>
/// One part of the listener's switch, with every band in it.
/// </summary>
public sealed record HearPart(string Id, IReadOnlyList<BandView> Bands)
{
    /// <summary>What the switch shows of this part.</summary>
    public HearState State => HearGroups.StateOf(Bands);
}
