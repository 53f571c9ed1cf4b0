using System.Globalization;

namespace Selrovel.Recording;

/// <summary>
/// What a recording is, as Vorbis comments — the same tag a player reads for its title, so a copy
/// opened on a phone is named and placed like any other. Reading belongs here rather than in the
/// library: the recorder is what decides these names.
/// </summary>
public static class RecordingTags
{
    /// <summary>Vorbis comment names. Comments are case-insensitive, so a reader matches without caring how a file was tagged.</summary>
    public const string Title = "TITLE";
    /// <summary>
    /// Written only when there is a station name, from the same value as NAME.
    /// </summary>
    public const string Artist = "ARTIST";
    public const string Date = "DATE";
    /// <summary>
    /// Every field of this program's own shares this prefix, so none collides with a standard
    /// comment name.
    /// </summary>
    public const string Prefix = "SELROVEL_";
    public const string StartedAt = Prefix + "STARTED_AT";
    public const string FrequencyHz = Prefix + "FREQUENCY_HZ";
    public const string Name = Prefix + "NAME";
    public const string Band = Prefix + "BAND";
    public const string Modulation = Prefix + "MODULATION";
    public const string BandwidthHz = Prefix + "BANDWIDTH_HZ";
    public const string Receiver = Prefix + "RECEIVER";
    public const string ReceiverName = Prefix + "RECEIVER_NAME";
    public const string CtcssHz = Prefix + "CTCSS_HZ";
    public const string Dcs = Prefix + "DCS";
    public const string App = Prefix + "APP";

    /// <summary>What a recording is called: its station when there is one, always its frequency.</summary>
    public static string TitleOf(RecordingInfo info)
    {
        ArgumentNullException.ThrowIfNull(info);
        // Decimal division keeps the digits exact: 145500000 Hz shows as "145.5000 MHz". Four
        // places are 100 Hz steps, and finer values round.
        var frequency = string.Create(CultureInfo.InvariantCulture, $"{info.FrequencyHz / 1_000_000m:0.0000} MHz");
        return string.IsNullOrWhiteSpace(info.Name) ? frequency : $"{info.Name.Trim()} · {frequency}";
    }

    /// <summary>
    /// Every value in invariant culture, because a tag written here is read anywhere — by this
    /// program, by a player, by another program on another machine.
    /// </summary>
    public static void Write(IDictionary<string, string> fields, RecordingInfo info)
    {
        ArgumentNullException.ThrowIfNull(fields);
        ArgumentNullException.ThrowIfNull(info);

        fields[Title] = TitleOf(info);
        // Only seconds and offset are kept. 14:05:09 at +02:00 ends in "T14:05:09+02:00", and any
        // fraction of a second is lost on the way back.
        fields[Date] = info.StartedAt.ToString("yyyy-MM-dd'T'HH:mm:ssK", CultureInfo.InvariantCulture);
        if (!string.IsNullOrWhiteSpace(info.Name))
        {
            fields[Artist] = info.Name.Trim();
            fields[Name] = info.Name.Trim();
        }
        // This is the same text as DATE, so the two always agree.
        fields[StartedAt] = fields[Date];
        fields[FrequencyHz] = info.FrequencyHz.ToString(CultureInfo.InvariantCulture);
        // Band is written even when empty, unlike the optional fields that follow.
        fields[Band] = info.Band;
        if (info.Modulation?.Length > 0) fields[Modulation] = info.Modulation;
        if (info.BandwidthHz > 0) fields[BandwidthHz] = info.BandwidthHz.ToString(CultureInfo.InvariantCulture);
        // Stored one-based: receiver 0 is tagged "1", and Read subtracts the one again.
        fields[Receiver] = (info.Receiver + 1).ToString(CultureInfo.InvariantCulture);
        if (info.ReceiverName.Length > 0) fields[ReceiverName] = info.ReceiverName;
        // One decimal place: 88.5 stays "88.5", and 100 becomes "100.0".
        if (info.CtcssHz is { } ctcss) fields[CtcssHz] = ctcss.ToString("0.0", CultureInfo.InvariantCulture);
        // Padded to three digits: 23 is written "023", which NumberStyles.None in Read parses back
        // to 23.
        if (info.DcsCode is { } dcs) fields[Dcs] = dcs.ToString("000", CultureInfo.InvariantCulture);

        // The version a file was written by.
        fields[App] = "SelrovelSDR " + (typeof(RecordingTags).Assembly.GetName().Version?.ToString(3) ?? "0");
    }

    /// <summary>What a file records, or null for one that carries none.</summary>
    public static RecordingInfo? Read(IEnumerable<KeyValuePair<string, string>> fields)
    {
        ArgumentNullException.ThrowIfNull(fields);
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Keys match in any case. When a name repeats in another case, the last value wins.
        foreach (var (key, value) in fields) map[key] = value;

        // Only start time and frequency are required, and without either the file has no info of
        // its own. NumberStyles.None also rejects a sign or spaces in the frequency.
        if (!map.TryGetValue(StartedAt, out var started) ||
            !DateTimeOffset.TryParse(started, CultureInfo.InvariantCulture, DateTimeStyles.None, out var when) ||
            !map.TryGetValue(FrequencyHz, out var frequency) ||
            !long.TryParse(frequency, NumberStyles.None, CultureInfo.InvariantCulture, out var hertz))
        {
            return null;
        }

        var bandwidth = int.TryParse(map.GetValueOrDefault(BandwidthHz), NumberStyles.None, CultureInfo.InvariantCulture, out var width) ? width : 0;
        // A missing, malformed or zero receiver all read as receiver 0.
        var ordinal = int.TryParse(map.GetValueOrDefault(Receiver), NumberStyles.None, CultureInfo.InvariantCulture, out var o) && o > 0 ? o - 1 : 0;

        return new RecordingInfo(when, hertz, map.GetValueOrDefault(Name), map.GetValueOrDefault(Band) ?? string.Empty)
        {
            Modulation = map.GetValueOrDefault(Modulation) ?? string.Empty,
            BandwidthHz = bandwidth,
            Receiver = ordinal,
            ReceiverName = map.GetValueOrDefault(ReceiverName) ?? string.Empty,
            CtcssHz = double.TryParse(map.GetValueOrDefault(CtcssHz), NumberStyles.Float, CultureInfo.InvariantCulture, out var tone) ? tone : null,
            DcsCode = int.TryParse(map.GetValueOrDefault(Dcs), NumberStyles.None, CultureInfo.InvariantCulture, out var code) ? code : null,
        };
    }
}

/// <summary>The recorded facts of a file: what it is, how long it runs, and whether they are its own.</summary>
public sealed record RecordingFacts(RecordingInfo Info, TimeSpan Duration, long Bytes, bool FromTags);
