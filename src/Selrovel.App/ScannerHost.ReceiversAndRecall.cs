/*
 * Builds receivers from receiver specs, keeps the frequency-name tables and saved-channel views up
 * to date, and rebuilds today's heard lists from the activity store. CreateBareReceiver checks the
 * spec's Kind string against each known kind in turn. Hardware kinds reuse a native library cached
 * in a field, and fall back to an UnavailableReceiver when construction throws the caught
 * exception type; a kind not matched gets a simulated receiver. RenewNames merges names and then
 * rebuilds the saved and tag views. StartFreshList, RecentSince and the two recall methods share
 * the fresh-start moment, and they change the heard lists only under _stateGate.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Selrovel.Audio;
using Selrovel.Data;
using Selrovel.Devices;
using Selrovel.Devices.Airspy;
using Selrovel.Devices.AirspyHf;
using Selrovel.Devices.BladeRf;
using Selrovel.Devices.Fobos;
using Selrovel.Devices.HackRf;
using Selrovel.Devices.RtlSdr;
using Selrovel.Devices.Sdrplay;
using Selrovel.Dsp;
using Selrovel.Engine;
using Selrovel.Recording;
using Selrovel.Simulation;
using Selrovel.Transcription;
using Selrovel.Ui.State;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace Selrovel.App;

public sealed partial class ScannerHost : IScannerControl, IHostedService, IDisposable
{
    /// <summary>
    /// Reads zero when no recorder exists.
    /// </summary>
    public long RecordingDrops => _recorder?.DroppedSamples ?? 0;

    /// <summary>
    /// Kind is compared with ==, so it is case-sensitive. For airspy, airspyhf and hydrasdr, Host
    /// is parsed as hexadecimal before the try block, so a parse failure leaves this method instead
    /// of becoming an UnavailableReceiver. For example, Host "1A2B" gives serial 6699.
    /// </summary>
    private IReceiver CreateBareReceiver(ReceiverSpec spec)
    {
        // The rtl_tcp settings follow the current OS unless the options force OnWindows. Both the
        // rtltcp and rtlusb kinds use them.
        var rtlTcp = RtlTcpOptions.For(_options.OnWindows ?? OperatingSystem.IsWindows());

        if (spec.Kind == "rtltcp")
        {
            return new RtlTcpReceiver(spec.Host, spec.Port, rtlTcp);
        }

        if (spec.Kind == "rtlusb")
        {
            // Without Programs there is nothing to launch, so the result is an UnavailableReceiver
            // with NoDevice. Otherwise the callback reports a device index as taken when another
            // rtlusb lane has Host "#index"; for example, index 1 is taken if another lane uses
            // "#1".
            return _options.Programs is not { } programs
                ? new UnavailableReceiver(new ReceiverInfo("rtlusb", "RTL-SDR", spec.Host),
                    new ReceiverException(ReceiverProblem.NoDevice, "No rtl_tcp to run."))
                : new RtlSdrReceiver(new RtlTcpProgram(programs), spec.Host, spec.Port, _time,
                    rtlTcp, index => _lanes.Any(lane => lane.Spec != spec && lane.Spec.Kind == "rtlusb"
                        && lane.Spec.Host == $"#{index}"));
        }

        if (spec.Kind == "airspy")
        {
            var serial = ulong.Parse(spec.Host, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
            try
            {
                // ??= keeps the first library chosen, whether injected through options or created
                // here, and every later airspy receiver reuses it.
                var native = _airspy ??= _options.Airspy ?? new AirspyNativeLibrary();
                return new AirspyReceiver(native, serial);
            }
            catch (AirspyException error)
            {
                // Only AirspyException is turned into an unavailable receiver; other exceptions
                // propagate.
                return new UnavailableReceiver(new ReceiverInfo("airspy", "Airspy", spec.Host), error);
            }
        }

        if (spec.Kind == "hackrf")
        {
            try
            {
                var native = _hackrf ??= _options.HackRf ?? new HackRfNativeLibrary();
                return new HackRfReceiver(native, spec.Host);
            }
            catch (ReceiverException error)
            {
                return new UnavailableReceiver(new ReceiverInfo("hackrf", "HackRF", spec.Host), error);
            }
        }

        if (spec.Kind == "bladerf")
        {
            try
            {
                var native = _bladerf ??= _options.BladeRf ?? new BladeRfNativeLibrary();
                return new BladeRfReceiver(native, spec.Host);
            }
            catch (ReceiverException error)
            {
                return new UnavailableReceiver(new ReceiverInfo("bladerf", "bladeRF", spec.Host), error);
            }
        }

        if (spec.Kind == "airspyhf")
        {
            var serial = ulong.Parse(spec.Host, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
            try
            {
                var native = _airspyHf ??= _options.AirspyHf ?? new AirspyHfNativeLibrary();
                return new AirspyHfReceiver(native, serial);
            }
            catch (ReceiverException error)
            {
                return new UnavailableReceiver(new ReceiverInfo("airspyhf", "Airspy HF+", spec.Host), error);
            }
        }

        if (spec.Kind == "hydrasdr")
        {
            var serial = ulong.Parse(spec.Host, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture);
            try
            {
                var native = _hydrasdr ??= _options.HydraSdr ?? new HydraSdrNativeLibrary();
                // HydraSDR goes through AirspyReceiver with its own family flag, but it keeps a
                // separate cached library.
                return new AirspyReceiver(native, serial, family: AirspyFamily.HydraSdr);
            }
            catch (AirspyException error)
            {
                return new UnavailableReceiver(
                    new ReceiverInfo("hydrasdr", "HydraSDR RFOne", spec.Host), error);
            }
        }

        if (spec.Kind == "sdrplay")
        {
            try
            {
                var native = _sdrplay ??= _options.Sdrplay ?? new SdrplayNativeLibrary();
                return new SdrplayReceiver(native, spec.Host, _options.SdrplayOptions);
            }
            catch (ReceiverException error)
            {
                return new UnavailableReceiver(new ReceiverInfo("sdrplay", "SDRplay RSP", spec.Host), error);
            }
        }

        if (spec.Kind == "fobos")
        {
            try
            {
                var native = _fobos ??= _options.Fobos ?? new FobosNativeLibrary();
                return new FobosReceiver(native, spec.Host);
            }
            catch (ReceiverException error)
            {
                return new UnavailableReceiver(new ReceiverInfo("fobos", "Fobos SDR", spec.Host), error);
            }
        }

        if (spec.Kind == "iqfile")
        {
            // Host is passed straight through, and pacing follows the RealTime option.
            return new IqFileReceiver(spec.Host, new IqFileOptions(Trusted: true, RealTime: _options.RealTime));
        }

        // The first effective channel sets the simulated start frequency; with no channels it
        // starts at 100 MHz.
        var startupFrequency = _options.EffectiveChannels.Count > 0
            ? _options.EffectiveChannels[0].FrequencyHz
            : 100_000_000;

        // Only the receiver made in the faulted position gets the faults, and only once.
        IReadOnlyList<ReceiverFault> faults = Interlocked.Increment(ref _simulatedMade) - 1 != _options.FaultedReceiver
            ? Array.Empty<ReceiverFault>()
            : Interlocked.Exchange(ref _faultsToGive, null) ?? Array.Empty<ReceiverFault>();

        // The faults were chosen from a zero-based count of simulated receivers made. With
        // FaultedReceiver 1, the first one made gets none and the second takes the whole list;
        // Exchange empties the list, so later receivers get none.
        var simulatedOptions = new SimulatedReceiverOptions
        {
            Personality = _options.Personality,
            InitialCenterFrequencyHz = startupFrequency,
            InitialSampleRateHz = _options.SampleRateHz,
            RealTime = _options.RealTime,
            Faults = faults,
        };
        // digitaldemo always uses the digital demo scene, and every other unmatched kind uses the
        // configured scene. FaultWait, when set, replaces Wait through a with-copy.
        var scene = spec.Kind == "digitaldemo" ? DigitalDemo.Scene : _options.Scene;
        return new SimulatedReceiver(scene,
            _options.FaultWait is { } wait ? simulatedOptions with { Wait = wait } : simulatedOptions);
    }

    /// <summary>
    /// Explicit channels win. Otherwise, if any lane is a demo, the demo set is used, including
    /// digital channels when a digitaldemo lane exists; if not, the region's channels are used.
    /// </summary>
    private IReadOnlyList<ScanChannel> ChannelsToScan()
    {
        return _options.Channels
            ?? (_lanes.Any(lane => lane.Spec.Kind is "demo" or "digitaldemo")
                ? DemoScene.ChannelsFor(_region, _lanes.Any(lane => lane.Spec.Kind == "digitaldemo"))
                : _region.Channels);
    }

    /// <summary>
    /// A frequency whose name is empty is left out. A frequency in both lists appears once, because
    /// the second write sets the same key to the same name.
    /// </summary>
    private static Dictionary<long, string> BlockedNames(FrozenDictionary<long, string> names,
        IReadOnlyList<long> locked, IReadOnlyList<long> muted)
    {
        // Locked or muted frequencies keep whatever name they have.
        var blocked = new Dictionary<long, string>();
        foreach (var frequency in locked.Concat(muted))
        {
            if (names.TryGetValue(frequency, out var name) && name.Length > 0)
            {
                blocked[frequency] = name;
            }
        }

        return blocked;
    }

    /// <summary>
    /// Copies the built-in names, lets saved entries overwrite them, and then freezes fresh
    /// snapshots for _names and _savedFrequencies. For example, a built-in "Calling" at a frequency
    /// saved as "Club" becomes "Club". A saved empty name also overwrites.
    /// </summary>
    private void RenewNames()
    {
        var merged = new Dictionary<long, string>(_builtInNames);

        // Saved names override built-in names.
        foreach (var (frequency, stored) in _saved)
        {
            merged[frequency] = stored.Name;
        }

        _names = merged.ToFrozenDictionary();
        _savedFrequencies = _saved.Keys.ToFrozenSet();
        RenewSavedView();
    }

    /// <summary>
    /// Uses _savedFrequencies, so it reflects the saved set only as of the last RenewNames.
    /// </summary>
    private void KeepSaved()
    {
        ToEveryLane(lane => lane.KeepSaved(_savedFrequencies));
    }

    private void RenewSavedView()
    {
        // The planned set is read once, so every row checks IsScanned against the same snapshot.
        var planned = _plannedFrequencies;
        _savedView = _saved.Values.OrderBy(c => c.FrequencyHz)
            .Select(c => new SavedChannelView(c.FrequencyHz, c.Name, c.BandwidthHz, ModulationName(c.Modulation),
                VocabularyLines.Of(c.Tags)) { IsScanned = planned.Contains(c.FrequencyHz) }).ToArray();

        // Tags are grouped and sorted ignoring case. Each group's key is the spelling met first
        // when going in frequency order. A tag shows as on unless it is in _tagsOff, and
        // ReceiverIndex stays null when the tag has no receiver assigned.
        _tagView = _saved.Values.OrderBy(c => c.FrequencyHz)
            .SelectMany(c => VocabularyLines.Of(c.Tags).Select(tag => (tag, c.FrequencyHz)))
            .GroupBy(pair => pair.tag, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.Key, StringComparer.OrdinalIgnoreCase)
            .Select(group => new TagView(group.Key, group.Count(), !_tagsOff.Contains(group.Key))
                { ReceiverIndex = _tagReceiver.TryGetValue(group.Key, out var receiver) ? receiver : null })
            .ToArray();

        // Channels with no tags at all are counted separately from the tag groups.
        _untaggedCount = _saved.Values.Count(channel => channel.Tags.Count == 0);
    }

    /// <summary>
    /// Lets a statement stand where a bool expression is needed; it always returns true after the
    /// action runs.
    /// </summary>
    private static bool Run(Action action) { action(); return true; }

    /// <summary>
    /// The layout is published first, then each lane refreshes its names, and the state goes out
    /// last.
    /// </summary>
    private void AnnounceNames()
    {
        PublishLayout();
        ToEveryLane(lane => lane.RefreshNames());
        PublishState();
    }

    /// <summary>
    /// Flushes the writers only while nothing else is moving them.
    /// </summary>
    private void WriteIfPumpedByHand()
    {
        // When the memory pump is not running, these flushes happen here instead. Transcription is
        // skipped when its option says it waits to be flushed.
        if (!_memory.IsRunning)
        {
            if (!_options.TranscriptionWaitsToBeFlushed) _transcription?.Flush();
            _memory.Flush();
            _recorder?.Flush();
            _iqRecorder?.Flush();
        }
    }

    /// <summary>
    /// With no since, the search starts at DateTimeOffset.MinValue, so only limit and before bound
    /// it.
    /// </summary>
    public IReadOnlyList<ActivityEntry> ReadActivity(int limit, DateTimeOffset? since = null,
        DateTimeOffset? before = null) => _memory.GetActivity(limit, since ?? DateTimeOffset.MinValue, before);

    /// <summary>
    /// Local midnight of the current date, using the offset that applies now.
    /// </summary>
    private DateTimeOffset StartOfToday()
    {
        var now = _time.GetLocalNow();
        return new DateTimeOffset(now.Date, now.Offset);
    }

    /// <summary>
    /// Drops both heard lists' entries from before local midnight, under the same lock the recall
    /// methods use.
    /// </summary>
    private void ForgetYesterday()
    {
        var today = StartOfToday();
        lock (_stateGate)
        {
            _recent.RemoveAll(heard => heard.At < today);
            _digitalHeard.RemoveAll(heard => heard.At < today);
        }
    }

    public DateTimeOffset? FreshStartAt => _freshStartAt;

    /// <summary>
    /// Starts the list over, so that only what comes after counts as recent.
    /// </summary>
    public void StartFreshList() => Conduct(() =>
    {
        var moment = _time.GetUtcNow();
        // Cuts the time to whole milliseconds, so the value in memory equals the one stored and
        // read back. For example, .1234567 seconds becomes .123.
        moment = DateTimeOffset.FromUnixTimeMilliseconds(moment.ToUnixTimeMilliseconds());
        _freshStartAt = moment;
        // Stored as Unix milliseconds in an invariant-culture string.
        _memory.Do(store => store.SetSetting(FreshStartKey,
            moment.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture)));
        lock (_stateGate)
        {
            _recent.Clear();
            _digitalHeard.Clear();
            // A re-read after this must not find what was read before it.
            _conversation.Clear();
            // Resets the window and marks the log as having nothing older, and the version bump
            // tells readers the conversation changed.
            _conversationLimit = ConversationLength;
            _olderInLog = false;
            _conversationVersion++;
        }
        // Published even though nothing new came down from the antenna.
        PublishState();
    });

    /// <summary>
    /// Since the start of today, or since the fresh start if that came later.
    /// </summary>
    private DateTimeOffset RecentSince()
    {
        // With no fresh start, this is local midnight. A fresh start at 09:00 today gives 09:00;
        // one from yesterday gives today's midnight.
        if (_freshStartAt is not { } freshStart) return StartOfToday();
        var today = StartOfToday();
        return freshStart > today ? freshStart : today;
    }

    /// <summary>
    /// What came on air today.
    /// </summary>
    private void RecallRecent()
    {
        var zone = _time.LocalTimeZone;
        // Reads at most 10000 entries. Grouping keeps the order of first appearance, so each
        // frequency's first entry supplies its details and the group size is its count. Take caps
        // the number of frequencies, and the rows are appended to _recent, not replacing it.
        var todays = _memory.GetActivity(10000, RecentSince());
        lock (_stateGate)
        {
            _recent.AddRange(todays
                .GroupBy(entry => entry.FrequencyHz)
                .Take(MaxRecent)
                .Select(heard =>
                {
                    var last = heard.First();
                    return new Heard(
                        last.FrequencyHz, last.Band, last.Modulation, last.PeakSnrDb, last.CtcssHz,
                        TimeZoneInfo.ConvertTime(last.EndedAt, zone), last.Duration, heard.Count(), last.Receiver)
                    {
                        DcsCode = last.DcsCode,
                        HadVoice = last.HadVoice,
                        RecordingPath = last.RecordingPath,
                        Text = string.IsNullOrWhiteSpace(last.Text) ? null : last.Text,
                        Parts = Said(last.Parts),
                    };
                }));
        }
    }

    /// <summary>
    /// What a digital decoder has announced today.
    /// </summary>
    private void RecallDigital()
    {
        var zone = _time.LocalTimeZone;
        // Uses the same window and the same 10000-entry cap as RecallRecent. Entries without a
        // protocol are dropped before grouping, so frequencies heard only in analog never appear
        // here.
        var rows = _memory.GetActivity(10000, RecentSince());
        lock (_stateGate)
        {
            // One per frequency, only for entries that carry a protocol.
            _digitalHeard.AddRange(rows
                .Where(entry => entry.Protocol is not null)
                .GroupBy(entry => entry.FrequencyHz)
                .Take(MaxDigitalHeard)
                .Select(heard =>
                {
                    // The naming details come from the first entry of the same protocol that carries a system.
                    var last = heard.First();
                    // When no entry of that protocol names a system, the first entry supplies
                    // those fields as well.
                    var named = heard.FirstOrDefault(entry => entry.Protocol == last.Protocol && entry.System is not null) ?? last;
                    return new Heard(last.FrequencyHz, last.Band, last.Modulation, last.PeakSnrDb,
                        last.CtcssHz, TimeZoneInfo.ConvertTime(last.EndedAt, zone), last.Duration, heard.Count(),
                        last.Receiver)
                    {
                        Protocol = last.Protocol,
                        System = named.System,
                        Talkgroup = named.Talkgroup,
                        Radio = named.Radio,
                        Encrypted = named.Encrypted,
                        RecordingPath = last.RecordingPath,
                    };
                }));
        }
    }
}
