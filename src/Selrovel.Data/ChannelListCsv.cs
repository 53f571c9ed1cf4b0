using System.Globalization;
using System.Text;

using Selrovel.Engine;

namespace Selrovel.Data;

/// <summary>Why a line of a channel list did not become a channel; shown as <c>Channels_Import_{Problem}</c>.</summary>
public enum ChannelCsvProblem
{
    /// <summary>Not the four or five fields a channel takes.</summary>
    Columns,

    /// <summary>The frequency is not a whole number of hertz.</summary>
    Frequency,

    /// <summary>The bandwidth is not a whole number of hertz.</summary>
    Bandwidth,

    /// <summary>The modulation names none the scanner knows.</summary>
    Modulation,
}

/// <summary>A line left out of a channel list, counted from 1, as it stood in the file.</summary>
public sealed record ChannelCsvSkip(int Line, string Text, ChannelCsvProblem Problem);

/// <summary>What a channel list held: its channels, the file line of each, and the lines left out.</summary>
public sealed record ChannelCsvRead(
    IReadOnlyList<StoredChannel> Channels,
    IReadOnlyList<int> Lines,
    IReadOnlyList<ChannelCsvSkip> Skipped);

/// <summary>
/// The channel list as comma-separated text (RFC 4180): a header, then one channel a line with its
/// frequency and bandwidth in hertz, its modulation by name, and its tags joined by commas in one
/// field, the comma being reserved in tags. Lines end as the writer's <see cref="TextWriter.NewLine"/>.
/// </summary>
public static class ChannelListCsv
{
    /// <summary>The first line of every list written.</summary>
    public const string Header = "frequency_hz,name,bandwidth_hz,modulation,tags";

    /// <summary>Writes the header and a line for each channel.</summary>
    public static void Write(TextWriter writer, IEnumerable<StoredChannel> channels)
    {
        ArgumentNullException.ThrowIfNull(writer);
        ArgumentNullException.ThrowIfNull(channels);

        writer.WriteLine(Header);
        foreach (var channel in channels)
        {
            writer.WriteLine(string.Join(',',
                channel.FrequencyHz.ToString(CultureInfo.InvariantCulture),
                Quote(channel.Name),
                channel.BandwidthHz.ToString(CultureInfo.InvariantCulture),
                channel.Modulation.ToString().ToUpperInvariant(),
                Quote(string.Join(',', channel.Tags))));
        }
    }

    /// <summary>A list to fill in: the header and one example channel.</summary>
    public static string Template()
    {
        var writer = new StringWriter(CultureInfo.InvariantCulture) { NewLine = "\r\n" };
        Write(writer, [new StoredChannel(145_500_000, "Calling channel", 12_500, Modulation.Nfm, ["2m", "Amateur"])]);
        return writer.ToString();
    }

    /// <summary>
    /// Reads a list. Blank lines and header lines are passed over; a line that cannot be read is
    /// skipped with its problem, and the rest still read. The channels read are the user's own.
    /// </summary>
    public static ChannelCsvRead Read(TextReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);

        var channels = new List<StoredChannel>();
        var lines = new List<int>();
        var skipped = new List<ChannelCsvSkip>();
        var number = 0;
        for (var line = reader.ReadLine(); line is not null; line = reader.ReadLine())
        {
            number++;
            // A file saved with its byte order mark may keep it as the first character.
            if (number == 1) line = line.TrimStart('\uFEFF');
            if (line.Trim().Length == 0) continue;

            var fields = Split(line);
            if (fields[0].Trim().Equals("frequency_hz", StringComparison.OrdinalIgnoreCase)) continue;

            ChannelCsvProblem? problem = null;
            long frequency = 0;
            int bandwidth = 0;
            var modulation = Modulation.Nfm;
            if (fields.Count is < 4 or > 5)
                problem = ChannelCsvProblem.Columns;
            else if (!long.TryParse(fields[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out frequency))
                problem = ChannelCsvProblem.Frequency;
            else if (!int.TryParse(fields[2].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out bandwidth))
                problem = ChannelCsvProblem.Bandwidth;
            // Letters only: Enum.TryParse would take "1" as the member numbered 1.
            else if (fields[3].Trim() is not { Length: > 0 } name || !name.All(char.IsAsciiLetter) ||
                !Enum.TryParse(name, ignoreCase: true, out modulation))
                problem = ChannelCsvProblem.Modulation;

            if (problem is { } why)
            {
                skipped.Add(new ChannelCsvSkip(number, line, why));
                continue;
            }

            var tags = fields.Count > 4
                ? fields[4].Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                : [];
            channels.Add(new StoredChannel(frequency, fields[1], bandwidth, modulation, tags));
            lines.Add(number);
        }

        return new ChannelCsvRead(channels, lines, skipped);
    }

    /// <summary>A field in quotes where it holds a comma, a quote or a line break, or starts or ends with a space.</summary>
    private static string Quote(string text) =>
        text.AsSpan().IndexOfAny(",\"\r\n") >= 0 || text.Trim().Length != text.Length
            ? "\"" + text.Replace("\"", "\"\"") + "\""
            : text;

    /// <summary>The fields of one line: a quoted field may hold commas, and "" stands for a quote.</summary>
    private static List<string> Split(string line)
    {
        var fields = new List<string>();
        var field = new StringBuilder();
        var quoted = false;
        for (var i = 0; i < line.Length; i++)
        {
            var c = line[i];
            if (quoted)
            {
                if (c != '"') field.Append(c);
                else if (i + 1 < line.Length && line[i + 1] == '"') field.Append(line[++i]);
                else quoted = false;
            }
            else if (c == '"') quoted = true;
            else if (c == ',')
            {
                fields.Add(field.ToString());
                field.Clear();
            }
            else field.Append(c);
        }
        fields.Add(field.ToString());
        return fields;
    }
}
