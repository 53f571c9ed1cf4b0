using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using Selrovel.App.Diagnostics;
using Selrovel.Data;
using Selrovel.Dsp.Digital.P25;
using Selrovel.Engine;
using Selrovel.Transcription;
using Selrovel.Ui.State;

using Microsoft.Extensions.Hosting;


namespace Selrovel.App;

/// <summary>
/// Scanners over the selected set, each receiving the band on its own <see cref="Lane"/>.
/// </summary>
public sealed partial class ScannerHost : IScannerControl, IHostedService, IDisposable
{
    /// <param name="receiverIndex">Which receiver heard it, zero where there is one – the <see cref="ActivityEntry.Receiver"/> it is reported under.</param>
    private void NoteHeard(
        Vfo vfo,
        int receiverIndex,
        TimeSpan duration,
        string? recording,
        float[]? speech = null,
        DateTimeOffset? startedAt = null,
        IReadOnlyList<MorseSpan>? morse = null,
        IReadOnlyList<SpeechStretch>? stretches = null,
        bool lostSamples = false)
    {
        // The tone of a call heard badly is not reported at all: a tone mended over the
        // channel would be a tone no one sent.
        double? ctcss = lostSamples ? null : vfo.CtcssHz;
        int? dcs = lostSamples ? null : vfo.DcsCode;
        // Rounded, so the log names the millisecond that will be on the recording and in the
        // transcript.
        duration = TimeSpan.FromMilliseconds(Math.Round(duration.TotalMilliseconds));
        // The log's clock is the scanner's machine's, which may be in another zone to the one
        // the scanner treats time in; a travelling or remote operator wants the place's.
        DateTimeOffset ended = _time.GetLocalNow();
        // Dropping to whole Unix milliseconds first makes the time match the millisecond used on
        // the recording and in the transcript.
        ended = TimeZoneInfo.ConvertTime(DateTimeOffset.FromUnixTimeMilliseconds(ended.ToUnixTimeMilliseconds()), _time.LocalTimeZone);

        DigitalCallView? call = CallForPages(vfo);

        ActivityEntry entry = new(
            ended.ToUniversalTime(),
            duration,
            vfo.FrequencyHz,
            _names.GetValueOrDefault(vfo.FrequencyHz),
            vfo.RangeName,
            ModulationName(vfo.Modulation),
            vfo.BandwidthHz,
            Math.Round(vfo.PeakSnrDb, 1),
            ctcss,
            dcs,
            vfo.HeardVoice,
            receiverIndex) { RecordingPath = recording, Parts = morse is { Count: > 0 } ? PartsOf(morse, stretches ?? []) : null, Protocol = ProtocolName(vfo.Protocol), System = call is null ? null : SystemName(ProtocolName(vfo.Protocol) ?? string.Empty, call), Talkgroup = call is { Mcc: not null } or { TrunkNet: not null, Source: 0, Destination: 0 } ? null : (call is { DestinationText: { } toTower } ? toTower : (call is null ? null : (call is { Group: true } ? call.Destination.ToString(CultureInfo.InvariantCulture) : FormattableString.Invariant($"unit {call.Destination}")))), Radio = call is { SourceText: { } from } ? from : (call is { Source: > 0 } ? call.Source.ToString(CultureInfo.InvariantCulture) : null), Encrypted = call is { Mcc: not null } or { TrunkNet: not null, Source: 0, Destination: 0 } ? null : ProtocolName(vfo.Protocol) == "P25" ? vfo.P25Call?.Encrypted : (call is { Algorithm: null } && ProtocolName(vfo.Protocol) is "DMR" or "NXDN" or "M17") ? call.Encrypted : null };

        _memory.Do(store => store.AddActivity(entry));

        // Only speech parts with audio to send are written, and only when there is a transcriber;
        // the others would never get any text.
        Func<int, bool> writing = i =>
            _transcription is not null
            && entry.Parts is { } said
            && said[i].Kind == ActivityPartKind.Speech
            && StretchOf(said, i, stretches) is { Audio: not null };

        // The recordings list is refreshed only while it is being shown, and only when this
        // recording falls on the day shown, or when no day is chosen.
        if (recording is not null && _recordingsAsked && (_recordingsDay is null || recording.Contains(_recordingsDay, StringComparison.Ordinal)))
            ShowRecordings(_recordingsDay);

        lock (_stateGate)
        {
            int found = _recent.FindIndex(heard => heard.FrequencyHz == vfo.FrequencyHz);
            int count = found >= 0 ? _recent[found].Count + 1 : 1;
            // A call too short to tell speech keeps the voice mark of the last call on this
            // frequency, so a clipped hit does not clear it.
            bool heardVoice = vfo.HeardVoice || (found >= 0 && _recent[found].HadVoice && duration < TooShortToTellSpeech);

            // What it is, when only a sync word says: a digital protocol's word may arrive
            // late, after the voice, so a short hit reads as something else. What was last
            // heard there is better evidence than a signal whose word went with its voice.
            int digitalFound = _digitalHeard.FindIndex(heard => heard.FrequencyHz == vfo.FrequencyHz);
            Heard? digital = found >= 0 && _recent[found].Protocol is not null ? _recent[found]
                : digitalFound >= 0 ? _digitalHeard[digitalFound] : null;
            string? heardProtocol = entry.Protocol ?? digital?.Protocol;
            Heard heard = new(
                vfo.FrequencyHz,
                vfo.RangeName,
                ModulationName(vfo.Modulation),
                Math.Round(vfo.PeakSnrDb, 1),
                ctcss,
                ended,
                duration,
                count,
                receiverIndex) { DcsCode = dcs, Protocol = heardProtocol, Call = call, System = entry.System, Talkgroup = entry.Talkgroup, Radio = entry.Radio, Encrypted = entry.Encrypted, HadVoice = heardVoice, RecordingPath = recording, Parts = Said(entry.Parts, writing) };
            // A hit that decoded no call of its own borrows the last call's details only when the
            // protocol agrees, so the details of one system are never put on another.
            if (call is null && digital is not null && heardProtocol == digital.Protocol)
                heard = heard with { Call = digital.Call, System = digital.System, Talkgroup = digital.Talkgroup, Radio = digital.Radio, Encrypted = digital.Encrypted };

            // The frequency is moved to the front rather than listed twice, so the newest hit
            // comes first and the count carries over.
            if (found >= 0)
                _recent.RemoveAt(found);
            _recent.Insert(0, heard);

            if (heardProtocol is not null)
            {
                int digitalCount = digitalFound >= 0 ? _digitalHeard[digitalFound].Count + 1 : 1;
                if (digitalFound >= 0)
                    _digitalHeard.RemoveAt(digitalFound);
                // The digital list keeps its own count, separate from the recent list's, because
                // one drops frequencies sooner than the other.
                _digitalHeard.Insert(0, heard with { Count = digitalCount });
                if (_digitalHeard.Count > MaxDigitalHeard)
                    _digitalHeard.RemoveAt(_digitalHeard.Count - 1);
            }

            if (entry.Parts is { } said && said.Where((_, i) => writing(i)).Any())
                _partsWaiting[(entry.EndedAt, entry.FrequencyHz)] = said.ToArray();

            if (_recent.Count > MaxRecent)
                _recent.RemoveAt(_recent.Count - 1);

            NoteConversation(entry, startedAt ?? ended - duration, writing);
        }

        // Transcription is started outside the lock, so a slow transcriber never holds up the
        // other lanes.
        Transcribe(speech, entry, ended);
        TranscribeParts(entry, stretches ?? [], ended);

        WriteIfPumpedByHand();
    }

