using System.Globalization;
using Selrovel.Audio;
using Selrovel.Data;
using Selrovel.Dsp;
using Selrovel.Engine;
using Selrovel.Licensing;
using Selrovel.Simulation;
using Selrovel.Transcription;
using Selrovel.Ui.State;
using Microsoft.Extensions.Logging;

namespace Selrovel.App;

public sealed partial class ScannerHost : IScannerControl
{
    [LoggerMessage(Level = LogLevel.Information, Message = "The raw signal plays to the sound device {Device}.")]
    private partial void LogRawSoundPlaying(string device);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The raw signal is not played to a sound device: {Problem} (asked for {Device}; the devices: {Devices}).")]
    private partial void LogRawSoundNotPlaying(string problem, string device, string devices);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The raw signal could not be played to {Device}.")]
    private partial void LogRawSoundFailed(string device, Exception error);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The sound device playing the raw signal went away: {Device}.")]
    private partial void LogRawSoundLost(string device);

    [LoggerMessage(Level = LogLevel.Information, Message = "Receiver {Receiver}: moved on, {Count} channels let go and skipped for a while")]
    private partial void LogMovedOn(int receiver, int count);

    [LoggerMessage(Level = LogLevel.Information, Message = "Receiver {Receiver}: playing a channel of {Band}")]
    private partial void LogPlaying(int receiver, string band);

    /// <summary>
    /// The stretches of the capture that could be speech: everything outside
    /// the Morse spans, each span widened by <see cref="MorseMargin"/> to both
    /// sides, with half a second as the shortest stretch.
    /// </summary>
    private static List<SpeechStretch> AroundMorse(
        IReadOnlyList<MorseSpan> morse,
        TimeSpan duration,
        ReadOnlySpan<float> speech)
    {
        var stretches = new List<SpeechStretch>();
        var minimum = TimeSpan.FromSeconds(0.5);

        var cursor = TimeSpan.Zero;
        foreach (var part in morse.OrderBy(static part => part.Start))
        {
            // The first stretch runs from zero to the first span's start less the margin; AddSpeechStretch
            // is also given everything it needs to drop a stretch under half a second.
            AddSpeechStretch(cursor, part.Start - MorseMargin, speech, minimum, stretches);
            // Spans may overlap or nest once sorted, so the cursor only moves forward; a short
            // span inside a longer one must not pull it back and let its margin count as speech.
            cursor = part.End + MorseMargin > cursor ? part.End + MorseMargin : cursor;
        }
        // The tail after the last span, or the whole capture when there is no Morse.
        AddSpeechStretch(cursor, duration, speech, minimum, stretches);

        return stretches;
    }

    /// <summary>
    /// The parts of an activity, in time: the Morse as its text, and every
    /// stretch that could be speech as a part with no words yet.
    /// </summary>
    private static ActivityPart[] PartsOf(
        IReadOnlyList<MorseSpan> morse,
        IReadOnlyList<SpeechStretch> speech)
        => morse.Select(part => new ActivityPart(
            ActivityPartKind.Morse, part.Start, part.End, Text: part.Text))
            .Concat(speech.Select(stretch => new ActivityPart(
                ActivityPartKind.Speech, stretch.Start, stretch.End, Text: null)))
            .OrderBy(part => part.Start)
            .ToArray();

    /// <summary>
    /// The parts as the screen shows them, each marked when its words are
    /// still being written.
    /// </summary>
    private static SaidPart[] Said(IReadOnlyList<ActivityPart>? parts, Func<int, bool>? pending = null)
    {
        if (parts is null)
        {
            return [];
        }

        return parts
            .Select((part, index) => new SaidPart(
                part.Kind == ActivityPartKind.Morse ? SaidPartKind.Morse : SaidPartKind.Speech, part.Start, part.Text ?? string.Empty,
                pending?.Invoke(index) == true ? SaidText.Pending
                    : part.Text is null ? SaidText.NotWritten
                    : string.IsNullOrWhiteSpace(part.Text) ? SaidText.Inaudible : SaidText.Written))
            .ToArray();
    }

