/*
 * Most tests are table-driven: each row gives a rule class one input with a single deliberate
 * fault and expects the resource key of the problem reported, or null when the input passes. The
 * frame tests write a measurement frame with ScanFrameEncoder and read it back at fixed byte
 * offsets. The decimator test passes such a frame through ScanDecimator into a frame of fewer
 * bars. The nested classes stand in for a browser and a host: ScriptStandIn answers script calls,
 * NothingDone answers scanner-control calls with defaults, and PageStandIn renders a component and
 * clicks its elements by id.
 */
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Selrovel.Ui;
using Selrovel.Ui.Frames;
using Selrovel.Ui.State;

namespace Selrovel.Tests;

/// <summary>
/// The rules the settings pages check input by, the Hear page's groups, the scan chart's binary
/// frames and their thinning, the settings pages, and the Ui's services as the host adds them.
/// </summary>
public class UiTests
{
    /// <summary>
    /// Typed as the list interface so the conditional spread below has an empty branch of the same
    /// element type.
    /// </summary>
    private static readonly IReadOnlyList<ExclusionView> NoExclusions = [];

    // Exclusions

    [Theory]
    [InlineData(200, 100, 0, false, "Exclusion_Error_Order")]
    [InlineData(100, 200, 99, true, "Exclusion_Error_Taken")] // a repeat, even with the list full
    [InlineData(300, 400, 100, false, "Exclusion_Error_Full")]
    [InlineData(300, 400, 99, false, null)]
    [InlineData(300, 300, 0, false, null)] // one frequency
    public void ExclusionRulesJudgeOrderRepeatsAndFullness(long startHz, long endHz, int others, bool repeat, string? problem)
    {
        // Fillers run from 1000+i to 2000+i and never equal 100–200. The rows show the list is
        // full at 100 entries, since 100 fillers give Full and 99 give null, and that start equal
        // to end is allowed while start above end is an order problem.
        IReadOnlyList<ExclusionView> taken =
        [
            .. Enumerable.Range(0, others).Select(i => new ExclusionView(1000 + i, 2000 + i)),
            .. repeat ? [new ExclusionView(100, 200)] : NoExclusions,
        ];

        Assert.Equal(problem, ExclusionRules.Problem(startHz, endHz, taken));
    }

    // Ranges

    private static readonly RangeView GoodRange = new(144_000_000, 146_000_000, 12_500, 12_500, "NFM");

    /// <summary>
    /// Each row is a name, a candidate range, the name it replaces and the expected key. 100–400
    /// MHz in 12.5 kHz steps is 24 000 steps, hence TooMany. The range reaching 2 GHz is refused as
    /// not tunable because it passes the 1 766 MHz top of the span given below. A null range counts
    /// as an order problem, and blanks around a name are trimmed away.
    /// </summary>
    public static TheoryData<string, RangeView?, string?, string?> Ranges => new()
    {
        { " ", GoodRange, null, "Range_Error_Name" },
        { "Two\nlines", GoodRange, null, "Range_Error_Name" },
        { "Airband", GoodRange, "Airband", "Range_Error_NameTaken" }, // a built-in band cannot be replaced
        { "Mine", GoodRange, null, "Range_Error_NameTaken" },      // one's own range, not being replaced
        { "Mine", GoodRange, "Mine", null },                       // replacing it keeps the name
        { "New", null, null, "Range_Error_Order" },
        { "New", GoodRange with { EndHz = 143_000_000 }, null, "Range_Error_Order" },
        { "New", GoodRange with { StepHz = 0 }, null, "Range_Error_Step" },
        { "New", GoodRange with { BandwidthHz = 250_001 }, null, "Range_Error_Bandwidth" },
        { "New", GoodRange with { StartHz = 100_000_000, EndHz = 400_000_000 }, null, "Range_Error_TooMany" },
        { "New", GoodRange with { Modulation = "FM" }, null, "Range_Error_Modulation" },
        { "New", GoodRange with { EndHz = 2_000_000_000, StepHz = 1_000_000 }, null, "Range_Error_Tunable" },
        { " New ", GoodRange, null, null },
    };

