using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;
using Selrovel.Dsp;
using Selrovel.Engine;
using Selrovel.Ui.State;
using Microsoft.Extensions.Hosting;

namespace Selrovel.App;

/// <summary>
/// Owns every receiver in the box and exposes one scan to everyone at once.
/// </summary>
public sealed partial class ScannerHost : IScannerControl, IHostedService, IDisposable
{
    /// <summary>
    /// Works out what each receiver is for. Receivers that take no part are dropped, the
    /// channels are planned over the rest, and every receiver is rebuilt with its share of
    /// the screens.
    /// </summary>
    private void Replan()
    {
        var active = _lanes.Where(lane => lane.TakesPart).ToArray();
        // Index of each lane within the active set, or -1 for a lane that takes no part; a pin or
        // tag naming an inactive lane is dropped by checking for a negative value here.
        var activeOfLane = _lanes.Select(lane => Array.IndexOf(active, lane)).ToArray();
        // What each receiver is set to when its tuning range is a single frequency.
        var fixedTunings = active.Select(lane => lane.TuningRange.MinHz == lane.TuningRange.MaxHz
            ? (long?)lane.TuningRange.MinHz : null).ToArray();
        // Only receivers that tune freely bound the shared span: its low end is the highest
        // minimum and its high end the lowest maximum, so the span can come out inverted when the
        // ranges do not overlap.
        var tuning = active.Where((lane, index) => fixedTunings[index] is null).ToArray();
        _tunable = tuning.Length == 0
            ? null
            : new TunableSpan(tuning.Max(lane => lane.TuningRange.MinHz),
                tuning.Min(lane => lane.TuningRange.MaxHz));

        // Where each fixed receiver sits, and how far it reaches either side of it.
        var fixedWindows = active.Where((lane, index) => fixedTunings[index] is not null)
            .Select(lane => (centre: lane.TuningRange.MinHz, reach: lane.SampleRateHz * 0.8 / 2.0))
            .ToArray();

        // The span every receiver can cover: that of the narrowest one.
        var widest = active.Length == 0 ? double.MaxValue : active.Min(lane => lane.SampleRateHz) * 0.8;

        var channels = ChannelsToScan();
        // True only when some freely tuning receiver exists and the shared span starts below the
        // shortwave reach.
        var shortwave = _tunable is { } tunable && tunable.MinHz < ShortwaveReachHz;

        // The highest frequency a receiver reaches: the top of a freely tuning one's range, or the
        // top of a fixed one's window.
        var maximumHz = active.Length == 0 ? long.MaxValue : Math.Max(
            tuning.Select(lane => lane.TuningRange.MaxHz).DefaultIfEmpty(0).Max(),
            fixedWindows.Select(window => window.centre + (long)window.reach).DefaultIfEmpty(0).Max());

        var schedulable = new List<ScanChannel>();
        // A shortwave channel is scanned only when the receivers reach down to it.
        schedulable.AddRange(channels.Where(channel => Reached(channel.FrequencyHz)));
        // Each range is expanded into at most 20,000 steps; a range from 100,000,000 to
        // 100,100,000 Hz at 25,000 Hz steps gives 5 channels, at the start and every step to the
        // end inclusive.
        schedulable.AddRange(_ownRanges.SelectMany(range => Enumerable
            .Range(0, (int)Math.Min(20_000L,
                (range.EndHz - range.StartHz) / range.StepHz + 1))
            .Select(i => new ScanChannel(range.StartHz + (long)i * range.StepHz,
                range.BandwidthHz, range.Modulation, range.Name))));
        var unscheduled = schedulable.ToArray();
        // The first channel seen at a frequency wins, so a saved channel below the maximum shadows
        // a range step at the same frequency.
        _bandChannels = unscheduled.DistinctBy(channel => channel.FrequencyHz)
            .ToDictionary(channel => channel.FrequencyHz);

        // A receiver tag pins a saved station onto one receiver.
        var receiverOfChannel = new Dictionary<long, int>();
        HashSet<long> savedOn;
        ScanChannel[] stored;
        using (_namesGate.EnterScope())
        {
            // Tags a saved station carries are read against the chosen set once; the chosen set is
            // cleared only when some station has tags, so a list without tags keeps it for a later
            // pass.
            if (_legacyTagsScanned is { } chosen)
            {
                // Every tag a saved station brought along that was not chosen reads off now.
                if (_saved.Values.Any(channel => channel.Tags.Count > 0))
                {
                    _tagsOff.UnionWith(_saved.Values.SelectMany(channel => channel.Tags)
                        .Where(tag => !chosen.Contains(tag)));
                    _legacyTagsScanned = null;
                    RememberTagRows();
                }
            }

            // A saved station no receiver reaches is left out, as a band channel is.
            savedOn = new HashSet<long>();
            foreach (var frequency in _saved.Values.Where(Enabled)
                         .Select(channel => channel.FrequencyHz).Where(Reached))
                savedOn.Add(frequency);

            foreach (var channel in _saved.Values)
            {
                // A tagged station follows its first matching receiver; an untagged one goes to
                // the untagged receiver only while that is switched on.
                int? lane = channel.Tags.Count > 0
                    ? receiversForTags(channel.Tags).FirstOrDefault()
                    : _untaggedOn ? _untaggedReceiver : null;
                // The lane index is bounds-checked because it comes from settings and may name a
                // receiver that no longer exists or takes no part.
                if (lane is { } l && l < _lanes.Length && activeOfLane[l] >= 0)
                    receiverOfChannel[channel.FrequencyHz] = activeOfLane[l];
            }

            stored = _saved.Values.OrderBy(channel => channel.FrequencyHz)
                .Select(channel => ToScanChannel(channel)).ToArray();
        }

        var storedAt = stored.Select(channel => channel.FrequencyHz).ToHashSet();

        // The pinned stations go first, then the ranges, then the rest of the saved list.
        IReadOnlyList<ScanChannel> grid =
        [
            .. stored.Where(channel => receiverOfChannel.ContainsKey(channel.FrequencyHz)),
            .. unscheduled,
            .. stored.Where(channel => !receiverOfChannel.ContainsKey(channel.FrequencyHz)),
        ];

        // Counts, per range name, the distinct frequencies that fall inside an exclusion; the
        // first occurrence in grid order decides which range a frequency counts under.
        var leftOut = grid
            .DistinctBy(channel => channel.FrequencyHz).Where(channel => Covered(channel.FrequencyHz))
            .GroupBy(channel => channel.RangeName, StringComparer.Ordinal)
            .ToDictionary(band => band.Key, band => band.Count(), StringComparer.Ordinal);
        var bandViews = new List<BandView>();
        // Only enabled tagged stations join the band overview; untagged stations are counted
        // nowhere unless a range supplies them.
        bandViews.AddRange(unscheduled.Concat(stored.Where(channel => _saved[channel.FrequencyHz].Tags.Count > 0 && savedOn.Contains(channel.FrequencyHz)))
            .GroupBy(channel => channel.RangeName, StringComparer.Ordinal).Select(band => new BandView(band.Key ?? "",
                band.DistinctBy(channel => channel.FrequencyHz).Count(),
                IsBandOn(band.Key ?? ""))
            {
                LeftOutCount = leftOut.GetValueOrDefault(band.Key ?? ""),
                ReceiverIndex = _bandReceiver.TryGetValue(band.Key ?? "", out var receiver) ? receiver : null,
                Range = _ownRanges.FirstOrDefault(range => range.Name == band.Key) is { } own
                    ? new RangeView(own.StartHz, own.EndHz, own.StepHz, own.BandwidthHz, ModulationName(own.Modulation))
                    : null,
                FromHz = band.Min(channel => channel.FrequencyHz),
                WidthHz = band.Max(channel => channel.FrequencyHz) - band.Min(channel => channel.FrequencyHz),
            }));
        _bands = [.. bandViews];
        _presets = Presets.For(_bands);

        // A range frequency a saved station already covers is listened to once, as the station.
        IReadOnlyList<ScanChannel> ordered =
        [
            .. stored.Where(channel => receiverOfChannel.ContainsKey(channel.FrequencyHz)),
            .. unscheduled.Where(channel => !savedOn.Contains(channel.FrequencyHz)),
            .. stored.Where(channel => !receiverOfChannel.ContainsKey(channel.FrequencyHz)),
        ];
        // A saved station is scanned while it is switched on, by its tags or as untagged; a band or
        // range channel while its band is.
        IReadOnlyList<ScanChannel> scanned = [.. ordered.Where(channel => storedAt.Contains(channel.FrequencyHz)
            ? savedOn.Contains(channel.FrequencyHz) : IsBandOn(channel.RangeName))];

        // The names are rebuilt only when the channel list is a new instance, so a changed list
        // must come back as a new object to be noticed.
        if (!ReferenceEquals(channels, _plannedChannels))
        {
            _plannedChannels = channels;
            using var names = _namesGate.EnterScope();

            // A grid channel no station covers still earns the name its range gives it.
            _builtInNames = grid.Where(channel => channel.Name is not null)
                .DistinctBy(channel => channel.FrequencyHz)
                .ToFrozenDictionary(channel => channel.FrequencyHz, channel => channel.Name!);
            RenewNames();
        }

        var exclusions = _exclusions.ToArray();
        var distinct = scanned.DistinctBy(channel => channel.FrequencyHz).ToArray();
        _exclusionView = [.. exclusions.Select(span => new ExclusionView(span.StartHz, span.EndHz)
            { ChannelCount = storedAt.Count(hz => span.StartHz <= hz && hz <= span.EndHz) })];
        var pinsNow = new Dictionary<string, int>(_bandReceiver, StringComparer.Ordinal);
        foreach (var (band, receiver) in _iqPins)
            pinsNow[band] = receiver;
        // The planner counts only the receivers that take part.
        var pinnedNames = pinsNow.Where(pin => pin.Value < _lanes.Length && activeOfLane[pin.Value] >= 0)
            .ToDictionary(pin => pin.Key, pin => activeOfLane[pin.Value], StringComparer.Ordinal);
        // With no receivers or nothing to scan, each active receiver gets an empty screen list,
        // keeping planned the same length as active.
        IReadOnlyList<IReadOnlyList<Screen>> planned = !active.Any() || !scanned.Any()
            ? active.Select(_ => Array.Empty<Screen>()).ToArray<IReadOnlyList<Screen>>()
            : LanePlanner.Plan(scanned, exclusions,
                active.Select(lane => lane.SampleRateHz).ToArray(), pinnedNames, fixedTunings,
                receiverOfChannel, active.Select(lane => lane.UsableFraction).ToArray());

        // The screens of every receiver, an inactive one serving nothing.
        IReadOnlyList<IReadOnlyList<Screen>> moduleScreens = [.. _lanes.Select((_, index) =>
            activeOfLane[index] >= 0 ? planned[activeOfLane[index]] : Array.Empty<Screen>())];
        var receiverOfScreen = new List<int>();
        for (var lane = 0; lane < _lanes.Length; lane++)
            receiverOfScreen.AddRange(Enumerable.Repeat(lane, moduleScreens[lane].Count));
        var screens = moduleScreens.SelectMany(lane => lane).ToArray();

        using (_scheduleGate.EnterScope())
        {
            // Pooled only when several receivers all tune freely.
            _pooled = active.Length > 1 && fixedTunings.All(fixedTuning => fixedTuning is null) &&
                      active.All(lane => lane.SampleRateHz >= 2_000_000 && lane.UsableFraction + 1e-9 >= 0.99);
            _scannedChannels = distinct;

            // Home and owner start equal; both are indexed by the flat screen order built above,
            // lane by lane.
            _homeOfScreen = receiverOfScreen.ToArray();
            _ownerOfScreen = receiverOfScreen.ToArray();
            // A screen is pinned when it serves a station or band filed to one receiver.
            _pinnedScreen = screens.Select(screen => screen.Channels.Any(channel =>
                receiverOfChannel.ContainsKey(channel.FrequencyHz) || pinnedNames.ContainsKey(channel.RangeName))).ToArray();
            // -1 until a turn has run the screen.
            _recordedScreen = screens.Select(_ => -1).ToArray();

            _planTunings = !_pooled ? []
                : screens.Select((screen, index) => (screen, index)).Where(it => it.screen.Channels.Count > 0)
                    .Select(it => TuningView(it.index, it.screen)).ToArray();

            // These arrays are sized to the new screen count here, under the same lock, so readers
            // never see them out of step with the plan.
            _measuredAtScreen = new TimeSpan[screens.Length];
            _measuredByScreen = new Lane[screens.Length];
            _notWatchedScreen = new bool[screens.Length];
            _watchScratchScreen = new bool[screens.Length];
        }

        // Pooled, every active receiver gets every screen and serves its own.
        var id = 0;
        for (var i = 0; i < _lanes.Length; i++)
        {
            var serves = Enumerable.Range(0, screens.Length).Select(index => receiverOfScreen[index] == i).ToArray();
            // When pooled, an active lane receives every screen with base id 0 and a mask of the
            // ones it serves; otherwise it gets only its own screens, numbered from a running
            // offset.
            _lanes[i].Rebuild(!_pooled || activeOfLane[i] < 0 ? moduleScreens[i] : screens, _pooled ? 0 : id,
                _pooled ? serves : null);
            // The offset advances even when pooled, so it always equals the flat index of the
            // lane's first screen.
            id += moduleScreens[i].Count;
        }

        _planScreens = moduleScreens.SelectMany(lane => lane).ToArray();
        _receiverOfScreen = receiverOfScreen.ToArray();
        _channelCount = _planScreens.Sum(screen => screen.Channels.Count);
        _plannedFrequencies = _planScreens.SelectMany(screen => screen.Channels)
            .Select(channel => channel.FrequencyHz).ToFrozenSet();

        // Channels in the scan order that sit inside an exclusion are listed as not scanned, each
        // frequency once.
        _notScanned = ordered.DistinctBy(channel => channel.FrequencyHz)
            .Where(channel => Covered(channel.FrequencyHz)).ToArray();

        using (_namesGate.EnterScope()) RenewSavedView();
        PublishLayout();
        PublishState();

        // Whether a saved station is switched on: by one of its tags, or as untagged.
        bool Enabled(Data.StoredChannel channel) => channel.Tags.Count > 0
            ? channel.Tags.Any(tag => !_tagsOff.Contains(tag))
            : _untaggedOn;

        // The receivers filed for the tags of a station that are switched on, in its tags' order.
        IEnumerable<int?> receiversForTags(IEnumerable<string> tags) => tags
            .Where(tag => !_tagsOff.Contains(tag) && _tagReceiver.ContainsKey(tag))
            .Select(tag => (int?)_tagReceiver[tag]);

        // Whether the receivers reach a frequency: below the highest they reach, and shortwave only
        // when they reach down to it.
        bool Reached(long frequencyHz) => frequencyHz < maximumHz && (shortwave || frequencyHz >= ShortwaveReachHz);

        // Whether a frequency sits inside an exclusion.
        bool Covered(long frequencyHz) => _exclusions.Any(span => span.StartHz <= frequencyHz && frequencyHz <= span.EndHz);
    }

    /// <summary>A saved station as the scan takes it: its first tag as its band, and its name.</summary>
    private ScanChannel ToScanChannel(Data.StoredChannel channel) =>
        new(channel.FrequencyHz, channel.BandwidthHz, channel.Modulation,
            channel.Tags.Count > 0 ? channel.Tags[0] : _options.SavedChannelsBandName) { Name = channel.Name };
}