    /// <summary>
    /// Asks for each stretch of speech its words. A part with no audio kept
    /// for it is not asked for.
    /// </summary>
    private void TranscribeParts(
        ActivityEntry entry, IReadOnlyList<SpeechStretch> speech, DateTimeOffset at)
    {
        var transcription = _transcription;
        var parts = entry.Parts;
        if (transcription is null || parts is null)
        {
            return;
        }

        // The speech stretches come in the same order as the speech parts, so a counter walks both
        // lists together; it advances even when no audio was kept, so later parts stay matched.
        int stretch = 0;
        for (var index = 0; index < parts.Count; index++)
        {
            if (parts[index].Kind != ActivityPartKind.Speech)
            {
                continue;
            }

            var audio = speech[stretch++].Audio;
            if (audio is null)
            {
                continue;
            }

            // Each request gets a fresh key, and the two maps record which activity and which part
            // index its words belong to when they come back.
            var key = Interlocked.Increment(ref _textKeys);
            _awaitingText[key] = (entry.EndedAt, entry.FrequencyHz, at);
            _awaitingPart[key] = index;
            // An empty language setting is passed as null.
            transcription.Enqueue(key, audio, _language.Length == 0 ? null : _language);
        }
    }

    /// <summary>
    /// Writes a stretch of speech's words into its part, and the activity's
    /// words as a whole into the store.
    /// </summary>
    private void OnPartTranscribed(
        int index, string said, (DateTimeOffset EndedAt, long FrequencyHz, DateTimeOffset At) heard)
    {
        ActivityPart[] parts;
        using (_stateGate.EnterScope())
        {
            // The activity may already be complete or gone, or the index may be past its parts;
            // late words are then dropped.
            if (!_partsWaiting.TryGetValue((heard.EndedAt, heard.FrequencyHz), out var current)
                || index >= current.Length)
            {
                return;
            }

            // The parts are copied and not edited in place, so the array already handed to the
            // store or the screen does not change under them.
            parts = [.. current];
            parts[index] = parts[index] with { Text = said };
            // When no part is still waiting for words, nothing needs to keep
            // the record.
            var completed = !parts.Where((part, i) => part.Kind == ActivityPartKind.Speech
                && part.Text is null && IsBeingWritten(heard, i)).Any();
            if (completed)
            {
                _partsWaiting.Remove((heard.EndedAt, heard.FrequencyHz));
            }
            else
            {
                _partsWaiting[(heard.EndedAt, heard.FrequencyHz)] = parts;
            }

            var marks = Said(parts, i => IsBeingWritten(heard, i));
            var recent = _recent.FindIndex(item => item.FrequencyHz == heard.FrequencyHz && item.At == heard.At);
            if (recent >= 0)
            {
                _recent[recent] = _recent[recent] with { Parts = marks };
            }

            NoteConversationParts(heard.EndedAt, heard.FrequencyHz, marks);
        }

        // The store text is built outside the lock from the copied parts, blank answers are
        // skipped, and words are joined with single spaces.
        var words = string.Join(' ', parts
            .Where(part => part.Kind == ActivityPartKind.Speech && !string.IsNullOrWhiteSpace(part.Text))
            .Select(part => part.Text!.Trim()));

        // Parts and text are written for the same activity, keyed by its end time and frequency.
        _memory.Do(store =>
        {
            store.SetActivityParts(heard.EndedAt, heard.FrequencyHz, parts);
            store.SetActivityText(heard.EndedAt, heard.FrequencyHz, words);
        });
    }

    /// <summary>
    /// The stretch of speech for a part of an activity: the speech parts
    /// before it number it, and there is none if none was kept for it.
    /// </summary>
    private static SpeechStretch? StretchOf(
        IReadOnlyList<ActivityPart> parts, int index, IReadOnlyList<SpeechStretch>? stretches)
    {
        // The stretch index is the number of speech parts before this one, e.g. parts [Speech,
        // Morse, Speech] at index 2 give stretch 1.
        var speech = parts.Take(index).Count(part => part.Kind == ActivityPartKind.Speech);
        return stretches is not null && speech < stretches.Count ? stretches[speech] : null;
    }