    [Theory]
    [MemberData(nameof(Ranges))]
    public void RangeRulesCheckInOrder(string name, RangeView? range, string? replaces, string? problem)
    {
        // Airband has no Range and Mine carries GoodRange; by the rows, only Mine may be replaced
        // under its own name.
        IReadOnlyList<BandView> bands =
        [
            new("Airband", 760, true),
            new("Mine", 160, true) { Range = GoodRange },
        ];
        Assert.Equal(problem, RangeRules.Problem(name, range, bands, replaces, new TunableSpan(24_000_000, 1_766_000_000)));
    }

    // Channels

    private static readonly SavedChannelView GoodChannel = new(145_500_000, "Calling", 12_500, "NFM", ["Local"]);

    /// <summary>
    /// A 61-character name fails but 60 characters with a blank at each end pass, so names are
    /// trimmed before their length counts. Modulation matches case, so nfm fails. A tag may not
    /// hold a comma, and 11 distinct tags fail where 10 pass. 10 MHz lies below the span's 24 MHz
    /// floor, so it draws Tunable; only 0 draws Frequency.
    /// </summary>
    public static TheoryData<SavedChannelView?, string?> Channels => new()
    {
        { null, "Channel_Error_Name" },
        { GoodChannel with { Name = new string('n', 61) }, "Channel_Error_Name" },
        { GoodChannel with { Name = " " + new string('n', 60) + " " }, null },
        { GoodChannel with { FrequencyHz = 0 }, "Channel_Error_Frequency" },
        { GoodChannel with { FrequencyHz = 10_000_000 }, "Channel_Error_Tunable" },
        { GoodChannel with { BandwidthHz = 0 }, "Channel_Error_Bandwidth" },
        { GoodChannel with { Modulation = "nfm" }, "Channel_Error_Modulation" },
        { GoodChannel with { Tags = ["a,b"] }, "Channel_Error_Tags" },
        { GoodChannel with { Tags = [.. Enumerable.Range(0, 11).Select(i => "t" + i)] }, "Channel_Error_Tags" },
        // Blanks and repeats in another case are tidied away before they are counted.
        { GoodChannel with { Tags = [.. Enumerable.Range(0, 10).Select(i => "t" + i), "T0", " ", ""] }, null },
    };

    [Theory]
    [MemberData(nameof(Channels))]
    public void ChannelRulesCheckEveryDetail(SavedChannelView? channel, string? problem)
        => Assert.Equal(problem, ChannelRules.Problem(channel, new TunableSpan(24_000_000, 1_766_000_000)));

    /// <summary>
    /// Null and blanks are dropped, entries are trimmed, and B counts as a repeat of b whatever the
    /// case. The result comes out sorted, a before b, not in the order given.
    /// </summary>
    [Fact]
    public void ChannelTagsAreTidiedOncePerSpellingInOrder()
        => Assert.Equal(["a", "b"], ChannelRules.TidyTags([" b", "B", null, "a", " "]));

    // Recording

    [Fact]
    public void RecordingRulesCheckFolderAndLimit()
    {
        // A folder path that is never created, and beside it a file at the same path plus .txt,
        // which the NotAFolder row treats as if it were a directory.
        string folder = Path.Combine(Path.GetTempPath(), "selrovel-ui-" + Guid.NewGuid().ToString("N"));
        string file = folder + ".txt";
        File.WriteAllText(file, "in the way");
        try
        {
            // The folder does not exist yet and still passes. A relative name and a blank one are
            // Folder problems, and a path running through a file is NotAFolder.
            Assert.Null(RecordingRules.Problem(new(folder, 2000, true)));
            Assert.Equal("Recording_Error_Folder", RecordingRules.Problem(new("recordings", 2000, true)));
            Assert.Equal("Recording_Error_Folder", RecordingRules.Problem(new(" ", 2000, true)));
            Assert.Equal("Recording_Error_NotAFolder", RecordingRules.Problem(new(Path.Combine(file, "below"), 2000, true)));
            // A limit of 0.5 is refused, and so is NaN.
            Assert.Equal("Recording_Error_Limit", RecordingRules.Problem(new(folder, 0.5, true)));
            Assert.Equal("Recording_Error_Limit", RecordingRules.Problem(new(folder, double.NaN, true)));
            // Compared after rounding both to one decimal place.
            Assert.Equal(185.2, RecordingRules.HoursHeldBy(2000), 1);
        }
        finally
        {
            File.Delete(file);
        }
    }

    // Profiles

