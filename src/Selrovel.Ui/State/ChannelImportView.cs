namespace Selrovel.Ui.State;

/// <summary>
/// What the page shows after loading a channel file: how many rows were added, how many replaced a
/// channel, and the lines left out for a stated reason.
/// </summary>
public sealed record ChannelImportView(int Added, int Replaced, IReadOnlyList<ChannelImportSkip> Skipped)
{
    /// <summary>
    /// Skipped lines are compared item by item in order, not by list reference, so two loads of the
    /// same file compare equal.
    /// </summary>
    public bool Equals(ChannelImportView? other)
        => other is not null && Added == other.Added && Replaced == other.Replaced && Skipped.SequenceEqual(other.Skipped);

    /// <summary>
    /// Only the count of skipped lines is hashed, which still keeps records that are equal by
    /// SequenceEqual hashing alike.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Added, Replaced, Skipped.Count);
}

/// <summary>One line from a loaded file that did not become a channel.</summary>
/// <param name="Line">The line number in the file, counted from 1.</param>
/// <param name="Text">The line itself.</param>
/// <param name="Problem">Why the line was left out; <c>Channel_Error_*</c> resources.</param>
public sealed record ChannelImportSkip(int Line, string Text, string Problem);
