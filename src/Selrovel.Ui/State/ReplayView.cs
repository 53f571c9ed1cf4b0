using System;

namespace Selrovel.Ui.State;

/// <summary>
/// What the player is replaying right now.
/// </summary>
/// <param name="Path">The file being played.</param>
/// <param name="FrequencyHz">Center frequency.</param>
/// <param name="Name">Channel preset name.</param>
/// <param name="StartedAt">Recording's start time.</param>
/// <param name="Position">How far in.</param>
/// <param name="Length">Total length.</param>
/// <param name="Queued">Files behind this one.</param>
public sealed record ReplayView(
    string Path,
    long FrequencyHz,
    string Name,
    DateTimeOffset StartedAt,
    TimeSpan Position,
    TimeSpan Length,
    int Queued);
