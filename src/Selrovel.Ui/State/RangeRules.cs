/*
 * Checks a proposed range and its name, returning the text key of the first rule broken or null
 * when all pass, so check order decides which one key is shown.
 */
using System.Collections.Generic;

namespace Selrovel.Ui.State;

public static class RangeRules
{
    public const int MaxNameLength = 40;
    public const int MaxChannels = 20000;
    public const int MaxBandwidthHz = 250000;

    public static IReadOnlyList<string> Modulations { get; } = new[]
    {
        "NFM", "AM", "WFM", "USB", "LSB", "CW",
    };

    public static string? Problem(string name, RangeView? range, IReadOnlyList<BandView> bands,
        string? replaces, TunableSpan? tunable)
    {
        ArgumentNullException.ThrowIfNull(bands);
        // A null name becomes empty and fails the length check below.
        name = name?.Trim() ?? string.Empty;
        if (name.Length is > MaxNameLength or 0 || name.Contains('\n'))
            return "Range_Error_Name";
        // A band already holding this name blocks it unless that band has a range and the name
        // equals replaces: editing "Air" with replaces "Air" passes.
        if (bands.Any(band => band.Name == name && (band.Range is null || name != replaces)))
            return "Range_Error_NameTaken";
        // StartHz equal to EndHz passes, giving a one-frequency range.
        if (range is null || range.StartHz <= 0 || range.EndHz < range.StartHz)
            return "Range_Error_Order";
        if (range.StepHz <= 0)
            return "Range_Error_Step";
        if (range.BandwidthHz is <= 0 or > MaxBandwidthHz)
            return "Range_Error_Bandwidth";
        if (range.ChannelCount > MaxChannels)
            return "Range_Error_TooMany";
        if (Modulations.Contains(range.Modulation) is false)
            return "Range_Error_Modulation";
        if (tunable is not null
            && (range.StartHz < tunable.MinHz || range.EndHz > tunable.MaxHz))
            return "Range_Error_Tunable";
        return null;
    }
}
