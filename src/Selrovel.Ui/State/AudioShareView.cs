namespace Selrovel.Ui.State;

/// <summary>
/// What the programme panel's PC audio cog shows: whether the audio is shared over the
/// network, on which port, and what went wrong if anything did.
/// </summary>
public sealed record AudioShareView(bool IsOn, int Port, string Problem = null)
{
    /// <summary>The default port for the shared programme audio.</summary>
    public const int DefaultPort = 7355;

    /// <summary>The default port for the raw audio.</summary>
    public const int DefaultRawPort = 7356;

    /// <summary>The default port for the names.</summary>
    public const int DefaultNamesPort = 7360;
}
