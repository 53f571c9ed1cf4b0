namespace Selrovel.Ui.State;

/// <summary>
/// One receiver the tracker has heard of: which <paramref name="Kind"/> it is, at which <paramref name="Address"/>,
/// and what it calls itself (<paramref name="Name"/>, null when it gave none). A record, compared by value, so
/// repeated reports of the same receiver can be deduplicated.
/// </summary>
public sealed record FoundReceiver(string Kind, string Address, string? Name);