    /// <summary>
    /// Whether a part of an activity still has words coming: a key the model
    /// was given for that part of that activity is still waiting.
    /// </summary>
    private bool IsBeingWritten(
        (DateTimeOffset EndedAt, long FrequencyHz, DateTimeOffset At) heard, int index)
        => _awaitingPart.Any(waiting => waiting.Value == index
            && _awaitingText.TryGetValue(waiting.Key, out var key)
            && key.EndedAt == heard.EndedAt && key.FrequencyHz == heard.FrequencyHz);

    public void SetRawSharing(bool on, int port) => Conduct(() => SetRawSharingNow(on, port));

    public void SetRawStreams(bool perReceiver) => Conduct(() => SetRawStreamsNow(perReceiver));

    public void SetRawNames(bool on, int port) => Conduct(() => SetRawNamesNow(on, port));

    private void SetRawSharingNow(bool on, int port)
    {
        // Without the LocalAudioShare feature the share is always turned off, whatever was asked,
        // and the stored setting follows what actually happened, not the request.
        ShareRaw(on && Allows(Feature.AudioForOtherPrograms), port);
        // The stored values come from the view after ShareRaw, so a port that could not be opened
        // is remembered as off.
        _memory.Remember(RawShareKey, _rawShareView.IsOn ? 1 : 0);
        _memory.Remember(RawSharePortKey, _rawShareView.Port);
        RefreshRaw();
        TellNames();
        PublishState();
    }

    private void SetRawStreamsNow(bool perReceiver)
    {
        _rawPerReceiver = perReceiver && Allows(Feature.AudioForOtherPrograms);
        _memory.Remember(RawPerReceiverKey, _rawPerReceiver ? 1 : 0);
        if (_rawShareView.IsOn)
        {
            // The choice decides how many ports are asked for.
            ShareRaw(true, _rawShareView.Port);
        }
        TellNames();
        PublishState();
    }

    private void SetRawNamesNow(bool on, int port)
    {
        ShareNames(on && Allows(Feature.AudioForOtherPrograms), port);
        _memory.Remember(RawNamesKey, _rawNamesView.IsOn ? 1 : 0);
        _memory.Remember(RawNamesPortKey, _rawNamesView.Port);
        TellNames();
        PublishState();
    }

    /// <summary>Puts back what was being shared when the last session ended.</summary>
    private void RestoreRawSharing()
    {
        // 7356 is the default when no port is stored.
        var port = (int)(_memory.GetNumber(RawSharePortKey) ?? AudioShareView.DefaultRawPort);
        _rawPerReceiver = _memory.GetNumber(RawPerReceiverKey) == 1 && Allows(Feature.AudioForOtherPrograms);
        if (_memory.GetNumber(RawShareKey) == 1 && Allows(Feature.AudioForOtherPrograms))
        {
            ShareRaw(true, port);
        }
        else
        {
            _rawShareView = new AudioShareView(false, port, null);
        }

        // 7360 is the default names port.
        var namesPort = (int)(_memory.GetNumber(RawNamesPortKey) ?? AudioShareView.DefaultNamesPort);
        if (_memory.GetNumber(RawNamesKey) == 1 && Allows(Feature.AudioForOtherPrograms))
        {
            ShareNames(true, namesPort);
        }
        else
        {
            _rawNamesView = new AudioShareView(false, namesPort, null);
        }

        TellNames();
    }

    /// <summary>Starts or stops sharing the signal on the network.</summary>
    private void ShareRaw(bool on, int port)
    {
        // Existing shares are always closed first, so a port change or a change in receiver count
        // gets a full rebuild and never leaves old ports open.
        CloseRawShares();
        // A port outside 1 to 65535 leaves sharing off with no problem shown.
        if (!on || port < 1 || port > 65535)
        {
            _rawShareView = new AudioShareView(false, port, null);
            return;
        }

        // Per receiver, ports run up from the base, e.g. base 7356 and three receivers give 7356,
        // 7357 and 7358; at least one share is opened even with no receivers.
        var count = _rawPerReceiver ? Math.Max(1, _lanes.Length) : 1;
        var shares = new AudioShare[count];
        try
        {
            for (var index = 0; index < count; index++)
            {
                shares[index] = new AudioShare(port + index,
                    sampleRate: 48_000, queueSeconds: 8.192, channels: 1);
            }
        }
        catch (IOException)
        {
            // If one port is taken, those already opened are closed, so shares are either all up
            // or all down; slots never filled are still null.
            foreach (var share in shares)
            {
                share?.Dispose();
            }

            _rawShareView = new AudioShareView(false, port, "Share_Error_PortInUse");
            return;
        }

        _rawShares = shares;
        _rawShareView = new AudioShareView(true, port, null);
    }

