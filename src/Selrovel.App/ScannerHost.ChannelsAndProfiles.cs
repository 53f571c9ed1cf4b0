/*
 * Carries out the dashboard's commands on receiver lanes, IQ recording, saved channels, tag and
 * band selection, receiver settings and profiles. Each public command wraps its work in Conduct.
 * Changes that alter what is scanned end in WithEveryLaneStopped, either with an empty action just
 * for the stop cycle or with the change applied while lanes are stopped. Lighter per-receiver
 * actions are enqueued on that receiver's lane instead. New state is persisted through _memory and
 * the Remember helpers. ApplyProfile applies many setters at once and gathers whatever they put
 * off into _stopsPutOff, then runs it all under a single WithEveryLaneStopped.
 */
using Selrovel.Data;
using Selrovel.Engine;
using Selrovel.Ui.State;
using Microsoft.Extensions.Hosting;

namespace Selrovel.App;

/// <summary>The scanner behind the dashboard: receivers, memory, jobs, sharing, all one small conductor.</summary>
public sealed partial class ScannerHost : IScannerControl, IHostedService, IDisposable
{
    /// <summary>
    /// Builds a receiver's tuning span from its screen: the low edge of the first channel to the
    /// high edge of the last. Screen.Channels must hold at least one entry, since [0] and [^1] are
    /// read directly, and the span is only meaningful when channels are in ascending frequency.
    /// Example: first channel 100,000,000 Hz at 12,500 Hz bandwidth gives low 99,993,750, and last
    /// channel 100,100,000 Hz at 25,000 Hz gives high 100,112,500.
    /// </summary>
    private static ReceiverTuningView TuningView(int index, Screen screen)
    {
        long low = screen.Channels[0].FrequencyHz - screen.Channels[0].BandwidthHz / 2;
        ScanChannel last = screen.Channels[^1];
        long high = last.FrequencyHz + last.BandwidthHz / 2;

        // Range names are de-duplicated ordinally, keeping the order in which they first appear.
        IReadOnlyList<string> notches = [.. screen.Channels.Select(c => c.RangeName).Distinct(StringComparer.Ordinal)];

        return new(index, low, high, notches);
    }

    /// <summary>Drops the IQ pins held by the lane and restarts every lane.</summary>
    private void ReleaseIqPins(Lane lane)
    {
        // The matching pin names are copied with ToArray first because removing from _iqPins while
        // enumerating it would throw.
        foreach (string name in _iqPins.Where(pin => pin.Value == lane.Index).Select(pin => pin.Key).ToArray())
        {
            _iqPins.Remove(name);
        }

        // The empty action is passed only for the stop-and-resume cycle that WithEveryLaneStopped
        // performs around it.
        WithEveryLaneStopped(() => { });
    }

    public void StopAllIq()
    {
        // Each lane gets StopIqRecording on its own queue rather than having it called directly
        // from here.
        Conduct(() => ToEveryLane(lane => lane.Enqueue(lane.StopIqRecording)));
    }

    public void SetIqDuration(int seconds)
    {
        Conduct(() =>
        {
            // Negative durations are stored as zero, so -5 becomes 0. The clamped value is
            // persisted and then published to the dashboard.
            _iqDuration = Math.Max(0, seconds);
            _memory.Remember(IqDurationKey, _iqDuration);
            PublishState();
        });
    }

    private void NoteIqFull()
    {
        Conduct(() =>
        {
            // Records that IQ recording stopped because storage was full, and publishes that for
            // the dashboard to show.
            _iqStoppedFull = true;
            PublishState();
        });
    }

    /// <summary>
    /// Names a channel, keeping what else is known of it: its saved details, else those of the
    /// band or range channel at that frequency.
    /// </summary>
    public void SaveChannel(long frequencyHz, string name) => Conduct(() =>
    {
        // A saved entry wins over the band channel at the same frequency. If neither exists, the
        // name is dropped. The band! dereferences are reached only when known is null, and the
        // check above guarantees band is then non-null. Tags carry over only from a saved entry;
        // otherwise they start empty.
        _saved.TryGetValue(frequencyHz, out StoredChannel? known);
        _bandChannels.TryGetValue(frequencyHz, out ScanChannel? band);
        if (known is null && band is null) return;
        SaveChannelDetails(new SavedChannelView(frequencyHz, name, known?.BandwidthHz ?? band!.BandwidthHz,
            ModulationName(known?.Modulation ?? band!.Modulation), known?.Tags ?? []));
    });

