using Microsoft.Data.Sqlite;

using Selrovel.Engine;

namespace Selrovel.Data;

// StoredChannel is built from ActivityLog.cs, whose five-argument form its callers use; the
// six-argument copy that stood here repeated it.

/// <summary>
/// SQLite-backed persistence for channels and the scanner's other state. Holds one open connection
/// for its whole lifetime; an in-memory store only exists for as long as its connection does.
/// </summary>
public sealed partial class ChannelStore : IDisposable
{
    /// <summary>
    /// Shared by every partial of this class; the store is single-connection, so an in-memory
    /// database lives only as long as this object.
    /// </summary>
    private readonly SqliteConnection _connection;
    /// <summary>
    /// Tracks whether this connection already has a transaction open, so InTransaction nests work
    /// instead of starting a second one.
    /// </summary>
    private bool _inTransaction;

    private ChannelStore(string connectionString)
    {
        _connection = new SqliteConnection(connectionString);

        try
        {
            // If opening or creating the schema throws, the connection is disposed here because
            // the caller never receives an instance to dispose.
            _connection.Open();
            CreateTables();
        }
        catch
        {
            _connection.Dispose();
            throw;
        }
    }

    private void CreateTables()
    {
        // foreign_keys is a per-connection setting that defaults off in SQLite; without it the ON
        // DELETE CASCADE on channel_tag would not run, and Delete would leave tags behind.
        Execute(
            """
            PRAGMA foreign_keys = ON;
            CREATE TABLE IF NOT EXISTS channel (
                frequency_hz INTEGER PRIMARY KEY,
                name TEXT NOT NULL,
                bandwidth_hz INTEGER NOT NULL,
                modulation TEXT NOT NULL,
                source TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS channel_tag (
                frequency_hz INTEGER NOT NULL REFERENCES channel(frequency_hz) ON DELETE CASCADE,
                tag TEXT NOT NULL,
                PRIMARY KEY (frequency_hz, tag));
            CREATE TABLE IF NOT EXISTS locked_frequency (frequency_hz INTEGER PRIMARY KEY);
            CREATE TABLE IF NOT EXISTS muted_frequency (frequency_hz INTEGER PRIMARY KEY);
            CREATE TABLE IF NOT EXISTS setting (key TEXT PRIMARY KEY, value TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS scan_range (
                position INTEGER PRIMARY KEY AUTOINCREMENT,
                name TEXT NOT NULL UNIQUE,
                start_hz INTEGER NOT NULL,
                end_hz INTEGER NOT NULL,
                step_hz INTEGER NOT NULL,
                bandwidth_hz INTEGER NOT NULL,
                modulation TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS activity (
                id INTEGER PRIMARY KEY AUTOINCREMENT,
                ended_at_ms INTEGER NOT NULL,
                duration_ms INTEGER NOT NULL,
                frequency_hz INTEGER NOT NULL,
                name TEXT,
                band TEXT NOT NULL,
                modulation TEXT NOT NULL,
                bandwidth_hz INTEGER NOT NULL,
                peak_snr_db REAL NOT NULL,
                ctcss_hz REAL,
                dcs_code INTEGER,
                had_voice INTEGER NOT NULL,
                receiver INTEGER NOT NULL,
                recording TEXT);
            CREATE INDEX IF NOT EXISTS activity_by_time ON activity (ended_at_ms);
            CREATE TABLE IF NOT EXISTS scan_exclusion (
                start_hz INTEGER NOT NULL,
                end_hz INTEGER NOT NULL,
                PRIMARY KEY (start_hz, end_hz));
            """);

        // Column added after the table was first written — databases that predate it carry no recording
        // path.
        if (!ReadColumn("SELECT name FROM pragma_table_info('activity')", r => r.GetString(0)).Contains("recording"))
        {
            // These checks must run after CREATE TABLE: a new database gets the base columns first
            // and then each migration adds the rest.
            Execute("ALTER TABLE activity ADD COLUMN recording TEXT");
        }

        // Column added after the table was first written — databases that predate it carry no
        // transcription.
        if (!ReadColumn("SELECT name FROM pragma_table_info('activity')", r => r.GetString(0)).Contains("text"))
        {
            Execute("ALTER TABLE activity ADD COLUMN text TEXT");
        }

        // Column added after the table was first written — databases that predate it carry no speaking
        // breakdown.
        if (!ReadColumn("SELECT name FROM pragma_table_info('activity')", r => r.GetString(0)).Contains("parts"))
        {
            Execute("ALTER TABLE activity ADD COLUMN parts TEXT");
        }

        // Column added after the table was first written — databases that predate it carry no protocol
        // name.
        if (!ReadColumn("SELECT name FROM pragma_table_info('activity')", r => r.GetString(0)).Contains("protocol"))
        {
            Execute("ALTER TABLE activity ADD COLUMN protocol TEXT");
        }

        // Columns added after the table was first written — databases that predate them carry no
        // provenance for their earlier periods.
        if (!ReadColumn("SELECT name FROM pragma_table_info('activity')", r => r.GetString(0)).Contains("talkgroup"))
        {
            // All four columns were added together, so checking for talkgroup alone stands for the
            // whole set.
            Execute("ALTER TABLE activity ADD COLUMN system TEXT");
            Execute("ALTER TABLE activity ADD COLUMN talkgroup TEXT");
            Execute("ALTER TABLE activity ADD COLUMN radio TEXT");
            Execute("ALTER TABLE activity ADD COLUMN encrypted INTEGER");
        }
    }

