using System.Globalization;
using System.Xml;
using System.Xml.Linq;

using Selrovel.Engine;

namespace Selrovel.Data;

/// <summary>Why an entry of another program's list was not taken.</summary>
public enum ImportSkipKind
{
    /// <summary>Its mode has no counterpart here.</summary>
    UnknownMode,

    /// <summary>Its frequency holds a channel the user saved, which an import does not replace.</summary>
    YourOwn,

    /// <summary>An earlier entry of the same list already took its frequency.</summary>
    Duplicate,

    /// <summary>The caller's check refused it, for the reason it gave.</summary>
    Refused,
}

/// <summary>An entry that was not taken.</summary>
public sealed record ImportSkip(string Name, long FrequencyHz, ImportSkipKind Kind, string? Reason = null);

/// <summary>What an import stored, and what it left out.</summary>
public sealed record ImportResult(int Imported, IReadOnlyList<ImportSkip> UnsupportedModes, IReadOnlyList<ImportSkip> Duplicates, IReadOnlyList<ImportSkip> Refused);

/// <summary>
/// Reads the frequency manager list SDR# keeps (an <c>ArrayOfMemoryEntry</c> of <c>MemoryEntry</c>
/// elements) into the store as imported channels, each entry's group becoming its tag. Channels
/// imported before on the same frequency are replaced; the user's own are kept.
/// </summary>
public static class SdrSharpImporter
{
    /// <summary>Imports the list in one transaction.</summary>
    /// <param name="problem">The reason a channel can't be scanned, or null when it can; a channel with a reason is not stored.</param>
    /// <exception cref="FormatException">The text is not such a list.</exception>
    public static ImportResult ImportFrequencies(ChannelStore store, TextReader reader, Func<StoredChannel, string?>? problem = null)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(reader);

        XElement root;
        try
        {
            root = XDocument.Load(reader).Root!;
        }
        catch (XmlException e)
        {
            throw new FormatException("The text is not an XML frequency list.", e);
        }
        if (root.Name.LocalName != "ArrayOfMemoryEntry")
            throw new FormatException("The text is not an SDR# frequency list.");

        var own = store.GetChannels().Where(channel => channel.Source != ChannelSource.Imported)
            .Select(channel => channel.FrequencyHz).ToHashSet();
        var taken = new Dictionary<long, StoredChannel>();
        var unsupported = new List<ImportSkip>();
        var duplicates = new List<ImportSkip>();
        var refused = new List<ImportSkip>();
        foreach (var entry in root.Elements().Where(element => element.Name.LocalName == "MemoryEntry"))
        {
            var name = (Value(entry, "Name") ?? string.Empty).Trim();
            // A frequency that is not a number makes the text no list of this kind.
            if (!long.TryParse(Value(entry, "Frequency"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var frequency))
                throw new FormatException("An entry of the list has no frequency in hertz.");
            Modulation? modulation = Value(entry, "DetectorType")?.Trim().ToUpperInvariant() switch
            {
                "NFM" => Modulation.Nfm,
                "WFM" => Modulation.Wfm,
                "AM" => Modulation.Am,
                "USB" => Modulation.Usb,
                "LSB" => Modulation.Lsb,
                "CW" => Modulation.Cw,
                _ => null,
            };

            if (modulation is null)
                unsupported.Add(new ImportSkip(name, frequency, ImportSkipKind.UnknownMode));
            else if (own.Contains(frequency))
                duplicates.Add(new ImportSkip(name, frequency, ImportSkipKind.YourOwn));
            else if (taken.ContainsKey(frequency))
                duplicates.Add(new ImportSkip(name, frequency, ImportSkipKind.Duplicate));
            else
            {
                var group = Value(entry, "GroupName")?.Trim();
                var channel = new StoredChannel(frequency, name,
                    int.TryParse(Value(entry, "FilterBandwidth"), NumberStyles.None, CultureInfo.InvariantCulture, out var width) ? width : 0,
                    modulation.Value, string.IsNullOrEmpty(group) ? [] : [group])
                {
                    Source = ChannelSource.Imported,
                };
                if (problem?.Invoke(channel) is { } reason)
                    refused.Add(new ImportSkip(name, frequency, ImportSkipKind.Refused, reason));
                else
                    taken[frequency] = channel;
            }
        }

        store.SaveAll(taken.Values);
        return new ImportResult(taken.Count, unsupported, duplicates, refused);
    }

    private static string? Value(XElement entry, string name) =>
        entry.Elements().FirstOrDefault(element => element.Name.LocalName == name)?.Value;
}
