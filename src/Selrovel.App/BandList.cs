using System.Text.Json;
using System.Text.Json.Serialization;
using Selrovel.Engine;
using Selrovel.Ui.Resources;
using Microsoft.Extensions.Localization;

namespace Selrovel.App;

/// <summary>bands.json, in code: the scanner's ready-made plans, grouped by
/// region.</summary>
/// <remarks>
/// Each band's facts hold for every channel in it: the spacing is the most
/// common gap between its frequencies, the step the most common channel
/// width, the modes every modulation its channels use.
/// </remarks>
public sealed record BandList(IReadOnlyList<BandRegion> Regions)
{
    /// <summary>bands.json, indented — it is a file people read when they
    /// want to know what a band contains.</summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        NewLine = "\n",
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never
    };

    /// <summary>The worldwide list, built from the regions in code, with
    /// region and preset names resolved through the app's string
    /// table.</summary>
    public static BandList FromRegions()
    {
        // A missing region or preset key comes back from the localizer as its own text rather than
        // throwing.
        var text = UiTexts.Plain();
        var regions = new List<BandRegion>();
        regions.AddRange(Selrovel.App.Regions.All.Select(region => new BandRegion(
            region.Id,
            text[$"Region_{region.Id}"].Value,
            Rows(region, text),
            region.Sources)));

        return new BandList(regions);
    }

    /// <summary>Every channel to its band, in one pass, then sorted by lowest
    /// frequency, then name. Spacing and step are computed from all the
    /// band's channels, not read off one sample.</summary>
    private static IReadOnlyList<BandRow> Rows(
        Region region, IStringLocalizer<UiText> text)
    {
        var rows = new List<BandRow>();
        // Bands are grouped by name with ordinal comparison, so names differing only in case
        // become separate rows.
        rows.AddRange(region.Channels
            .GroupBy(channel => channel.RangeName, StringComparer.Ordinal)
            .Select(band => Row(band.Key, band.ToList(), text))
            .OrderBy(row => row.FromMhz)
            .ThenBy(row => row.Name, StringComparer.Ordinal));

        return rows;
    }

    private static BandRow Row(
        string name,
        IReadOnlyList<ScanChannel> channels,
        IStringLocalizer<UiText> text)
    {
        // Distinct before sorting keeps repeated frequencies from producing zero gaps and from
        // inflating the channel count. Every group from GroupBy has at least one channel, so the
        // first and last entries exist.
        var frequencies = channels.Select(channel => channel.FrequencyHz)
            .Distinct().Order().ToArray();
        // Spacing is the most common gap between neighbouring distinct frequencies, ties going to
        // the smaller gap. With 100, 112.5, 125 and 150 kHz the gaps are 12.5, 12.5 and 25, so
        // spacing is 12.5 kHz. A single-frequency band gets 0.
        var spacing = frequencies.Length < 2
            ? 0
            : frequencies.Zip(frequencies.Skip(1), (lo, hi) => hi - lo)
                .GroupBy(gap => gap).OrderByDescending(gap => gap.Count()).ThenBy(gap => gap.Key)
                .First().Key;
        // Step is the most common channel width across all channels, ties broken toward the
        // narrower width; duplicates at one frequency each count here, unlike for spacing.
        var step = channels.GroupBy(channel => channel.BandwidthHz)
            .OrderByDescending(gap => gap.Count()).ThenBy(gap => gap.Key)
            .First().Key;
        // Modes are ordered by enum value, not by name, and joined with '/', e.g. "FM/DMR".
        var modes = string.Join('/', channels.Select(channel => channel.Modulation)
            .Distinct().OrderBy(modulation => modulation)
            .Select(ModeName));
        var preset = Selrovel.Ui.State.Presets.PresetOf(name);

        // Only bands whose highest frequency is below 30 MHz are flagged.
        return new BandRow(
            name,
            Math.Round(frequencies[0] / 1e6, 6),     // MHz
            Math.Round(frequencies[^1] / 1e6, 6),
            Math.Round(spacing / 1000.0, 3),          // kHz
            Math.Round(step / 1000.0, 2),             // kHz
            modes,
            frequencies.Length,
            preset,
            preset is null ? null : text[$"Preset_{preset}"].Value,
            frequencies[^1] < 30_000_000);
    }

    /// <summary>Modes in capitals, e.g. "DMR", not "Dmr".</summary>
    private static string ModeName(Modulation modulation) =>
        modulation.ToString().ToUpperInvariant();

    /// <summary>Serializes a list, e.g., into bands.json.</summary>
    public static string Json(BandList list) => JsonSerializer.Serialize(list, Options) + "\n";

    /// <summary>Reads a band list already written.</summary>
    public static BandList Parse(string json) =>
        JsonSerializer.Deserialize<BandList>(json, Options) ??
        throw new JsonException("No band list in the text.");
}

/// <summary>One region of bands.json.</summary>
public sealed record BandRegion(
    string Id, string Name, IReadOnlyList<BandRow> Bands, IReadOnlyList<string> Sources);