    /// <summary>
    /// Opens a store backed by the file at <paramref name="path"/>, creating it when missing. The
    /// path travels through the builder — it holds arbitrary characters, not ones the connection
    /// string syntax would survive.
    /// </summary>
    public static ChannelStore Open(string path) =>
        new(new SqliteConnectionStringBuilder { DataSource = path }.ToString());

    /// <summary>
    /// Opens a fresh store backed by nothing at all — it lives exactly as long as
    /// <see cref="Dispose"/> is left uncalled, and every instance is completely independent.
    /// </summary>
    public static ChannelStore OpenInMemory() =>
        new("Data Source=:memory:");

    /// <summary>Saves a channel, replacing what is stored under its frequency — tags included. Committed on return.</summary>
    public void Save(StoredChannel channel)
    {
        ArgumentNullException.ThrowIfNull(channel);

        InTransaction(() => SaveCore(channel));
    }

    /// <summary>Saves every channel in <paramref name="channels"/> as one transaction; the first constraint violation rolls the rest back.</summary>
    public void SaveAll(IEnumerable<StoredChannel> channels)
    {
        ArgumentNullException.ThrowIfNull(channels);

        InTransaction(() =>
        {
            foreach (var channel in channels)
            {
                SaveCore(channel);
            }
        });
    }

    private void SaveCore(StoredChannel channel)
    {
        // Deleting first lets the cascade drop the old tags, so a replaced channel keeps no tags
        // that are absent from its new list.
        Execute("DELETE FROM channel WHERE frequency_hz = $f", ("$f", channel.FrequencyHz));

        Execute(
            "INSERT INTO channel (frequency_hz, name, bandwidth_hz, modulation, source) VALUES ($f, $n, $b, $m, $s)",
            ("$f", channel.FrequencyHz),
            ("$n", channel.Name),
            ("$b", channel.BandwidthHz),
            ("$m", channel.Modulation.ToString()),
            ("$s", channel.Source.ToString()));

        // Distinct prevents a repeated tag from breaking the (frequency_hz, tag) primary key and
        // rolling back the transaction.
        foreach (var tag in channel.Tags.Distinct())
        {
            Execute("INSERT INTO channel_tag (frequency_hz, tag) VALUES ($f, $t)", ("$f", channel.FrequencyHz), ("$t", tag));
        }
    }

    /// <summary>Deletes the channel at this frequency, taking its tags with it. False when no channel is stored there.</summary>
    public bool Delete(long frequencyHz) =>
        Execute("DELETE FROM channel WHERE frequency_hz = $f", ("$f", frequencyHz)) > 0;

    /// <summary>Deletes every imported channel and returns how many were removed.</summary>
    public int DeleteImported() =>
        Execute("DELETE FROM channel WHERE source = $s", ("$s", ChannelSource.Imported.ToString()));

    /// <summary>
    /// Every stored channel with its tags in the order they were saved, by frequency; given
    /// <paramref name="tags"/>, only the channels carrying one of them. Rows naming an unknown
    /// modulation or source are skipped.
    /// </summary>
    public IReadOnlyList<StoredChannel> GetChannels(IReadOnlyCollection<string>? tags = null)
    {
        var tagsOf = new Dictionary<long, List<string>>();
        foreach (var (frequency, tag) in ReadColumn("SELECT frequency_hz, tag FROM channel_tag ORDER BY frequency_hz, rowid",
            r => (r.GetInt64(0), r.GetString(1))))
        {
            if (!tagsOf.TryGetValue(frequency, out var list)) tagsOf[frequency] = list = [];
            list.Add(tag);
        }

        return [.. ReadColumn("SELECT frequency_hz, name, bandwidth_hz, modulation, source FROM channel ORDER BY frequency_hz", reader =>
        {
            // As in GetRanges: IsDefined rejects numeric strings that name no member.
            if (!Enum.TryParse<Modulation>(reader.GetString(3), out var modulation) || !Enum.IsDefined(modulation) ||
                !Enum.TryParse<ChannelSource>(reader.GetString(4), out var source) || !Enum.IsDefined(source))
            {
                return null;
            }

            var frequency = reader.GetInt64(0);
            return new StoredChannel(frequency, reader.GetString(1), reader.GetInt32(2), modulation,
                tagsOf.TryGetValue(frequency, out var list) ? list : [])
            {
                Source = source,
            };
        }).OfType<StoredChannel>().Where(channel => tags is null || channel.Tags.Any(tags.Contains))];
    }

    /// <summary>
    /// The stored channels as the scanner takes them: frequency, bandwidth and mode, the first tag
    /// when there is one, and the name carried along.
    /// </summary>
    public IReadOnlyList<ScanChannel> GetScanChannels(IReadOnlyCollection<string>? tags = null) =>
        [.. GetChannels(tags).Select(channel => new ScanChannel(
            channel.FrequencyHz, channel.BandwidthHz, channel.Modulation,
            channel.Tags.Count > 0 ? channel.Tags[0] : string.Empty)
        {
            Name = channel.Name,
        })];

    /// <summary>Every tag in use, each once, alphabetically.</summary>
    public IReadOnlyList<string> GetTags() =>
        ReadColumn("SELECT DISTINCT tag FROM channel_tag ORDER BY tag", r => r.GetString(0));

    public void Dispose() => _connection.Dispose();
}
