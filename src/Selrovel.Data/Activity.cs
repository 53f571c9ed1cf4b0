using System.Text;
using System.Text.Json;

using Microsoft.Data.Sqlite;

namespace Selrovel.Data;

/// <summary>One stretch of a transcribed transmission.</summary>
/// <param name="Kind">What the text covers.</param>
/// <param name="Start">Where it starts, relative to the beginning of the recording kept.</param>
/// <param name="End">Where it ends, on the same timescale as <paramref name="Start"/>.</param>
/// <param name="Text">The words that were transcribed; null when recognition gave none.</param>
public sealed record ActivityPart(ActivityPartKind Kind, TimeSpan Start, TimeSpan End, string? Text);

/// <summary>What a stretch of a transmission holds; stored as "morse", anything else read as speech.</summary>
public enum ActivityPartKind
{
    /// <summary>Words the recogniser worked on.</summary>
    Speech,

    /// <summary>A decoded Morse tone.</summary>
    Morse,
}

partial class ChannelStore
{
    /// <summary>
    /// Records one activity period. Storing an activity row means writing the provenance columns
    /// (<c>protocol</c>, <c>system</c>, <c>talkgroup</c>, <c>radio</c>, <c>encrypted</c>) as well; the
    /// recording path, the text, and the parts travel their own columns too.
    /// </summary>
    public void AddActivity(ActivityEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // Column order here must match the ordinals ReadActivity reads back; adding a column means
        // changing the INSERT, the SELECT in GetActivity and the reader indexes together.
        const string sql =
            """
            INSERT INTO activity (ended_at_ms, duration_ms, frequency_hz, name, band, modulation, bandwidth_hz, peak_snr_db, ctcss_hz, dcs_code, had_voice, receiver, recording, text, parts, protocol, system, talkgroup, radio, encrypted)
            VALUES ($t, $d, $f, $n, $b, $m, $w, $s, $c, $x, $v, $r, $rec, $text, $parts, $protocol, $system, $talkgroup, $radio, $encrypted)
            """;
        // Every optional value goes in as DBNull rather than null, so the column is stored as SQL
        // NULL and reads back as null instead of failing a typed getter.
        Execute(
            sql,
            ("$t", entry.EndedAt.ToUnixTimeMilliseconds()),
            ("$d", (long)entry.Duration.TotalMilliseconds),
            ("$f", entry.FrequencyHz),
            ("$n", entry.Name ?? (object)DBNull.Value),
            ("$b", entry.Band),
            ("$m", entry.Modulation),
            ("$w", entry.BandwidthHz),
            ("$s", entry.PeakSnrDb),
            ("$c", entry.CtcssHz ?? (object)DBNull.Value),
            ("$x", entry.DcsCode ?? (object)DBNull.Value),
            ("$v", entry.HadVoice ? 1 : 0),
            ("$r", entry.Receiver),
            ("$rec", entry.RecordingPath ?? (object)DBNull.Value),
            ("$text", entry.Text ?? (object)DBNull.Value),
            ("$parts", entry.Parts is { } parts ? WriteParts(parts) : (object)DBNull.Value),
            ("$protocol", (object?)entry.Protocol ?? DBNull.Value),
            ("$system", (object?)entry.System ?? DBNull.Value),
            ("$talkgroup", (object?)entry.Talkgroup ?? DBNull.Value),
            ("$radio", (object?)entry.Radio ?? DBNull.Value),
            ("$encrypted", entry.Encrypted is { } flag ? (flag ? 1 : 0) : (object)DBNull.Value));
    }

    /// <summary>
    /// Forgets the recording path wherever an activity row points at it — the file is gone or
    /// unusable. The period row itself stays.
    /// </summary>
    public void ClearRecordingPath(string recordingPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(recordingPath);

        Execute("UPDATE activity SET recording = NULL WHERE recording = $rec",
            ("$rec", recordingPath));
    }

    /// <summary>Fills in the speaking breakdown of an activity period once its recording has been worked.</summary>
    public void SetActivityParts(DateTimeOffset endedAt, long frequencyHz,
        IReadOnlyList<ActivityPart> parts)
    {
        ArgumentNullException.ThrowIfNull(parts);

        // Rows are matched by end time in milliseconds plus frequency, not by id; every row
        // sharing both values is updated, and none is when the time differs by even a millisecond
        // from what was stored.
        Execute("UPDATE activity SET parts = $parts WHERE ended_at_ms = $t AND frequency_hz = $f",
            ("$parts", WriteParts(parts)), ("$t", endedAt.ToUnixTimeMilliseconds()), ("$f", frequencyHz));
    }

    /// <summary>
    /// Fills in the text of an activity period once its recording has been transcribed. The column is
    /// updated regardless of whether a text is already there.
    /// </summary>
    public void SetActivityText(DateTimeOffset endedAt, long frequencyHz, string text) =>
        Execute("UPDATE activity SET text = $text WHERE ended_at_ms = $t AND frequency_hz = $f",
            ("$text", text), ("$t", endedAt.ToUnixTimeMilliseconds()), ("$f", frequencyHz));