    [Fact]
    public void ProfileNamesAreTrimmedAndAFullStoreTakesOnlyAReplacement()
    {
        // Nineteen names plus home make 20, which the Work row shows is full.
        string[] full = [.. Enumerable.Range(0, 19).Select(i => "p" + i), "home"];

        Assert.Equal("Profile_Error_Name", Profiles.Problem("   ", []));
        Assert.Equal("Profile_Error_Name", Profiles.Problem(new string('x', 41), []));
        Assert.Null(Profiles.Problem(" " + new string('x', 40) + " ", []));
        Assert.Equal("Profile_Error_Full", Profiles.Problem("Work", full));
        // After trimming, " Home " matches the stored home regardless of case, so it is taken as a
        // replacement even though the store is full.
        Assert.Null(Profiles.Problem(" Home ", full));
    }

    // The Hear page

    [Fact]
    public void HearGroupsFollowTheTabsThenOwnOtherAndSaved()
    {
        // The expected ids map Airband to aircraft, both amateur bands to amateur, FM broadcast to
        // broadcast, the band with a Range to Own and Pagers to Other, while the tag list yields
        // Saved.
        IReadOnlyList<BandView> bands =
        [
            new("Airband", 760, true),
            new("2 m", 160, true) { FromHz = 144_000_000 },
            new("20 m SSB", 40, false) { FromHz = 14_000_000 },
            new("FM broadcast", 100, false),
            new("Mine", 10, true) { Range = GoodRange },
            new("Pagers", 20, false),
        ];
        IReadOnlyList<TagView> tags = [new("Local", 3, true)];

        var groups = HearGroups.Of(bands, tags, untaggedCount: 2, untaggedOn: false);

        Assert.Equal(["aircraft", "amateur", "broadcast", HearGroups.Own, HearGroups.Other, HearGroups.Saved], groups.Select(group => group.Id));
        HearGroup amateur = groups[1];
        Assert.Equal([(HearGroups.Vhf, "2 m"), (HearGroups.Shortwave, "20 m SSB")],
            amateur.Parts.Select(part => (part.Id, part.Bands.Single().Name)));
        // Some because 2 m is on and 20 m SSB is off; broadcast's only band, FM broadcast, is off.
        Assert.Equal(HearState.Some, amateur.State);
        Assert.True(groups[2].IsExclusive);
        Assert.Equal(HearState.Off, groups[2].State);
        Assert.Equal("Mine", groups[3].Bands.Single().Name);
        Assert.Equal("Pagers", groups[4].Bands.Single().Name);
        // The untagged switch counts while there are untagged frequencies.
        Assert.Equal(HearState.Some, groups[5].State);
        // With the one tag on, either change leaves every counted switch on.
        Assert.Equal(HearState.On, (groups[5] with { UntaggedOn = true }).State);
        Assert.Equal(HearState.On, (groups[5] with { UntaggedCount = 0 }).State);
    }

    [Fact]
    public void EverythingLeavesOutFmBroadcast()
    {
        IReadOnlyList<BandView> bands = [new("Airband", 760, true), new("FM broadcast", 100, false)];

        // Airband on and FM broadcast off still give On; adding an off tag gives Some, and no
        // switches at all give Off.
        Assert.Equal(HearState.On, HearGroups.EverythingState(bands, [], 0, untaggedOn: false));
        Assert.Equal(HearState.Some, HearGroups.EverythingState(bands, [new("Local", 1, false)], 0, untaggedOn: false));
        Assert.Equal(HearState.Off, HearGroups.StateOfSwitches([]));
    }

    // Scan chart frames

    private static LayoutChannel Channel(long hz, string range = "Airband") => new(hz, 8_330, range, "");

