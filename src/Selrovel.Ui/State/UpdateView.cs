namespace Selrovel.Ui.State;

/// <summary>
/// What the programme panel's programme-update cog shows: the version running now,
/// where the update has got to, the new version and progress if any, and what went
/// wrong if anything did.
/// </summary>
public sealed record UpdateView(
    string CurrentVersion,
    UpdateStatus Status,
    string NewVersion = null,
    double Progress = 0,
    string Problem = null,
    string Beyond = null);
