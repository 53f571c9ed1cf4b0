using System.Globalization;

using Selrovel.Engine;

namespace Selrovel.Data;

partial class ChannelStore
{
    /// <summary>The value stored under <paramref name="key"/>; null when nothing is stored there.</summary>
    public string? GetSetting(string key) =>
        ReadColumn("SELECT value FROM setting WHERE key = $k", r => r.GetString(0), ("$k", key)).FirstOrDefault();

    /// <summary>Stores <paramref name="value"/> under <paramref name="key"/>, replacing what was there.</summary>
    public void SetSetting(string key, string value) =>
        Execute(
            "INSERT INTO setting (key, value) VALUES ($k, $v) ON CONFLICT(key) DO UPDATE SET value = excluded.value",
            ("$k", key),
            ("$v", value));

    /// <summary>Removes whatever is stored under <paramref name="key"/>; false when nothing was.</summary>
    public bool RemoveSetting(string key) =>
        Execute("DELETE FROM setting WHERE key = $k", ("$k", key)) > 0;

    /// <summary>The number stored under <paramref name="key"/>; null when there is no such number.</summary>
    public double? GetNumber(string key) =>
        double.TryParse(GetSetting(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null;

    /// <summary>Stores <paramref name="value"/> under <paramref name="key"/>, culture-invariant on the way.</summary>
    public void SetNumber(string key, double value) =>
        SetSetting(key, value.ToString("R", CultureInfo.InvariantCulture));

    /// <summary>Saves a range, replacing whatever is stored under its name and keeping its place in the order.</summary>
    public void SaveRange(ScanRange range)
    {
        ArgumentNullException.ThrowIfNull(range);

        Execute(
            """
            INSERT INTO scan_range (name, start_hz, end_hz, step_hz, bandwidth_hz, modulation) VALUES ($n, $s, $e, $st, $b, $m)
            ON CONFLICT (name) DO UPDATE SET start_hz = $s, end_hz = $e, step_hz = $st, bandwidth_hz = $b, modulation = $m
            """,
            ("$n", range.Name),
            ("$s", range.StartHz),
            ("$e", range.EndHz),
            ("$st", range.StepHz),
            ("$b", range.BandwidthHz),
            ("$m", range.Modulation.ToString()));
    }

    /// <summary>Deletes the range stored under <paramref name="name"/>; false when there is none.</summary>
    public bool DeleteRange(string name) =>
        Execute("DELETE FROM scan_range WHERE name = $n", ("$n", name)) > 0;

    /// <summary>Every stored range in the order they were first saved; rows naming an unknown modulation are skipped.</summary>
    public IReadOnlyList<ScanRange> GetRanges()
    {
        var result = new List<ScanRange>();

        result.AddRange(ReadColumn("SELECT name, start_hz, end_hz, step_hz, bandwidth_hz, modulation FROM scan_range ORDER BY position", reader =>
        {
            // TryParse accepts numeric strings such as "42" that name no member; IsDefined rejects
            // those, and the row is skipped.
            if (!Enum.TryParse<Modulation>(reader.GetString(5), out var modulation) || !Enum.IsDefined(modulation))
            {
                return null;
            }

            // A null result marks a skipped row; OfType below filters it out.
            return new ScanRange(reader.GetString(0), reader.GetInt64(1), reader.GetInt64(2), reader.GetInt32(3), reader.GetInt32(4),
                modulation);
        }).OfType<ScanRange>());

        return result;
    }

    /// <summary>Saves an exclusion span; an identical one already stored is left alone.</summary>
    public void SaveExclusion(FrequencySpan span) =>
        Execute(
            "INSERT OR IGNORE INTO scan_exclusion (start_hz, end_hz) VALUES ($s, $e)",
            ("$s", span.StartHz),
            ("$e", span.EndHz));

    /// <summary>Deletes the exact stored exclusion span; false when there is none.</summary>
    public bool DeleteExclusion(FrequencySpan span) =>
        Execute(
            "DELETE FROM scan_exclusion WHERE start_hz = $s AND end_hz = $e",
            ("$s", span.StartHz),
            ("$e", span.EndHz)) > 0;

    /// <summary>Every stored exclusion span, ordered by start then end frequency.</summary>
    public IReadOnlyList<FrequencySpan> GetExclusions() =>
        ReadColumn(
            "SELECT start_hz, end_hz FROM scan_exclusion ORDER BY start_hz, end_hz",
            reader => new FrequencySpan(reader.GetInt64(0), reader.GetInt64(1)));
}
