namespace Selrovel.App;

/// <summary>
/// A named set of channels and the sources of RF they come from, as one value.
/// </summary>
public sealed record Region(
    string Id,
    IReadOnlyList<Selrovel.Engine.ScanChannel> Channels,
    IReadOnlyList<string> Sources);