    public void SaveChannelDetails(SavedChannelView channel)
    {
        Conduct(() =>
        {
            // An invalid channel or an unparsable modulation name is ignored silently, with no
            // error returned to the caller.
            if (ChannelRules.Problem(channel, _tunable) != null || !TryModulation(channel.Modulation, out Modulation modulation))
            {
                return;
            }

            // The frequency is snapped onto the band raster, the name is trimmed and the tags are
            // tidied before storing. This keeps the dictionary key equal to the stored frequency.
            StoredChannel saved = new(
                OnTheBandsRaster(channel.FrequencyHz),
                channel.Name.Trim(),
                channel.BandwidthHz,
                modulation,
                ChannelRules.TidyTags(channel.Tags));
            // The dictionary update and RenewNames happen together under _namesGate.
            lock (_namesGate)
            {
                _saved[saved.FrequencyHz] = saved;
                RenewNames();
            }

            // After the in-memory update, the channel is written to the store, KeepSaved runs and
            // every lane is cycled so scanning reflects the new entry.
            _memory.Do(store => store.Save(saved));
            KeepSaved();
            WithEveryLaneStopped(() => { });
        });
    }

    /// <summary>
    /// Snaps a frequency to a band channel when it lies within a tenth of that channel's bandwidth,
    /// preferring the closest one. An exact key returns at once. If no channel qualifies, the input
    /// comes back unchanged.
    /// </summary>
    private long OnTheBandsRaster(long frequencyHz)
    {
        if (_bandChannels.ContainsKey(frequencyHz))
        {
            return frequencyHz;
        }

        long best = frequencyHz;
        long bestDistance = long.MaxValue;
        foreach (ScanChannel channel in _bandChannels.Values)
        {
            long distance = Math.Abs(channel.FrequencyHz - frequencyHz);
            // Example: a channel at 162,550,000 Hz with 25,000 Hz bandwidth. An input of
            // 162,552,000 is 2,000 away, and 20,000 ≤ 25,000, so it snaps. An input of 162,553,000
            // gives 30,000 and is left as it is. With equal distances, the first channel met is
            // kept because the comparison is a strict <.
            if (distance * 10L <= channel.BandwidthHz && distance < bestDistance)
            {
                bestDistance = distance;
                best = channel.FrequencyHz;
            }
        }

        return best;
    }

    public void ForgetChannel(long frequencyHz)
    {
        Conduct(() =>
        {
            StoredChannel? removed;
            lock (_namesGate)
            {
                // The removed entry is kept so the next step can decide whether scanning has to
                // change.
                _saved.Remove(frequencyHz, out removed);
                RenewNames();
            }

            _memory.Do(store => store.Delete(frequencyHz));
            KeepSaved();

            // Lanes are cycled when the removed entry had tags, when untagged channels are being
            // scanned, when no band channel sits at that frequency, or when the band channel's
            // bandwidth or modulation differs. Otherwise the entry only carried a name over an
            // identical band channel, and announcing names is enough.
            bool rescan = removed is not null
                && (removed.Tags.Count > 0
                    || _untaggedOn
                    || !_bandChannels.TryGetValue(frequencyHz, out ScanChannel? band)
                    || band.BandwidthHz != removed.BandwidthHz
                    || band.Modulation != removed.Modulation);
            if (rescan)
            {
                WithEveryLaneStopped(() => { });
                return;
            }

            AnnounceNames();
        });
    }

