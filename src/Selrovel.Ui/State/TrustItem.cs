namespace Selrovel.Ui.State;

/// <summary>One item of the checklist. See also: [Audiology](../Components/Audiology.razor), [TrustPanel](../Components/TrustPanel.razor), [TrustState](TrustState.cs).</summary>
/// <param name="Id">Identifies the item.</param>
/// <param name="Text">What the item says.</param>
/// <param name="Tip">Its sentence or two of explanation.</param>
/// <param name="Trouble">Whether the item marks trouble.</param>
/// <param name="Lesser">Whether the item is of lesser weight.</param>
/// <param name="Receiver">The receiver the item is about, if any.</param>
/// <param name="OpensReceivers">Whether the item opens the receivers' controls.</param>
public sealed record TrustItem(
    string Id,
    string Text,
    string Tip,
    bool Trouble = false,
    bool Lesser = false,
    int? Receiver = null,
    bool OpensReceivers = false);
