using System;
using System.Collections.Generic;
using System.Linq;


namespace Selrovel.Engine;

/// <summary>
/// A run of carriers that stand on an evenly spaced plan.
/// </summary>
public sealed record CarrierComb(double SpacingHz, long BaseHz,
    IReadOnlyList<long> Members)
{
    /// <summary>The fewest members a run may have before it is said to exist.</summary>
    public const int FewestMembers = 4;

    /// <summary>The least spacing a run may have.</summary>
    public const double MinSpacingHz = 100_000;

    /// <summary>The widest spacing a run may have.</summary>
    public const double MaxSpacingHz = 20_000_000;

    /// <summary>The least share of the run's bottom-to-top span that its carriers must fill.</summary>
    public const double LeastFill = 0.40;

    /// <summary>The spacing of the run's plan, in hertz.</summary>
    public double SpacingHz { get; init; } = SpacingHz;

    /// <summary>The frequency the run's steps are counted from, in hertz.</summary>
    public long BaseHz { get; init; } = BaseHz;

    /// <summary>The carriers that stand on the plan, the lowest first.</summary>
    public IReadOnlyList<long> Members { get; init; } = Members;

    /// <summary>
    /// The members as a share of the plan's extent, where the plan's extent is counted in
    /// spacings rather than in hertz: six carriers on a 25 kHz plan spanning 150 kHz — six of
    /// seven steps — is 86 per cent.
    /// </summary>
    public double Fill => Members.Count is 0 ? 0
        : Members.Count / (Math.Round((Members[^1] - Members[0]) / SpacingHz) + 1);

    /// <summary>
    /// Whether a frequency stands on this run of carriers. The tolerance sits either side of
    /// the nearest carrier and grows by a thousandth of that carrier's distance from the base,
    /// to at most twice the tolerance given.
    /// </summary>
    public bool Holds(long frequencyHz, double toleranceHz)
    {
        double steps = Math.Round((frequencyHz - BaseHz) / SpacingHz);
        double carrier = BaseHz + steps * SpacingHz;
        // With a 1 kHz tolerance, a carrier 500 kHz from the base allows 1.5 kHz; from 5 MHz out
        // the cap holds it at 2 kHz.
        return Math.Abs(frequencyHz - carrier)
            <= toleranceHz + Math.Min(toleranceHz, 1e-3 * Math.Abs(carrier - BaseHz));
    }

    /// <summary>
    /// The run of carriers the frequencies stand on, or none. Every pair of distinct
    /// frequencies is tried, with the gap between them split into one to twelve steps; a
    /// spacing under <c>MinSpacingHz</c> ends the splitting and one over <c>MaxSpacingHz</c>
    /// is passed over. The frequencies that stand on each plan are gathered, the spacing is
    /// then fitted to them, and a run with too few members or too little fill is dropped. The
    /// run that holds the most carriers wins, and of two of the same size the one with the
    /// wider spacing.
    /// </summary>
    public static CarrierComb? Find(IReadOnlyList<long> frequenciesHz, double toleranceHz)
    {
        ArgumentNullException.ThrowIfNull(frequenciesHz);
        // Duplicates are dropped so a repeated carrier neither counts twice nor makes a zero gap;
        // sorting keeps members lowest first.
        long[] hundredths = [.. frequenciesHz.Distinct().Order()];
        if (hundredths.Length < FewestMembers) { return null; }
        CarrierComb? best = null;
        var members = new List<long>();
        for (int low = 0; low < hundredths.Length; low++)
        {
            for (int high = low + 1; high < hundredths.Length; high++)
            {
                for (int span = 1; span <= 12; span++)
                {
                    double spacing = (double)(hundredths[high] - hundredths[low]) / span;
                    // Spacing only shrinks as span grows, so once it falls below the least, no
                    // later split of this pair can qualify.
                    if (spacing < MinSpacingHz) { break; }
                    // A finer split may still bring the spacing into range, so keep splitting.
                    if (spacing > MaxSpacingHz) { continue; }
                    // Holds rounds to the nearest step on either side, so frequencies below the
                    // base can join too.
                    var run = new CarrierComb(spacing, hundredths[low], []);
                    members.Clear();
                    foreach (long given in hundredths)
                    {
                        if (run.Holds(given, toleranceHz)) { members.Add(given); }
                    }
                    if (members.Count < FewestMembers) { continue; }

                    // Copied because the list is cleared for the next plan while the run keeps its
                    // own array.
                    CarrierComb linedUp = Refit(hundredths[low], spacing, [.. members]);
                    // Fill uses the refitted spacing: four members spread over nine spacings give
                    // 4/10, just enough.
                    if (linedUp.Fill < LeastFill) { continue; }
                    // With equal count and spacing, the run found first is kept.
                    if (best is null || linedUp.Members.Count > best.Members.Count
                        || linedUp.Members.Count == best.Members.Count
                        && linedUp.SpacingHz > best.SpacingHz)
                    {
                        best = linedUp;
                    }
                }
            }
        }
        return best;
    }

    /// <summary>
    /// Least squares, through the base, gives the spacing that best describes where the
    /// members fall; when no member lies a step away from the base the given spacing stands.
    /// </summary>
    private static CarrierComb Refit(long baseHz, double spacing, long[] members)
    {
        double rms = 0, cross = 0;
        foreach (long member in members)
        {
            // Steps are counted with the trial spacing, so the fit changes the spacing but never
            // which step a member sits on.
            double steps = Math.Round((member - baseHz) / spacing);
            rms += steps * steps;
            cross += steps * (member - baseHz);
        }
        // Members at base, base+100.2 kHz and base+200.2 kHz give 500,600/5 = 100,120 Hz; the sum
        // is zero only when every member rounds to step zero.
        return new CarrierComb(rms > 0 ? cross / rms : spacing, baseHz, members);
    }
}