    /// <summary>
    /// Brings the per-receiver shares to the number of receivers there are
    /// now.
    /// </summary>
    private void RefreshRawStreams()
    {
        // Nothing is rebuilt unless per-receiver sharing is on and the share count differs from
        // the receiver count.
        if (!_rawPerReceiver || !_rawShareView.IsOn || _rawShares.Length == Math.Max(1, _lanes.Length))
        {
            return;
        }

        ShareRaw(true, _rawShareView.Port);
        TellNames();
    }

    /// <summary>Closes every share the raw signal is offered from.</summary>
    private void CloseRawShares()
    {
        var shares = _rawShares;
        // The field is cleared before the old shares are disposed.
        _rawShares = [];
        foreach (var share in shares)
        {
            share?.Dispose();
        }
    }

    /// <summary>Starts or stops sharing the names of what the signal plays.</summary>
    private void ShareNames(bool on, int port)
    {
        _rawNames?.Dispose();
        _rawNames = null;
        if (!on || port < 1 || port > 65535)
        {
            _rawNamesView = new AudioShareView(false, port, null);
            return;
        }

        try
        {
            _rawNames = new LineShare(port);
            _rawNamesView = new AudioShareView(true, port, null);
        }
        catch (IOException)
        {
            _rawNamesView = new AudioShareView(false, port, "Share_Error_PortInUse");
        }
    }

    /// <summary>Stops every share the raw signal is offered from.</summary>
    private void StopSharingRaw()
    {
        CloseRawShares();
        _rawNames?.Dispose();
        _rawNames = null;
    }

    /// <summary>The first share the raw signal is offered from, if any.</summary>
    private AudioShare? FirstRawShare
        => _rawShares is { Length: >= 1 } shares ? shares[0] : null;

    /// <summary>
    /// Chooses the channel the raw signal plays: one for the whole signal,
    /// and one per receiver when each receiver has its own stream. While a
    /// replay is playing, none is chosen.
    /// </summary>
    private void ChooseRawStreams(LaneView[] views)
    {
        // During a replay nothing heard live is announced as playing.
        if (_rawReplay.IsPlaying)
        {
            _rawStream = null;
            _rawChoices = [];
            return;
        }

        var all = views.SelectMany(view => view.Vfos);
        _rawStream = RawStreamChoiceOf(all);

        if (_rawPerReceiver)
        {
            var choices = new RawStreamChoice?[views.Length];
            for (var lane = 0; lane < views.Length; lane++)
            {
                choices[lane] = RawStreamChoiceOf(views[lane].Vfos);
            }

            _rawChoices = choices;
        }
        else
        {
            _rawChoices = [];
        }

        TellNames();
    }

    /// <summary>
    /// Tells the names share what each stream is playing.
    /// </summary>
    private void TellNames()
    {
        var share = _rawNames;
        // Names are only announced while the signal itself is shared, since the lines name the
        // signal's ports.
        if (share is null || !_rawShareView.IsOn)
        {
            return;
        }

        var port = _rawShareView.Port;
        if (_rawPerReceiver)
        {
            var choices = _rawChoices;
            // One line is sent per open share, using the same port order as ShareRaw; a receiver
            // with no choice yet is told as none.
            var count = Math.Max(1, _rawShares.Length);
            for (var lane = 0; lane < count; lane++)
            {
                share.Set((port + lane).ToString(CultureInfo.InvariantCulture),
                    Line(port + lane, lane, lane < choices.Length ? choices[lane] : null));
            }

            return;
        }

        var chosen = _rawStream;
        share.Set(port.ToString(CultureInfo.InvariantCulture),
            chosen is null
                ? string.Create(CultureInfo.InvariantCulture, $"stream {port} none")
                : Line(port, chosen.Lane, chosen));
    }