    private void Loop(Lane lane)
    {
        while (!_stopping && !lane.IsRetired)
        {
            // Keeps pumping while there is work, and waits only once a pump finds nothing.
            if (lane.Pump())
                continue;

            // Woken by a command rather than on the next tick.
            lane.WaitForCommand();
        }

        // A retired lane has left the set, so it is disposed here; a lane stopped with the host
        // runs what it still has queued and then stops scanning.
        if (lane.IsRetired)
        {
            lane.Dispose();
            return;
        }

        lane.RunCommands();
        lane.StopScanning(keepIq: false);
    }

    /// <summary>
    /// Makes a change no <see cref="Lane"/> may see half of – the band or the selection – with every lane stopped,
    /// starting again afterwards those that were scanning; while stops are put off, the change is queued instead.
    /// </summary>
    /// <remarks>Only whole-set bookkeeping may be made inside; each lane answers for its own scanning on their return.</remarks>
    private void WithEveryLaneStopped(Action change)
    {
        if (_stopsPutOff is { } deferred)
        {
            deferred.Add(change);
            return;
        }

        // Held against every lane, so none sees the change half made.
        _planLock.EnterWriteLock();
        try
        {
            Lane[] lanes = _lanes;

            // Whether each was scanning, or had nothing to scan while scanning was wanted.
            bool[] wasScanning = lanes.Select(lane => lane.IsScanning || _wantScanning && lane.HasNothingToScan).ToArray();
            foreach (Lane lane in lanes)
                lane.StopScanning(keepIq: true);

            change();
            // The plan is rebuilt while the lock is still held, so no lane starts scanning against
            // an old plan.
            Replan();

            foreach (Lane lane in _lanes)
            {
                int index = Array.IndexOf(lanes, lane);
                // A lane that is new since the change has no earlier state to go back to, so it
                // starts only if scanning is wanted.
                if (index >= 0 ? wasScanning[index] : _wantScanning)
                    lane.StartScanning();
            }
        }
        finally
        {
            _planLock.ExitWriteLock();
        }
    }

    /// <summary>
    /// The poll history of every lane, read at one instant so no second is cut in half between receivers.
    /// </summary>
    private List<ReceiverSecondView> CollectHistory()
    {
        List<ReceiverSecondView> all = [];
        // One time for every lane, so the same second has the same boundary for every receiver.
        DateTimeOffset at = _time.GetLocalNow();
        foreach (Lane lane in _lanes)
            lane.CollectHistory(all, at);
        return all;
    }
}
