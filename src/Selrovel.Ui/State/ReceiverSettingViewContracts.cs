/*
 * Immutable records describe receiver settings, bands and tunings for the UI, with hand-written
 * equality so that list properties are compared by their contents rather than by reference.
 */
namespace Selrovel.Ui.State;

public sealed record ReceiverSettingView(string Id, ReceiverSettingViewKind Kind, double Value)
{
    public IReadOnlyList<double> Values { get; init; } = [];
    public double Min { get; init; }
    public double Max { get; init; }
    public double Step { get; init; } = 1;
    public string Unit { get; init; } = string.Empty;
    public bool NeedsConfirmation { get; init; }
    public bool IsAdvanced { get; init; }
    public string Group { get; init; } = "other";
    public bool IsEnabled { get; init; } = true;

    /// <summary>
    /// Values is compared element by element, and doubles use Equals, so two NaN values count as
    /// equal.
    /// </summary>
    public bool Equals(ReceiverSettingView? other) =>
        other is not null
        && Id == other.Id
        && Kind == other.Kind
        && Value.Equals(other.Value)
        && Min.Equals(other.Min)
        && Max.Equals(other.Max)
        && Step.Equals(other.Step)
        && Unit == other.Unit
        && NeedsConfirmation == other.NeedsConfirmation
        && IsAdvanced == other.IsAdvanced
        && Group == other.Group
        && IsEnabled == other.IsEnabled
        && Values.SequenceEqual(other.Values);

    /// <summary>
    /// Only a subset of the fields that Equals compares is hashed, so equal views always share a
    /// hash.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Id, Kind, Value, IsEnabled);
}

public sealed record ReceiverBandView(string Name, long StartHz, long EndHz, int TuningCount);

public sealed record ReceiverTuningView(int Index, long StartHz, long EndHz, IReadOnlyList<string> Bands)
{
    public bool Equals(ReceiverTuningView? other) =>
        other is not null
        && Index == other.Index
        && StartHz == other.StartHz
        && EndHz == other.EndHz
        && Bands.SequenceEqual(other.Bands);

    /// <summary>
    /// Bands.Count is hashed in place of the band contents, since equal lists always have equal
    /// counts.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Index, StartHz, EndHz, Bands.Count);
}
