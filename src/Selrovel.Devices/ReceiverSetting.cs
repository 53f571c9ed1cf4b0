namespace Selrovel.Devices;

/// <summary>The presentation a settable parameter asks for.</summary>
public enum ReceiverSettingKind
{
    /// <summary>On or off. A radio's bias tee and RTL AGC, a dongle's notch and LNA.</summary>
    Switch,

    /// <summary>One of a set of discrete values the device quantises to anyway. A Linux kernel's sixteen LNA stages.</summary>
    Choice,

    /// <summary>Discrete values the device steps through in place: fewer are taken, but only ever these.</summary>
    Steps,

    /// <summary>A continuous range. An RTL tuner gain of 49.6 dB, 1.0 to 51.2 in 0.1 steps.</summary>
    Range,
}

/// <summary>
/// The groups a receiver's settings are bucketed by. An id nobody declared lands in <see cref="Other"/>.
/// </summary>
public static class ReceiverSettingGroups
{
    /// <summary>Every group once, in the order they are drawn.</summary>
    public static readonly IReadOnlyList<string> All = [Gain, Frequency, Antenna, Other];

    /// <summary>Tuner gain, AGC and the RF stages behind them.</summary>
    public const string Gain = "gain";
    /// <summary>Frequency correction, the spike's offset, direct sampling.</summary>
    public const string Frequency = "frequency";
    /// <summary>Bias tee, antenna ports and notch filters.</summary>
    public const string Antenna = "antenna";
    /// <summary>What is declared with no particular heading.</summary>
    public const string Other = "other";

    /// <summary>
    /// Lookups are ordinal, so ids match exactly, case included: "BiasTee" is not "biasTee" and
    /// falls to Other.
    /// </summary>
    static readonly Dictionary<string, string> ById = new(StringComparer.Ordinal)
    {
        ["gain"] = Gain,
        ["tunerAgc"] = Gain, ["rtlAgc"] = Gain,
        ["overloadProtection"] = Gain,
        ["lnaState"] = Gain, ["lnaGain"] = Gain,
        ["rfAmp"] = Gain, ["hfLna"] = Gain,

        ["ppm"] = Frequency, ["frequencyOffset"] = Frequency,
        ["directSampling"] = Frequency, ["retune"] = Frequency,

        ["biasTee"] = Antenna, ["antenna"] = Antenna,
        ["rfNotch"] = Antenna, ["dabNotch"] = Antenna,
    };

    /// <summary>The group a setting is drawn under — <see cref="Other"/> for one nobody declared.</summary>
    public static string Of(string settingId)
    {
        ArgumentNullException.ThrowIfNull(settingId);
        return ById.GetValueOrDefault(settingId, Other);
    }
}

/// <summary>
/// One parameter a device offers: its identity, what values it takes, and where it sits now.
/// </summary>
public sealed record ReceiverSetting
{
    /// <summary>What a settable parameter is called, and is: the tuner's gain, the radio's bias tee.</summary>
    /// <param name="id">The command's name, on the wire and in code alike.</param>
    /// <param name="kind">How the parameter is presented.</param>
    private ReceiverSetting(string id, ReceiverSettingKind kind)
    {
        // Blank and whitespace-only ids are refused, since Id is the key that Group looks up.
        if (string.IsNullOrWhiteSpace(id))
            throw new ArgumentException("A setting needs an id.", nameof(id));
        Id = id;
        Kind = kind;
    }

    /// <summary>The command's name, on the wire and in code alike.</summary>
    public string Id { get; }

    /// <summary>How the parameter is presented.</summary>
    public ReceiverSettingKind Kind { get; }

    /// <summary>The values a list-valued parameter takes.</summary>
    public IReadOnlyList<double> Values { get; private init; } = [];

    /// <summary>The least a range takes; for a list, its least value.</summary>
    public double Min { get; private init; }

    /// <summary>The greatest a range takes; for a list, its greatest value.</summary>
    public double Max { get; private init; }

    /// <summary>A range's grid spacing: a value is the minimum plus a whole number of these steps.</summary>
    public double Step { get; private init; }

    /// <summary>Where the setting starts.</summary>
    public double Default { get; private init; }

    /// <summary>Written after the value, when there is one: the dB on a gain, empty on a switch.</summary>
    public string Unit { get; private init; } = "";

    /// <summary>
    /// A parameter whose change must be confirmed.
    /// </summary>
    public bool NeedsConfirmation { get; init; }

    /// <summary>
    /// A parameter that is an engineer's, no listener's.
    /// </summary>
    public bool IsAdvanced { get; init; }

    /// <summary>
    /// The heading the parameter is drawn under, <see cref="ReceiverSettingGroups.Gain"/> and such — derived
    /// from the <see cref="Id"/>, <see cref="ReceiverSettingGroups.Other"/> for one nobody declared.
    /// </summary>
    public string Group => ReceiverSettingGroups.Of(Id);

    /// <summary>The gain steps in dB, when the device reports them.</summary>
    public IReadOnlyList<double>? StepsDb { get; init; }

    /// <summary>The id of the setting that disables this one, when there is one.</summary>
    public string? DisabledBy { get; init; }

    /// <summary>A switch's two states: off and on, with off (<c>0</c>) as its default.</summary>
    /// <param name="id">The parameter's name.</param>
    /// <param name="defaultValue">Where the switch starts; off unless asked otherwise.</param>
    public static ReceiverSetting Switch(string id, bool defaultValue = false) => new(id, ReceiverSettingKind.Switch)
    {
        Values = [0, 1],
        Min = 0,
        Max = 1,
        Step = 1,
        Default = defaultValue ? 1 : 0,
    };