    public void SetTagScanned(string tag, bool scanned)
    {
        Conduct(() =>
        {
            // Only a tag already listed in _tagView, matched case-insensitively, can be switched.
            // Null or unknown tags are ignored.
            if (tag is null || !_tagView.Any(view => string.Equals(view.Name, tag, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            // HashSet Add and Remove return true only when membership actually changes, so
            // repeating the same request neither persists nor restarts lanes.
            if (scanned ? _tagsOff.Remove(tag) : _tagsOff.Add(tag))
            {
                RememberTagRows();
                WithEveryLaneStopped(() => { });
            }
        });
    }

    public void SetUntaggedScanned(bool scanned)
    {
        Conduct(() =>
        {
            if (_untaggedOn != scanned)
            {
                _untaggedOn = scanned;
                RememberTagRows();
                WithEveryLaneStopped(() => { });
            }
        });
    }

    public void SetTagReceiver(string tag, int? receiverIndex)
    {
        Conduct(() =>
        {
            if (tag is null || !_tagView.Any(view => string.Equals(view.Name, tag, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            // A null index means unpin the tag. A non-null index must name an existing lane, or
            // the request is ignored.
            if (receiverIndex is int index && LaneAt(index) is null)
            {
                return;
            }

            // Pinning counts as a change when the tag was unpinned or pinned elsewhere. Unpinning
            // counts only when a pin exists.
            bool changed = receiverIndex is int wanted
                ? !_tagReceiver.TryGetValue(tag, out int current) || current != wanted
                : _tagReceiver.ContainsKey(tag);
            if (!changed)
            {
                return;
            }

            if (receiverIndex is int to)
            {
                Run(() => _tagReceiver[tag] = to);
            }
            else
            {
                _tagReceiver.Remove(tag);
            }

            RememberTagReceivers();
            WithEveryLaneStopped(() => { });
        });
    }

    public void SetUntaggedReceiver(int? receiverIndex)
    {
        Conduct(() =>
        {
            if (receiverIndex is int index && LaneAt(index) is null)
            {
                return;
            }

            // Nullable comparison treats null == null as equal, so clearing an already clear pin
            // does nothing.
            if (_untaggedReceiver == receiverIndex)
            {
                return;
            }

            _untaggedReceiver = receiverIndex;
            RememberTagReceivers();
            WithEveryLaneStopped(() => { });
        });
    }

    public void SetSavedScanned(bool scanned)
    {
        Conduct(() =>
        {
            // Turns untagged scanning and every tag on or off together, and cycles lanes only when
            // something actually flipped.
            if (SetTagRows(scanned))
            {
                WithEveryLaneStopped(() => { });
            }
        });
    }

    public void SetEverything(bool on)
    {
        Conduct(() =>
        {
            bool changed = SetTagRows(on);
            // Turning everything on first leaves FM broadcast mode, which is kept apart from the
            // other bands. FM broadcast itself is never added to or removed from _bandsOff here.
            if (on && _broadcastOn)
            {
                SetBroadcast(false);
                changed = true;
            }

            foreach (string band in _bands.Select(view => view.Name).Where(name => name != "FM broadcast"))
            {
                changed |= on ? _bandsOff.Remove(band) : _bandsOff.Add(band);
            }

            // The band set is persisted even when nothing changed. The lane cycle, though, depends
            // on changed.
            RememberBandsOff();
            if (changed)
            {
                WithEveryLaneStopped(() => { });
            }
        });
    }

    /// <summary>
    /// Sets the untagged row and every tag row to the same state, persists them, and reports
    /// whether any of them changed so the caller can decide whether to restart.
    /// </summary>
    private bool SetTagRows(bool on)
    {
        bool changed = _untaggedOn != on;
        _untaggedOn = on;
        foreach (string tag in _tagView.Select(view => view.Name))
        {
            changed |= on ? _tagsOff.Remove(tag) : _tagsOff.Add(tag);
        }

        RememberTagRows();
        return changed;
    }

    public void SetReceiverSetting(int receiverIndex, string settingId, double value)
    {
        Conduct(() =>
        {
            Lane? lane = LaneAt(receiverIndex);
            if (lane is null)
            {
                return;
            }

            // These four settings are applied while every lane is stopped. Any other id is queued
            // on that lane alone and leaves the others running.
            if (settingId is "frequencyOffset" or "directSampling" or "retune" or "bitPacking")
            {
                WithEveryLaneStopped(() => lane.SetSetting(settingId, value));
                return;
            }

            lane.Enqueue(() => lane.SetSetting(settingId, value));
        });
    }

    public void ProtectFromOverload(int receiverIndex)
    {
        Conduct(() =>
        {
            Lane? lane = LaneAt(receiverIndex);
            if (lane is not null)
            {
                lane.Enqueue(lane.ProtectFromOverload);
            }
        });
    }

    public void SetReceiverSampleRate(int receiverIndex, int sampleRateHz)
    {
        Conduct(() =>
        {
            Lane? lane = LaneAt(receiverIndex);
            // Only a rate the receiver itself offers is accepted, and it is applied while lanes
            // are stopped.
            if (lane is not null && lane.Offers(sampleRateHz))
            {
                WithEveryLaneStopped(() => lane.SetSampleRate(sampleRateHz));
            }
        });
    }

    public void SetBandEnabled(string band, bool enabled)
    {
        Conduct(() =>
        {
            // FM broadcast is a mode of its own. It is toggled through SetBroadcast rather than
            // _bandsOff, and only when it is a known band and actually changes.
            if (band == "FM broadcast")
            {
                if (_bands.Any(view => view.Name == band) && _broadcastOn != enabled)
                {
                    SetBroadcast(enabled);
                    WithEveryLaneStopped(() => { });
                }

                return;
            }

            // Enabling another band while broadcast is on leaves broadcast and turns on just that
            // band. Example: with bands FM broadcast, Air and Marine and broadcast on, enabling
            // Air leaves _bandsOff = {Marine}.
            if (_broadcastOn && enabled && _bands.Any(view => view.Name == band))
            {
                SetBroadcast(false);
                _bandsOff.Clear();
                _bandsOff.UnionWith(_bands.Select(view => view.Name).Where(name => name != "FM broadcast" && name != band));
                RememberBandsOff();
                WithEveryLaneStopped(() => { });
                return;
            }

            if (_bands.Any(view => view.Name == band) && (enabled ? _bandsOff.Remove(band) : _bandsOff.Add(band)))
            {
                RememberBandsOff();
                WithEveryLaneStopped(() => { });
            }
        });
    }

    public void SetBandsEnabled(IReadOnlyList<string> bands, bool enabled)
    {
        Conduct(() =>
        {
            // Unknown names and duplicates are dropped, and FM broadcast is split out so it can be
            // handled through SetBroadcast.
            string[] named = bands
                .Where(name => name != "FM broadcast" && _bands.Any(view => view.Name == name))
                .Distinct()
                .ToArray();
            bool broadcast = bands.Contains("FM broadcast") && _bands.Any(view => view.Name == "FM broadcast");

            bool changed = false;
            if (broadcast && _broadcastOn != enabled)
            {
                SetBroadcast(enabled);
                changed = true;
            }

            if (named.Length != 0)
            {
                // This check follows the broadcast step above. If one enabling call names FM
                // broadcast along with other bands, broadcast is switched on there and off here.
                // Every ordinary band is then marked off before the named ones are re-enabled,
                // leaving only the named bands on.
                if (enabled && _broadcastOn)
                {
                    SetBroadcast(false);
                    _bandsOff.UnionWith(_bands.Select(view => view.Name).Where(name => name != "FM broadcast"));
                    changed = true;
                }

                foreach (string band in named)
                {
                    changed |= enabled ? _bandsOff.Remove(band) : _bandsOff.Add(band);
                }

                RememberBandsOff();
            }

            if (changed)
            {
                WithEveryLaneStopped(() => { });
            }
        });
    }

    public void ApplyPreset(string presetId)
    {
        Conduct(() =>
        {
            // The broadcast preset flips broadcast mode, but only when Presets resolves it against
            // the known bands.
            if (presetId == "broadcast" && Presets.BandsOf(presetId, _bands) != null)
            {
                SetBroadcast(!_broadcastOn);
                WithEveryLaneStopped(() => { });
                return;
            }

            // The current on-set excludes FM broadcast and every band in _bandsOff. A null result
            // from Presets.Toggle leaves everything untouched.
            HashSet<string> current = new(
                _bands.Select(band => band.Name).Where(name => name != "FM broadcast" && !_bandsOff.Contains(name)),
                StringComparer.Ordinal);
            IReadOnlySet<string>? on = Presets.Toggle(presetId, _bands, current);
            if (on is not null)
            {
                // A resolved preset leaves broadcast mode and turns on exactly the returned bands.
                SetBroadcast(false);
                _bandsOff.Clear();
                _bandsOff.UnionWith(_bands.Select(band => band.Name).Where(name => name != "FM broadcast" && !on.Contains(name)));
                RememberBandsOff();
                WithEveryLaneStopped(() => { });
            }
        });
    }

    public void SaveProfile(string name)
    {
        Conduct(() =>
        {
            // A name that Profiles.Problem rejects against the existing names is dropped silently.
            if (Profiles.Problem(name, [.. _profiles.Select(existing => existing.Name)]) != null)
            {
                return;
            }

            Profile profile = Profiles.Capture(name, Snapshot());
            // Any profile with the same name, as Profiles.SameName judges it, is replaced. The new
            // capture is appended, so an overwritten profile moves to the end of the list.
            _profiles.RemoveAll(other => Profiles.SameName(other.Name, profile.Name));
            _profiles.Add(profile);
            RememberProfiles();
        });
    }

    public void DeleteProfile(string name)
    {
        Conduct(() =>
        {
            // Persists only when at least one profile was actually removed.
            if (name is not null && _profiles.RemoveAll(profile => Profiles.SameName(profile.Name, name)) > 0)
            {
                RememberProfiles();
            }
        });
    }

    public void ApplyProfile(string name)
    {
        Conduct(() =>
        {
            Profile? profile = name is null ? null : _profiles.Find(candidate => Profiles.SameName(candidate.Name, name));
            if (profile is null)
            {
                return;
            }

            // Region and recording setup are applied before the put-off window opens, so they are
            // not part of the batched stop below.
            ProfileSettings? settings = profile.Settings;
            if (settings is not null)
            {
                SetRegionNow(settings.Region);
                if (settings.RecordingSettings is { } recording)
                {
                    SetUpRecordingNow(recording);
                }
            }

            // A fresh list is installed before the setters run. The finally block runs whatever
            // was collected in it inside one WithEveryLaneStopped, and resets the field even if a
            // setter throws.
            _stopsPutOff = new List<Action>();
            try
            {
                SetBroadcast(profile.BandsOn.Contains("FM broadcast"));
                _bandsOff.Clear();
                // Every band not named in BandsOn is marked off, including FM broadcast when it is
                // absent. Broadcast mode itself is set from whether BandsOn contains it.
                _bandsOff.UnionWith(_bands.Select(band => band.Name).Where(band => !profile.BandsOn.Contains(band)));
                RememberBandsOff();

                _tagsOff.Clear();
                // Profile tags are matched case-insensitively, so a tag stored in different case
                // still counts as on. A profile without UntaggedOn turns untagged scanning on.
                _tagsOff.UnionWith(_tagView.Select(view => view.Name)
                    .Where(tag => !profile.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase)));
                _untaggedOn = profile.UntaggedOn ?? true;
                RememberTagRows();

                _tagReceiver.Clear();
                // Tag pins and the untagged pin are kept only for indices from 0 up to
                // MaxReceivers - 1. Others are discarded, and a discarded untagged pin becomes
                // null.
                foreach ((string tag, int receiver) in (profile.TagReceivers ?? new Dictionary<string, int>())
                    .Where(pin => pin.Value >= 0 && pin.Value < MaxReceivers))
                {
                    _tagReceiver[tag] = receiver;
                }

                _untaggedReceiver = profile.UntaggedReceiver is int untagged && untagged >= 0 && untagged < MaxReceivers ? untagged : null;
                RememberTagReceivers();

                _bandReceiver.Clear();
                // Band pins are kept only for bands present in _bands.
                foreach ((string band, int receiver) in profile.BandReceivers
                    .Where(pin => _bands.Any(view => view.Name == pin.Key)))
                {
                    _bandReceiver[band] = receiver;
                }

                RememberBandReceivers();

                if (settings is not null)
                {
                    SetVolumeNow(settings.Volume);
                    SetSpeechOnlyNow(settings.SpeechOnly);
                    if (settings.Digital is bool digital)
                    {
                        SetDigitalNow(digital);
                    }

                    if (settings.OneAtATime is bool oneAtATime)
                    {
                        SetOneAtATimeNow(oneAtATime);
                    }

                    SetAllHeldSkipNow(settings.AllHeldSkipOn, settings.AllHeldSkipSeconds);
                    if (settings.SquelchHoldSeconds is double holdSeconds)
                    {
                        SetSquelchHoldNow(holdSeconds);
                    }

                    if (settings.SquelchCloseBelowDb is double closeBelowDb)
                    {
                        SetSquelchCloseBelowNow(closeBelowDb);
                    }

                    if (settings.OneChannelPerTransmission is bool onePerTransmission)
                    {
                        SetOneChannelPerTransmissionNow(onePerTransmission);
                    }

                    SetDecodeMorseNow(settings.DecodeMorse);
                    SetWaterfallShownNow(settings.ShowWaterfall);
                    SetWaterfallHeightNow(settings.WaterfallHeight);
                    SetChartFramesPerSecondNow(settings.ChartFramesPerSecond);
                    SetSpectrumDetailNow(settings.SpectrumDetail);
                    if (settings.ScanCheck is string scanCheck)
                    {
                        SetScanCheckNow(scanCheck);
                    }

                    ReplaceExclusions(settings.Exclusions);
                    SetRecordingNow(settings.Recording);
                    ChooseTranscriptionModelNow(settings.TranscriptionModel);
                    SetTranscriptionLanguageNow(settings.TranscriptionLanguage);
                    SetTranscriptionNow(settings.TranscriptionOn);

                    // Audio sharing is touched only for a port in 1..65535 and only when the on
                    // state or port differs from what is running. Raw sharing and raw names follow
                    // the same rule below.
                    if (settings.AudioSharePort is >= 1 and <= 65535
                        && (settings.AudioShareOn != _shareView.IsOn || settings.AudioSharePort != _shareView.Port))
                    {
                        SetAudioSharingNow(settings.AudioShareOn, settings.AudioSharePort);
                    }

                    if (settings.RawPerReceiver is bool rawPerReceiver && rawPerReceiver != _rawPerReceiver)
                    {
                        SetRawStreamsNow(rawPerReceiver);
                    }

                    if (settings.RawShareOn is bool rawShareOn
                        && settings.RawSharePort is int rawSharePort and >= 1 and <= 65535
                        && (rawShareOn != _rawShareView.IsOn || rawSharePort != _rawShareView.Port))
                    {
                        SetRawSharingNow(rawShareOn, rawSharePort);
                    }

                    if (settings.RawNamesOn is bool rawNamesOn
                        && settings.RawNamesPort is int rawNamesPort and >= 1 and <= 65535
                        && (rawNamesOn != _rawNamesView.IsOn || rawNamesPort != _rawNamesView.Port))
                    {
                        SetRawNamesNow(rawNamesOn, rawNamesPort);
                    }
                }

                // Squelch is clamped to the allowed range, persisted, then pushed to every lane.
                _squelchDb = Math.Clamp(profile.SquelchDb, MinSquelchDb, MaxSquelchDb);
                _memory.Remember(SquelchKey, _squelchDb);
                ToEveryLane(lane => lane.SetSquelch(_squelchDb));
            }
            finally
            {
                // The list is read into a local before the field is cleared, so the deferred
                // changes still run after _stopsPutOff is set back to null.
                List<Action> putOff = _stopsPutOff;
                _stopsPutOff = null!;
                WithEveryLaneStopped(() => putOff.ForEach(change => change()));
            }
        });
    }
}