    [Fact]
    public void AMeasurementFrameDecodesBackToLevelsAndFlags()
    {
        float[] snr = [-10f, 10f, 20.1f, 80f];
        ChannelFlags[] flags = [ChannelFlags.None, ChannelFlags.Open | ChannelFlags.Named, ChannelFlags.Locked, ChannelFlags.SetAside | ChannelFlags.Muted];
        var frame = new byte[ScanFrameEncoder.MeasurementLength(snr.Length)];

        // The header is 14 bytes, all little-endian: the type at 0, the 16-bit 3 at 1, the 32-bit
        // 70 000 at 3, the channel count at 7, the float -2.5 at 9 and the Staying marker at 13.
        // Each channel then adds a level byte and a flags byte, so four channels make 22.
        int length = ScanFrameEncoder.EncodeMeasurement(frame, 3, 70_000, -2.5f, snr, flags, staying: true);

        Assert.Equal(14 + 2 * 4, length);
        Assert.Equal(ScanFrameEncoder.MeasurementType, frame[0]);
        Assert.Equal(3, BinaryPrimitives.ReadUInt16LittleEndian(frame.AsSpan(1)));
        Assert.Equal(70_000u, BinaryPrimitives.ReadUInt32LittleEndian(frame.AsSpan(3)));
        Assert.Equal(4, BinaryPrimitives.ReadUInt16LittleEndian(frame.AsSpan(7)));
        Assert.Equal(-2.5f, BinaryPrimitives.ReadSingleLittleEndian(frame.AsSpan(9)));
        Assert.Equal(ScanFrameEncoder.Staying, frame[13]);
        // dB = snrMinDb + level × snrStepDb, clamped at both ends.
        float[] decoded = [.. Enumerable.Range(0, 4).Select(i => ScanFrameEncoder.SnrMinDb + frame[14 + 2 * i] * ScanFrameEncoder.SnrStepDb)];
        // With levels counted from -5 dB in 0.25 dB steps, -10 clamps to level 0. 10 is level 60,
        // and 20.1 falls on level 100, which reads back as 20. 80 clamps to level 255, which reads
        // back as 58.75.
        Assert.Equal([-5f, 10f, 20f, -5f + 255 * 0.25f], decoded);
        Assert.Equal(flags, Enumerable.Range(0, 4).Select(i => (ChannelFlags)frame[14 + 2 * i + 1]));

        // Three flags against four levels are refused.
        Assert.Throws<ArgumentException>(() => ScanFrameEncoder.EncodeMeasurement(frame, 0, 0, 0, snr, flags.AsSpan(1)));
    }

    [Fact]
    public void TheDecimatorKeepsTheOpenChannelOfEachBar()
    {
        // Six airband channels and two marine ones on one screen: at most four bars.
        ScanLayout layout = ScanLayout.Create(
            [[.. Enumerable.Range(0, 6).Select(i => Channel(118_000_000 + i * 25_000)), Channel(156_000_000, "Marine"), Channel(156_025_000, "Marine")]]);

        // Create returns null when every channel already fits in its own bar, as with maxBars 8.
        ScanDecimator decimator = ScanDecimator.Create(layout, maxBars: 4)!;

        Assert.Null(ScanDecimator.Create(layout, maxBars: 8));
        // Two per bar puts the six airband channels into three bars and the two marine ones into a
        // fourth, the bar of channel 7.
        Assert.Equal(2, decimator.ChannelsPerBar);
        // Bars never mix ranges.
        Assert.Equal(["Airband", "Airband", "Airband", "Marine"], decimator.Layout.Channels.Select(bar => bar.RangeName));
        Assert.Equal(3, decimator.BarOf(7));

        // By pairs: bar 0 keeps the open 5 over 30, bar 1 keeps 2 over 1, bar 2 keeps the first of
        // two 3s (the unmuted one), and bar 3 keeps 0.
        float[] snr = [30f, 5f, 1f, 2f, 3f, 3f, 0f, 0f];
        ChannelFlags[] flags = [ChannelFlags.None, ChannelFlags.Open, ChannelFlags.None, ChannelFlags.None, ChannelFlags.None, ChannelFlags.Muted, ChannelFlags.None, ChannelFlags.None];
        var frame = new byte[ScanFrameEncoder.MeasurementLength(8)];
        ScanFrameEncoder.EncodeMeasurement(frame, 0, 0, 0f, snr, flags);
        var bars = new byte[ScanFrameEncoder.MeasurementLength(4)];

        // Decimate returns the bytes written, and the count at byte 7 drops from 8 to 4.
        Assert.Equal(bars.Length, decimator.Decimate(frame, bars));
        Assert.Equal(4, BinaryPrimitives.ReadUInt16LittleEndian(bars.AsSpan(7)));
        // The open channel beats a louder one; otherwise the louder wins, and a tie keeps the first.
        Assert.Equal(
            [(ScanFrameEncoder.QuantizeSnr(5f), ChannelFlags.Open), (ScanFrameEncoder.QuantizeSnr(2f), ChannelFlags.None),
             (ScanFrameEncoder.QuantizeSnr(3f), ChannelFlags.None), (ScanFrameEncoder.QuantizeSnr(0f), ChannelFlags.None)],
            Enumerable.Range(0, 4).Select(bar => (bars[14 + 2 * bar], (ChannelFlags)bars[15 + 2 * bar])));
    }

