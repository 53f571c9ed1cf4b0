namespace Selrovel.Ui.State;

/// <summary>
/// What the calls list shows about a call: who called whom on which system and slot,
/// whether it is encrypted or has ended, and the optional location, text, link and
/// grant details that go with it.
/// </summary>
public sealed record DigitalCallView(
    int System,
    int Slot,
    bool Group,
    int Destination,
    int Source,
    bool Encrypted,
    bool Ended,
    string Alias)
{
    /// <summary>
    /// These optional details are nullable, so a value not received stays null instead of showing
    /// as zero.
    /// </summary>
    public int? Algorithm { get; init; }
    public string DestinationText { get; init; }
    public string SourceText { get; init; }
    public string Via { get; init; }
    public string Towards { get; init; }
    public int? Mcc { get; init; }
    public int? Mnc { get; init; }
    public double? CarrierMhz { get; init; }
    public int? TrunkNet { get; init; }
    public int? TrunkSite { get; init; }
    /// <summary>
    /// A nullable bool here, so an unknown grant kind is kept apart from an explicit false.
    /// </summary>
    public bool? GrantGroup { get; init; }
    public int? GrantTarget { get; init; }
    public int? GrantSource { get; init; }
    public int? GrantChannel { get; init; }
    public int? GrantSlot { get; init; }
}