    /// <summary>
    /// The most recent activity periods, newest first, at most <paramref name="limit"/> of them, ending
    /// at or after <paramref name="since"/> and before <paramref name="before"/>. With
    /// <paramref name="talkOnly"/> only periods that had voice or carry a speaking breakdown count.
    /// </summary>
    public IReadOnlyList<ActivityEntry> GetActivity(int limit, DateTimeOffset? since = null,
        DateTimeOffset? before = null, bool talkOnly = false) =>
        ReadColumn(
            """
            SELECT ended_at_ms, duration_ms, frequency_hz, name, band, modulation, bandwidth_hz, peak_snr_db, ctcss_hz, dcs_code, had_voice, receiver, recording, text, parts, protocol, system, talkgroup, radio, encrypted
            FROM activity WHERE ended_at_ms >= $since AND ended_at_ms < $before AND ($talk = 0 OR had_voice = 1 OR parts IS NOT NULL) ORDER BY ended_at_ms DESC, id DESC LIMIT $limit
            """,
            ReadActivity,
            ("$since", since?.ToUnixTimeMilliseconds() ?? long.MinValue),
            ("$before", before?.ToUnixTimeMilliseconds() ?? long.MaxValue),
            ("$talk", talkOnly ? 1 : 0),
            ("$limit", limit));

    /// <summary>
    /// Ordinals follow the SELECT in GetActivity; a mismatch reads the wrong column or throws on a
    /// type it cannot convert.
    /// </summary>
    private static ActivityEntry ReadActivity(SqliteDataReader reader) =>
        new(
            DateTimeOffset.FromUnixTimeMilliseconds(reader.GetInt64(0)),
            TimeSpan.FromMilliseconds(reader.GetInt64(1)),
            reader.GetInt64(2),
            reader.IsDBNull(3) ? null : reader.GetString(3),
            reader.GetString(4),
            reader.GetString(5),
            reader.GetInt32(6),
            reader.GetDouble(7),
            reader.IsDBNull(8) ? null : reader.GetDouble(8),
            reader.IsDBNull(9) ? null : reader.GetInt32(9),
            reader.GetInt64(10) != 0,
            reader.GetInt32(11))
        {
            // Columns added by the migrations in CreateTables may be NULL on older rows, so each
            // is guarded individually.
            RecordingPath = reader.IsDBNull(12) ? null : reader.GetString(12),
            Text = reader.IsDBNull(13) ? null : reader.GetString(13),
            Parts = reader.IsDBNull(14) ? null : ReadParts(reader.GetString(14)),
            Protocol = reader.IsDBNull(15) ? null : reader.GetString(15),
            System = reader.IsDBNull(16) ? null : reader.GetString(16),
            Talkgroup = reader.IsDBNull(17) ? null : reader.GetString(17),
            Radio = reader.IsDBNull(18) ? null : reader.GetString(18),
            Encrypted = reader.IsDBNull(19) ? null : reader.GetInt64(19) != 0,
        };

    /// <summary>The speaking breakdown as a JSON array — a column has nowhere else to keep it.</summary>
    private static string WriteParts(IReadOnlyList<ActivityPart> parts)
    {
        using var buffer = new MemoryStream();

        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartArray();

            foreach (var part in parts)
            {
                writer.WriteStartObject();
                // Any kind other than Morse is written as "speech", and ReadParts reads anything
                // other than "morse" back as speech.
                writer.WriteString("kind", part.Kind == ActivityPartKind.Morse ? "morse" : "speech");
                // Offsets lose sub-millisecond precision: 1.5 ms is written as 1.
                writer.WriteNumber("start_ms", (long)part.Start.TotalMilliseconds);
                writer.WriteNumber("end_ms", (long)part.End.TotalMilliseconds);

                // The "text" key is always written, even when null, because ReadParts requires the
                // property to be present.
                if (part.Text is null)
                {
                    writer.WriteNull("text");
                }
                else
                {
                    writer.WriteString("text", part.Text);
                }

                writer.WriteEndObject();
            }

            writer.WriteEndArray();
        }

        // The writer must be disposed, which flushes it, before the buffer is read; otherwise the
        // JSON could be cut short.
        return Encoding.UTF8.GetString(buffer.ToArray());
    }

    /// <summary>The speaking breakdown; null when the text is not readable, which is not an error.</summary>
    private static List<ActivityPart>? ReadParts(string text)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            var parts = new List<ActivityPart>();

            // A root that is not an array throws InvalidOperationException here, which the filter
            // below turns into null.
            foreach (var element in document.RootElement.EnumerateArray())
            {
                // A missing property throws KeyNotFoundException, and a wrong value type throws
                // InvalidOperationException or FormatException; all of these make the whole list
                // null rather than a partial one.
                var kind = element.GetProperty("kind").GetString() == "morse"
                    ? ActivityPartKind.Morse : ActivityPartKind.Speech;
                var start = TimeSpan.FromMilliseconds(element.GetProperty("start_ms").GetInt64());
                var end = TimeSpan.FromMilliseconds(element.GetProperty("end_ms").GetInt64());
                var partText = element.GetProperty("text").ValueKind == JsonValueKind.Null
                    ? null : element.GetProperty("text").GetString();

                parts.Add(new ActivityPart(kind, start, end, partText));
            }

            return parts;
        }
        catch (Exception exception) when (exception is JsonException or InvalidOperationException
            or KeyNotFoundException or FormatException)
        {
            return null;
        }
    }
}