    /// <summary>
    /// What one stream is playing, on the line the names share carries: the
    /// stream's port, the receiver it follows, and the frequency, the
    /// protocol, and the name the scanner knows the frequency by.
    /// </summary>
    private string Line(int port, int lane, RawStreamChoice? chosen)
    {
        if (chosen is null)
        {
            return string.Create(CultureInfo.InvariantCulture, $"stream {port} receiver {lane + 1} none");
        }

        var name = _names.GetValueOrDefault(chosen.FrequencyHz) ?? string.Empty;
        // The frequency is given in MHz with six decimals, e.g. 162550000 Hz gives 162.550000 MHz;
        // invariant culture keeps the dot whatever the locale.
        return string.Create(CultureInfo.InvariantCulture,
            $"stream {port} receiver {lane + 1} {chosen.FrequencyHz / 1e6:F6} MHz {chosen.Protocol}{(name.Length > 0 ? " " + name : string.Empty)}");
    }

    /// <summary>
    /// The heard channel the raw signal plays: an NFM channel with a
    /// protocol, the held one on the lowest receiver first, otherwise any
    /// on the lowest receiver.
    /// </summary>
    private static RawStreamChoice? RawStreamChoiceOf(IEnumerable<VfoView> vfos)
    {
        RawStreamChoice? best = null, any = null;
        foreach (var vfo in vfos)
        {
            if (vfo.Modulation != "NFM" || vfo.Protocol is null)
            {
                continue;
            }

            // A held channel wins over any unheld one, and among either kind the lowest receiver
            // index wins; only NFM channels with a protocol count.
            if (vfo.IsHeld && (best is null || vfo.ReceiverIndex < best.Lane))
            {
                best = new RawStreamChoice(vfo.ReceiverIndex, vfo.FrequencyHz, vfo.Protocol);
                continue;
            }

            if (any is null || vfo.ReceiverIndex < any.Lane)
            {
                any = new RawStreamChoice(vfo.ReceiverIndex, vfo.FrequencyHz, vfo.Protocol);
            }
        }

        return best ?? any;
    }

    public void SetRawSound(bool on, string device) => Conduct(() => SetRawSoundNow(on, device));

    private void SetRawSoundNow(bool on, string device)
    {
        // A blank device name means no device was named, so TryPlayRaw picks the first device
        // whose name holds a cable name.
        var chosen = string.IsNullOrWhiteSpace(device) ? null : device.Trim();
        PlayRaw(on && Allows(Feature.AudioForOtherPrograms), chosen);
        _memory.Remember(RawSoundKey, _rawSoundView.IsOn ? 1 : 0);
        _memory.Do(store => store.SetSetting(RawSoundDeviceKey, _rawSoundView.Device ?? string.Empty));
        RefreshRaw();
        PublishState();
    }

    /// <summary>
    /// Puts back the sound device: the one asked for at start, otherwise the
    /// one in use when the last session ended.
    /// </summary>
    private void RestoreRawSound()
    {
        var saved = _memory.GetText(RawSoundDeviceKey);
        var device = saved is { Length: > 0 } ? saved : null;
        var asked = _options.RawSoundDevice;
        // A device named at start overrides the saved choice and the saved on or off, and turns
        // playback on whenever the feature allows it.
        if (!string.IsNullOrEmpty(asked))
        {
            // The device of that exact name, or one whose name holds it, or
            // the name as asked.
            ListAudioDevices();
            var resolved = _audioDevices.FirstOrDefault(name => name == asked)
                ?? _audioDevices.FirstOrDefault(name => name.Contains(asked, StringComparison.OrdinalIgnoreCase))
                ?? asked;
            PlayRaw(Allows(Feature.AudioForOtherPrograms), resolved);
            return;
        }
        if (_memory.GetNumber(RawSoundKey) == 1 && Allows(Feature.AudioForOtherPrograms))
        {
            PlayRaw(true, device);
        }
        else
        {
            _rawSoundView = new RawSoundView(false, device, _audioDevices, null);
        }
    }