    /// <summary>Discrete values: a Linux kernel's sixteen LNA stages. The default must be one of them.</summary>
    /// <param name="id">The parameter's name.</param>
    /// <param name="values">The values the device quantises to.</param>
    /// <param name="defaultValue">Where the setting starts; one of the values.</param>
    /// <param name="unit">Written after the value, when there is one.</param>
    public static ReceiverSetting Choice(string id, IReadOnlyList<double> values, double defaultValue, string unit = "")
    {
        ArgumentNullException.ThrowIfNull(values);
        // Contains compares doubles exactly, so the default must equal a listed value, not merely
        // round to it. Duplicate values are accepted.
        if (values.Count == 0 || !values.Contains(defaultValue))
            throw new ArgumentException("A choice needs values, and its default must be one of them.", nameof(values));
        // The values are copied, so later changes to the caller's list do not reach the setting.
        // Step stays 0 because only a range reads it.
        return new(id, ReceiverSettingKind.Choice)
        {
            Values = [.. values],
            Min = values.Min(),
            Max = values.Max(),
            Default = defaultValue,
            Unit = unit,
        };
    }

    /// <summary>Discrete values the device steps through. Only these are taken.</summary>
    /// <param name="id">The parameter's name.</param>
    /// <param name="values">The steps; ascending.</param>
    /// <param name="defaultValue">Where the setting starts; one of the steps.</param>
    /// <param name="unit">Written after the value, when there is one.</param>
    public static ReceiverSetting Steps(string id, IReadOnlyList<double> values, double defaultValue, string unit = "")
    {
        ArgumentNullException.ThrowIfNull(values);
        // Each neighbouring pair must strictly rise, so a repeated step such as 10, 10 is refused.
        // A single value passes because Zip yields no pairs.
        if (values.Count == 0 || !values.Contains(defaultValue)
            || values.Zip(values.Skip(1)).Any(pair => pair.Second <= pair.First))
            throw new ArgumentException("Steps must be a non-empty ascending table, and the default one of its steps.", nameof(values));
        // The table is ascending, so its ends are Min and Max without a scan.
        return new(id, ReceiverSettingKind.Steps)
        {
            Values = [.. values],
            Min = values[0],
            Max = values[^1],
            Default = defaultValue,
            Unit = unit,
        };
    }

    /// <summary>A continuous parameter: the tuner gain, 1 to 50 dB in 0.1 steps. It takes only values
    /// the minimum plus whole steps comes to; <see cref="Nearest"/> finds the nearest of those.</summary>
    /// <param name="id">The parameter's name.</param>
    /// <param name="min">The least it takes.</param>
    /// <param name="max">The greatest it takes.</param>
    /// <param name="step">The grid's spacing.</param>
    /// <param name="defaultValue">Where the setting starts; on the grid.</param>
    /// <param name="unit">Written after the value, when there is one.</param>
    public static ReceiverSetting Range(string id, double min, double max, double step, double defaultValue, string unit = "")
    {
        // The instance is built before validation because IsValid reads Min, Max and Step from it.
        var setting = new ReceiverSetting(id, ReceiverSettingKind.Range)
        {
            Min = min,
            Max = max,
            Step = step,
            Default = defaultValue,
            Unit = unit,
        };
        // The comparisons are negated so that a NaN bound or step is refused as well.
        if (!(max > min) || !(step > 0) || !setting.IsValid(defaultValue))
            throw new ArgumentException("A range needs max > min, a positive step and a default on its grid.", nameof(min));
        return setting;
    }

    /// <summary>A value this parameter takes: on the grid, inside a range; one of the values otherwise.</summary>
    public bool IsValid(double value) => Kind is ReceiverSettingKind.Range
        ? value >= Min && value <= Max && Math.Abs((value - Min) / Step - Math.Round((value - Min) / Step)) < 1e-9
        : Values.Contains(value);

    /// <summary>The value a request lands on: the nearest grid point inside a range (halves away from zero), the nearest of a list; the default for NaN.</summary>
    public double Nearest(double value)
    {
        // NaN is handled first because Clamp would return NaN and every list distance would be
        // NaN.
        if (double.IsNaN(value))
            return Default;
        if (Kind is ReceiverSettingKind.Range)
        {
            // Clamping first means the rounding only ever sees offsets between Min and Max.
            double clamped = Math.Clamp(value, Min, Max);
            // A rounded-up step that passes Max falls back to Max when Max is on the grid, else to
            // the step below. For 0 to 1 in 0.4 steps, a request of 1 rounds to step 3, which is
            // 1.2, and lands on 0.8. With a step of 0.5,
            // 1.25 rounds to step 3 and gives 1.5.
            double steps = Math.Round((clamped - Min) / Step, MidpointRounding.AwayFromZero);
            double landed = Min + steps * Step;
            return landed <= Max ? landed : IsValid(Max) ? Max : Min + (steps - 1) * Step;
        }
        // Values is never empty here, because every factory other than Range fills it. On a tie
        // MinBy keeps the earlier entry, so 5 between a listed 4 and 6 gives whichever comes
        // first.
        return Values.MinBy(candidate => Math.Abs(candidate - value));
    }
}