    // Services

    [Fact]
    public void TheScanStreamSendsTheLayoutWithItsLabels()
    {
        using ServiceProvider services = new ServiceCollection().AddLogging().AddSelrovelUi().BuildServiceProvider();
        var hub = services.GetRequiredService<ScanFrameHub>();
        using ScanFrameSubscription subscription = hub.Subscribe();

        // The subscription was taken before SetLayout, and the layout arrives on it as a text
        // message holding JSON.
        hub.SetLayout(ScanLayout.Create([[Channel(118_000_000), Channel(118_025_000)]]));

        Assert.True(subscription.TryRead(out ScanMessage message));
        Assert.True(message.IsText);
        using JsonDocument layout = JsonDocument.Parse(Encoding.UTF8.GetString(message.Payload.Span));
        Assert.Equal("layout", layout.RootElement.GetProperty("type").GetString());
        Assert.All(layout.RootElement.GetProperty("channels").EnumerateArray(), channel => Assert.False(string.IsNullOrEmpty(channel.GetProperty("label").GetString())));
        Assert.NotEmpty(layout.RootElement.GetProperty("labels").EnumerateArray());
        // The guides are the page's own: another page gets others.
        using IServiceScope one = services.CreateScope(), two = services.CreateScope();
        // Two scopes give two instances, so SettingsGuide is registered per scope.
        Assert.NotSame(one.ServiceProvider.GetRequiredService<SettingsGuide>(), two.ServiceProvider.GetRequiredService<SettingsGuide>());
    }

    // Keyboard focus

    [Fact]
    public async Task FocusMovesStartedTogetherShareOneImport()
    {
        var js = new ScriptStandIn();
        var focus = new Selrovel.Ui.Components.KeyboardFocus(js);

        // Both moves start while the import is pending, and only one import is asked for, so the
        // second waits on the first.
        ValueTask first = focus.MoveToAsync("a"), second = focus.MoveToAsync("b");
        Assert.Single(js.Imports);
        js.Imports[0].SetResult(js);
        await first;
        await second;

        // Order() sorts the moves, leaving which ran first unchecked.
        Assert.Equal(["a", "b"], js.Moves.Order());
    }

    /// <summary>A page's scripts: imports wait until the test lets them finish; moves are noted.</summary>
    private sealed class ScriptStandIn : Microsoft.JSInterop.IJSRuntime, Microsoft.JSInterop.IJSObjectReference
    {
        public List<TaskCompletionSource<Microsoft.JSInterop.IJSObjectReference>> Imports { get; } = [];
        public List<string> Moves { get; } = [];

        /// <summary>
        /// A call named import gets a task that stays open until the test completes its source; any
        /// other call counts as a move, with its first argument recorded and default returned.
        /// </summary>
        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, object?[]? args)
        {
            if (identifier == "import")
            {
                var import = new TaskCompletionSource<Microsoft.JSInterop.IJSObjectReference>();
                Imports.Add(import);
                return new ValueTask<TValue>(import.Task.ContinueWith(task => (TValue)task.Result, TaskScheduler.Default));
            }
            Moves.Add((string)args![0]!);
            return ValueTask.FromResult(default(TValue)!);
        }

