namespace Selrovel.Ui.State;

/// <summary>
/// The rules for a frequency range taken off the scan.
/// </summary>
public static class ExclusionRules
{
    /// <summary>Most ranges taken off at once.</summary>
    public const int MaxCount = 100;

    /// <returns>
    /// The resource key of what is wrong, or <c>null</c> when the range fits: a positive start not past
    /// the end, nothing already taken off between the same two frequencies, and fewer than a hundred
    /// taken off already.
    /// </returns>
    public static string? Problem(long startHz, long endHz, IReadOnlyList<ExclusionView> existing)
    {
        ArgumentNullException.ThrowIfNull(existing);
        // A start equal to the end is allowed and excludes a single frequency.
        if (startHz <= 0L || endHz < startHz) return "Exclusion_Error_Order";
        // Only an exact repeat is rejected; ranges that overlap an existing one still pass.
        if (existing.Any(exclusion => exclusion.StartHz == startHz && exclusion.EndHz == endHz)) return "Exclusion_Error_Taken";
        // Fullness is checked last, so a repeat reports Taken even when the list is full. With 99
        // ranges, one more is allowed.
        return existing.Count >= MaxCount ? "Exclusion_Error_Full" : null;
    }
}
