using Selrovel.Licensing;

namespace Selrovel.Ui.State;

/// <summary>
/// What the page needs to know about the licence — plain, because <i>why</i> it came out the way it
/// did is the whole point of the screen, and that needs the strings the page already has rather than
/// an index into them.
/// </summary>
public sealed record LicenceView(
    Edition Edition,
    Standing Standing,
    string Version,
    string? Name = null,
    string? Email = null,
    DateOnly? Issued = null,
    DateOnly? UpdatesUntil = null,
    string? EntryProblem = null,
    bool AnotherReceiverNeedsFull = false,
    int ReceiversLeftOut = 0)
{
    /// <summary>The AGPL Lite view — no file, no file that works, or no <c>HOME</c>.</summary>
    public static LicenceView Lite { get; } = new(Edition.Lite, Standing.Lite, Version: "?");

    /// <summary>
    /// Whether this edition gets <paramref name="feature"/> — through the same <see cref="Entitlements"/>
    /// table the server uses, so the menu and the route cannot disagree.
    /// </summary>
    public bool Allows(Feature feature) => Entitlements.Allows(Edition, feature);

    /// <summary>
    /// The last whole month of releases this licence still produces updates for — a <c>2026.3</c>
    /// release with <c>updates-until=2027-04-28</c> still gets exactly that file — so the expiry check against
    /// a release is a month comparison, the way <c>selrovel-guard</c> does it (DECISIONS.md #47):
    /// <c>release-month &lt;= <see cref="CoveredThroughMonth"/></c>, not a date compare against a
    /// made-up first-of-month. <c>null</c> when there is no paid date to read.
    /// </summary>
    public DateOnly? CoveredThroughMonth
        => UpdatesUntil is { } d ? new DateOnly(d.Year, d.Month, 1) : null;

    /// <summary>The month this build was released in, off its version string — see <see cref="ReleaseMonth"/>.</summary>
    public DateOnly? ReleaseMonth => Licensing.ReleaseMonth.Of(Version);
}
