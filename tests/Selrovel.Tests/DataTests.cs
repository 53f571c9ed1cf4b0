/*
 * Tests for ChannelStore and for channel lists. The store is a file that keeps channels with their
 * tags, settings, numbers, scan ranges, exclusions and activity entries with their parts and text.
 * ChannelListCsv writes and reads CSV and reports each bad line with its number and problem.
 * SdrSharpImporter adds entries from an XML list to a store, sorting out duplicates and unknown
 * modes. Each test object gets its own temporary folder, deleted in Dispose. Shape turns a channel
 * into one line of text so lists of channels can be compared field by field.
 */
using Microsoft.Data.Sqlite;
using Selrovel.Data;
using Selrovel.Engine;

namespace Selrovel.Tests;

public sealed class DataTests : IDisposable
{
    /// <summary>
    /// xUnit creates one object per test, so every test gets a fresh folder and never sees another
    /// test's file.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("selrovel-data-").FullName;

    private string StorePath => Path.Combine(_folder, "selrovel.db");

    public void Dispose()
    {
        // Pooled connections would otherwise keep the file open.
        SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, recursive: true);
    }

    /// <summary>
    /// Tags are joined into the text, so two channels whose tags hold the same names in the same
    /// order compare equal, whatever collection holds them.
    /// </summary>
    private static string Shape(StoredChannel channel) =>
        $"{channel.FrequencyHz} {channel.Name} {channel.BandwidthHz} {channel.Modulation} [{string.Join('|', channel.Tags)}] {channel.Source}";

    /// <summary>
    /// The second name carries a comma and quotes, which CSV must quote and escape. The third
    /// channel is marked Imported so DeleteImported has exactly one to remove.
    /// </summary>
    private static readonly StoredChannel[] Channels =
    [
        new(118_100_000, "Tower", 8_330, Modulation.Am, ["Air", "Local"]),
        new(145_500_000, "Calling, \"S20\"", 12_500, Modulation.Nfm, ["2m"]),
        new(156_800_000, "Ch 16", 12_500, Modulation.Nfm, []) { Source = ChannelSource.Imported },
    ];

    [Fact]
    public void ChannelsWithTagsAreSavedFilteredAndReadBack()
    {
        // The store is closed before reopening, so the checks read what reached the file.
        using (var store = ChannelStore.Open(StorePath))
            store.SaveAll(Channels);

        using var reopened = ChannelStore.Open(StorePath);
        Assert.Equal(Channels.Select(Shape), reopened.GetChannels().Select(Shape));
        // A channel matches if it carries any one of the tags asked for: Tower through Local, and
        // the 145.5 MHz channel through 2m.
        Assert.Equal([118_100_000L, 145_500_000L], reopened.GetChannels(["Local", "2m"]).Select(c => c.FrequencyHz));
        // The first tag is the band the scanner files the channel under.
        Assert.Equal("Air", reopened.GetScanChannels(["Air"]).Single().RangeName);
        // Only Ch 16 is imported, so one row goes and two remain.
        Assert.Equal(1, reopened.DeleteImported());
        Assert.Equal(2, reopened.GetChannels().Count);
        // Saving over a channel replaces its tags too.
        reopened.Save(Channels[0] with { Tags = ["Local", "Tower"] });
        // Only the new tags remain, in the order given; Air is not kept alongside them.
        Assert.Equal(["Local", "Tower"], reopened.GetChannels()[0].Tags);
    }

    [Fact]
    public void SettingsRangesAndExclusionsAreKeptInTheFile()
    {
        using (var store = ChannelStore.Open(StorePath))
        {
            store.SetSetting("licence", "text");
            // The number comes back as the same double that was stored.
            store.SetNumber("audio/volume", 0.75);
            store.SaveRange(new ScanRange("Air", 118_000_000, 137_000_000, 25_000, 8_330, Modulation.Am));
            store.SaveRange(new ScanRange("Marine", 156_000_000, 162_000_000, 25_000, 12_500, Modulation.Nfm));
            // Saving under a name again replaces the range in its place.
            store.SaveRange(new ScanRange("Air", 118_000_000, 136_975_000, 8_330, 8_330, Modulation.Am));
            store.SaveExclusion(new FrequencySpan(144_000_000, 144_100_000));
            // The same span saved twice is kept once.
            store.SaveExclusion(new FrequencySpan(144_000_000, 144_100_000));
        }

        using var reopened = ChannelStore.Open(StorePath);
        Assert.Equal("text", reopened.GetSetting("licence"));
        Assert.Equal(0.75, reopened.GetNumber("audio/volume"));
        // Air stays ahead of Marine even though it was saved again after Marine, and it carries
        // the second save's end.
        Assert.Equal(["Air", "Marine"], reopened.GetRanges().Select(range => range.Name));
        Assert.Equal(136_975_000, reopened.GetRanges()[0].EndHz);
        Assert.Equal([new FrequencySpan(144_000_000, 144_100_000)], reopened.GetExclusions());
    }

    [Fact]
    public void ActivityIsKeptWithItsParts()
    {
        var ended = new DateTimeOffset(2026, 5, 1, 12, 0, 0, TimeSpan.Zero);
        using var store = ChannelStore.Open(StorePath);
        // This entry and the next differ in the flag before the last argument; with talkOnly, only
        // this one is returned.
        store.AddActivity(new ActivityEntry(ended, TimeSpan.FromSeconds(4), 145_500_000, "Rpt", "2m", "NFM", 12_500, 20, 88.5, null, true, 0)
        {
            RecordingPath = "a.opus",
        });
        store.AddActivity(new ActivityEntry(ended.AddMinutes(1), TimeSpan.FromSeconds(2), 118_100_000, "Tower", "Air", "AM", 8_330, 15, null, null, false, 1));
        // Parts and text are given the entry's end time and frequency, which together tell it
        // apart from the other entry.
        store.SetActivityParts(ended, 145_500_000,
        [
            new ActivityPart(ActivityPartKind.Speech, TimeSpan.Zero, TimeSpan.FromSeconds(2), null),
            new ActivityPart(ActivityPartKind.Morse, TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(4), "CQ"),
        ]);
        store.SetActivityText(ended, 145_500_000, "hello");

        var talk = Assert.Single(store.GetActivity(10, talkOnly: true));
        Assert.Equal("hello", talk.Text);
        Assert.Equal("a.opus", talk.RecordingPath);
        Assert.Equal(88.5, talk.CtcssHz);
        Assert.Equal([ActivityPartKind.Speech, ActivityPartKind.Morse], talk.Parts!.Select(part => part.Kind));
        // A part without text comes back as null, not as an empty string.
        Assert.Equal([null, "CQ"], talk.Parts!.Select(part => part.Text));
        // The entry that ended a minute later comes first.
        Assert.Equal([118_100_000L, 145_500_000L], store.GetActivity(10).Select(entry => entry.FrequencyHz));
    }

    [Fact]
    public void ChannelListIsWrittenAndReadBack()
    {
        // CRLF line ends here; the next test reads LF only, so the reader must accept both.
        var writer = new StringWriter { NewLine = "\r\n" };
        ChannelListCsv.Write(writer, Channels);

        var read = ChannelListCsv.Read(new StringReader(writer.ToString()));

        // What a list carries comes back; the channels read are the user's own.
        Assert.Equal(Channels.Select(c => Shape(c with { Source = ChannelSource.User })), read.Channels.Select(Shape));
        Assert.Equal([2, 3, 4], read.Lines);
        Assert.Empty(read.Skipped);
        // The template read back yields exactly one channel.
        Assert.Single(ChannelListCsv.Read(new StringReader(ChannelListCsv.Template())).Channels);
    }

    [Fact]
    public void BadLinesOfAChannelListAreSkippedWithTheirProblem()
    {
        const string text =
            "\uFEFFfrequency_hz,name,bandwidth_hz,modulation,tags\n" +
            "145500000,Good,12500,nfm,\n" +
            "\n" +
            "145.5 MHz,Bad,12500,NFM,\n" +
            "145600000,Bad,wide,NFM,\n" +
            "145700000,Bad,12500,1,\n" +
            "145800000,Bad\n";

        var read = ChannelListCsv.Read(new StringReader(text));

        Assert.Equal("Good", Assert.Single(read.Channels).Name);
        Assert.Equal([2], read.Lines);
        Assert.Equal(
            [(4, ChannelCsvProblem.Frequency), (5, ChannelCsvProblem.Bandwidth), (6, ChannelCsvProblem.Modulation), (7, ChannelCsvProblem.Columns)],
            read.Skipped.Select(skip => (skip.Line, skip.Problem)));
        // A skipped line keeps its raw text.
        Assert.Equal("145800000,Bad", read.Skipped[^1].Text);
    }

    [Fact]
    public void SdrSharpListIsImported()
    {
        // Four entries: Tower; a second entry on the same 118.1 MHz; one with detector RAW; and
        // one on 145.5 MHz, where the store already holds the user's own channel.
        const string list =
            """
            <?xml version="1.0"?>
            <ArrayOfMemoryEntry xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance" xmlns:xsd="http://www.w3.org/2001/XMLSchema">
              <MemoryEntry><IsFavourite>true</IsFavourite><Name>Tower</Name><GroupName>Air</GroupName><Frequency>118100000</Frequency><DetectorType>AM</DetectorType><Shift>0</Shift><FilterBandwidth>8330</FilterBandwidth></MemoryEntry>
              <MemoryEntry><IsFavourite>false</IsFavourite><Name>Tower again</Name><GroupName>Air</GroupName><Frequency>118100000</Frequency><DetectorType>AM</DetectorType><Shift>0</Shift><FilterBandwidth>8330</FilterBandwidth></MemoryEntry>
              <MemoryEntry><IsFavourite>false</IsFavourite><Name>Raw</Name><GroupName>Misc</GroupName><Frequency>100000000</Frequency><DetectorType>RAW</DetectorType><Shift>0</Shift><FilterBandwidth>200000</FilterBandwidth></MemoryEntry>
              <MemoryEntry><IsFavourite>false</IsFavourite><Name>Mine</Name><GroupName>2m</GroupName><Frequency>145500000</Frequency><DetectorType>NFM</DetectorType><Shift>0</Shift><FilterBandwidth>12500</FilterBandwidth></MemoryEntry>
            </ArrayOfMemoryEntry>
            """;
        using var store = ChannelStore.Open(StorePath);
        store.Save(Channels[1]);

        // Only Tower is added. Its group becomes its one tag and its source Imported, while the
        // user's 145.5 MHz channel keeps its own name.
        var result = SdrSharpImporter.ImportFrequencies(store, new StringReader(list));

        Assert.Equal(1, result.Imported);
        Assert.Equal(("Raw", 100_000_000L, ImportSkipKind.UnknownMode), result.UnsupportedModes.Select(s => (s.Name, s.FrequencyHz, s.Kind)).Single());
        // Duplicate is the second entry on 118.1 MHz; YourOwn is the entry on the user's 145.5
        // MHz.
        Assert.Equal([ImportSkipKind.Duplicate, ImportSkipKind.YourOwn], result.Duplicates.Select(skip => skip.Kind));
        Assert.Equal(
            ["118100000 Tower 8330 Am [Air] Imported", Shape(Channels[1])],
            store.GetChannels().Select(Shape));
        // Text that is not such a list throws FormatException rather than importing nothing.
        Assert.Throws<FormatException>(() => SdrSharpImporter.ImportFrequencies(store, new StringReader("<html></html>")));
    }
}