    /// <summary>
    /// Starts or stops playing the signal to a sound device. A refusal is
    /// told about, not thrown: the signal keeps coming, and a device that was
    /// there at the last look may not be here now.
    /// </summary>
    private void PlayRaw(bool on, string? device)
    {
        TryPlayRaw(on, device);
        if (_rawSoundView.IsOn)
        {
            LogRawSoundPlaying(_rawSoundView.Device ?? string.Empty);
        }
        else if (_rawSoundView.Problem is { } problem)
        {
            LogRawSoundNotPlaying(problem, device ?? string.Empty, string.Join("; ", _audioDevices));
        }
    }

    private void TryPlayRaw(bool on, string? device)
    {
        // Any current output is stopped first, so only one device is ever played to.
        StopRawSound();
        if (!on)
        {
            _rawSoundView = new RawSoundView(false, device, _audioDevices, null);
            return;
        }

        ListAudioDevices();
        var chosen = device ?? _audioDevices.FirstOrDefault(name => CableNames.Any(
            cable => name.Contains(cable, StringComparison.OrdinalIgnoreCase)));
        if (chosen is null)
        {
            _rawSoundView = new RawSoundView(false, null, _audioDevices, "RawSound_Error_NoCable");
            return;
        }

        var options = _options.Audio;
        if (options is null)
        {
            _rawSoundView = new RawSoundView(false, chosen, _audioDevices, "RawSound_Error_NoAudio");
            return;
        }

        // The output is opened by position in the list just read, so a name missing from it is
        // reported as gone and not opened.
        var index = -1;
        for (var i = 0; i < _audioDevices.Count; i++)
        {
            if (_audioDevices[i] == chosen)
            {
                index = i;
                break;
            }
        }

        if (index < 0)
        {
            _rawSoundView = new RawSoundView(false, chosen, _audioDevices, "RawSound_Error_DeviceGone");
            return;
        }

        var source = new RawSoundSource(48_000, 1.0);
        // The configured audio options are kept except for the device and a latency of 80 ms.
        var trimmed = options with { DeviceIndex = index, LatencySeconds = 0.080 };
        IAudioOutput? output = null;
        try
        {
            output = _options.OpenAudioOutput is { } open
                ? open(source, trimmed)
                : new AudioOutput(source, trimmed);
            // Lost is marshalled through Conduct, and OnRawSoundLost ignores any output that is no
            // longer current, so a late event from an earlier device does nothing.
            output.Lost += () => Conduct(() => OnRawSoundLost(output));
            output.Start();
        }
        catch (AudioDeviceException error)
        {
            LogRawSoundFailed(chosen, error);
            // Start may throw after the output was built, so it is disposed here.
            output?.Dispose();
            _rawSoundView = new RawSoundView(false, chosen, _audioDevices, "RawSound_Error_DeviceFailed");
            return;
        }

        // The fields are set only after Start succeeds, so a failure leaves nothing half-attached
        // to the signal.
        _rawSoundOutput = output;
        _rawSound = source;
        _rawSoundView = new RawSoundView(true, chosen, _audioDevices, null);
    }

    /// <summary>
    /// The sound device went away mid-session: stop playing to it, say so,
    /// and go on with the signal there still is.
    /// </summary>
    private void OnRawSoundLost(IAudioOutput lost)
    {
        if (!ReferenceEquals(_rawSoundOutput, lost))
        {
            return;
        }

        LogRawSoundLost(_rawSoundView.Device ?? string.Empty);
        StopRawSound();
        _rawSoundView = new RawSoundView(false, _rawSoundView.Device, _audioDevices,
            "RawSound_Error_Lost");
        RefreshRaw();
        PublishState();
    }

    /// <summary>Stops playing to the sound device.</summary>
    private void StopRawSound()
    {
        // The source is detached before the output is disposed, so the signal is no longer written
        // to it.
        _rawSound = null;
        _rawSoundOutput?.Dispose();
        _rawSoundOutput = null;
    }

    /// <summary>
    /// What the raw signal is written to: the network share, the sound
    /// device, both, or nothing.
    /// </summary>
    private IMixTap? RawTapsNow() => (FirstRawShare, _rawSound) switch
    {
        (null, null) => null,
        (var share, null) => share,
        (null, var sound) => sound,
        (var share, var sound) => new RawTaps(share, sound),
    };

    /// <summary>Starts a problem report.</summary>
    public void StartReport() => Conduct(() => Offer(ProblemReportKind.Manual, null, null, true));
}