        public ValueTask<TValue> InvokeAsync<TValue>(string identifier, CancellationToken cancellationToken, object?[]? args) =>
            InvokeAsync<TValue>(identifier, args);

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
    }

    // The first-run guide

    [Fact]
    public async Task TheGuideOpensWhereItsChannelsComeFrom()
    {
        using ServiceProvider services = new ServiceCollection().AddLogging().AddSelrovelUi()
            .AddSingleton(System.Reflection.DispatchProxy.Create<IScannerControl, NothingDone>()).BuildServiceProvider();
        // The proxy routes every IScannerControl call to NothingDone.Invoke; the snapshot turns
        // the guide on for a region with one listed entry.
        services.GetRequiredService<ScannerState>().Update(new ScannerSnapshot
            { ShowGuide = true, Region = "europe", Regions = [new RegionView("europe", ["A band plan"])] });
        using var page = new PageStandIn(services);

        await page.RenderAsync<Selrovel.Ui.Components.FirstRunGuide>();
        // Clicks the handler recorded for that id; afterwards no render may have failed, and
        // guide-sources must have been sent with a class attribute.
        await page.ClickAsync("guide-sources-toggle");

        Assert.Empty(page.Failures);
        Assert.Contains(("guide-sources", "class"), page.Attributes.Keys);
    }

    /// <summary>A control that does nothing, for a component that is only looked at.</summary>
    public class NothingDone : System.Reflection.DispatchProxy
    {
        /// <summary>
        /// Value-type results come back as a new default such as 0 or false; void and reference
        /// types come back null. DispatchProxy.Create needs this class to be non-sealed with a
        /// parameterless constructor.
        /// </summary>
        protected override object? Invoke(System.Reflection.MethodInfo? method, object?[]? args) =>
            method!.ReturnType.IsValueType && method.ReturnType != typeof(void) ? Activator.CreateInstance(method.ReturnType) : null;
    }

    /// <summary>
    /// A page with no browser: renders a component, keeps each element's attributes and click
    /// handlers by the element's id, and clicks them as a browser would.
    /// </summary>
    private sealed class PageStandIn(IServiceProvider services)
        : Microsoft.AspNetCore.Components.RenderTree.Renderer(services, Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance)
    {
        /// <summary>
        /// Keyed by element id and attribute name; a later batch overwrites what an earlier one
        /// set.
        /// </summary>
        public Dictionary<(string Id, string Name), string> Attributes { get; } = [];
        /// <summary>
        /// Maps an element id to the renderer's handler id; clicking an id with no onclick throws
        /// from the dictionary.
        /// </summary>
        public Dictionary<string, ulong> Clicks { get; } = [];
        public List<Exception> Failures { get; } = [];

        public override Microsoft.AspNetCore.Components.Dispatcher Dispatcher { get; } = Microsoft.AspNetCore.Components.Dispatcher.CreateDefault();

        /// <summary>
        /// Renderer calls must run on its dispatcher, hence InvokeAsync here and in ClickAsync.
        /// </summary>
        public Task RenderAsync<TComponent>() where TComponent : Microsoft.AspNetCore.Components.IComponent =>
            Dispatcher.InvokeAsync(() => RenderRootComponentAsync(AssignRootComponentId(InstantiateComponent(typeof(TComponent)))));

        public Task ClickAsync(string id) =>
            Dispatcher.InvokeAsync(() => DispatchEventAsync(Clicks[id], null, new Microsoft.AspNetCore.Components.Web.MouseEventArgs()));

        protected override void HandleException(Exception exception) => Failures.Add(exception);

        /// <summary>
        /// An element's attributes are the frames right after it, before its first child;
        /// ElementSubtreeLength counts the element itself, hence the minus one.
        /// </summary>
        protected override Task UpdateDisplayAsync(in Microsoft.AspNetCore.Components.RenderTree.RenderBatch batch)
        {
            var frames = batch.ReferenceFrames;
            for (int i = 0; i < frames.Count; i++)
            {
                var element = frames.Array[i];
                if (element.FrameType != Microsoft.AspNetCore.Components.RenderTree.RenderTreeFrameType.Element)
                    continue;
                var attributes = frames.Array.Skip(i + 1).Take(element.ElementSubtreeLength - 1)
                    .TakeWhile(frame => frame.FrameType == Microsoft.AspNetCore.Components.RenderTree.RenderTreeFrameType.Attribute).ToArray();
                // With no id, FirstOrDefault yields a default frame whose value is null, so the
                // element is skipped.
                if (attributes.FirstOrDefault(frame => frame.AttributeName == "id").AttributeValue is not string id)
                    continue;
                foreach (var attribute in attributes)
                {
                    // An onclick with a handler id holds a delegate, so it is kept as a click;
                    // other attributes are kept only when their value is a string.
                    if (attribute.AttributeEventHandlerId != 0 && attribute.AttributeName == "onclick")
                        Clicks[id] = attribute.AttributeEventHandlerId;
                    else if (attribute.AttributeValue is string value)
                        Attributes[(id, attribute.AttributeName)] = value;
                }
            }
            return Task.CompletedTask;
        }
    }
}
