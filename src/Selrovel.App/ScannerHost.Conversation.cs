using System.Globalization;
using Selrovel.Data;
using Selrovel.Devices;
using Selrovel.Ui.State;
using Selrovel.Ui.Frames;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Selrovel.App;

public sealed partial class ScannerHost : IScannerControl, IHostedService, IDisposable
{
    /// <summary>Reads a frequency list exported from SDR# into the store. When it is not such a list, or nothing could be
    /// saved, the first line is shown back as the reason; otherwise the names are renewed and whatever was skipped is listed.</summary>
    private void ImportSdrSharp(string text)
    {
        ImportResult? result = null;
        FormatException? notIt = null;
        // The importer runs inside the store's work, so a failure is carried out in these locals
        // rather than thrown from here.
        _memory.Do(store =>
        {
            try
            {
                result = SdrSharpImporter.ImportFrequencies(store, new StringReader(text), channel => ChannelRules.Problem(
                    new SavedChannelView(channel.FrequencyHz, channel.Name, channel.BandwidthHz, ModulationName(channel.Modulation), channel.Tags), _tunable));
            }
            catch (FormatException e) { notIt = e; }
        });
        _memory.Flush();
        if (notIt != null || result == null)
        {
            // Only the first line of the text is shown back, cut to the name length with an
            // ellipsis, as a hint of what was read.
            var firstLine = text.TrimStart().Split('\n')[0].Trim();
            _channelImport = new ChannelImportView(0, 0,
                [new ChannelImportSkip(0, firstLine.Length > MaxNameLength ? firstLine[..MaxNameLength] + "…" : firstLine,
                    notIt != null ? "Channels_Import_NotAList" : "Channels_Import_NotSaved")]);
            PublishState();
            return;
        }
        // The saved channels are reloaded from the store so the names reflect what the import
        // actually kept.
        lock (_namesGate)
        {
            _saved.Clear();
            foreach (var channel in _memory.GetChannels())
                _saved[channel.FrequencyHz] = channel with { Tags = ChannelRules.TidyTags(channel.Tags) };
            RenewNames();
        }
        KeepSaved();
        // Every lane is stopped and resumed once so scanning picks up the new channel set.
        WithEveryLaneStopped(() => { });
        _channelImport = new ChannelImportView(result.Imported, 0,
            [.. result.UnsupportedModes.Concat(result.Duplicates).Concat(result.Refused).Select(entry => new ChannelImportSkip(0,
                FormattableString.Invariant($"{entry.Name}, {entry.FrequencyHz / 1e6:0.####} MHz"),
                entry.Kind switch
                {
                    ImportSkipKind.UnknownMode => "Channels_Import_UnknownMode",
                    ImportSkipKind.YourOwn => "Channels_Import_YourOwn",
                    ImportSkipKind.Refused => entry.Reason!,
                    _ => "Channels_Import_Duplicate",
                }))]);
        PublishState();
    }

    public void DismissChannelImport()
    {
        Conduct(() =>
        {
            _channelImport = null;
            PublishState();
        });
    }

    /// <summary>One channel as the line the channel list CSV would hold for it.</summary>
    private static string Describe(StoredChannel channel)
    {
        var writer = new StringWriter(CultureInfo.InvariantCulture);
        ChannelListCsv.Write(writer, [channel]);
        var lines = writer.ToString().Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // The last non-empty line is the channel itself; a header line, if written, comes before
        // it.
        return lines[^1].TrimEnd('\r');
    }

    public void ShowOlderConversation()
    {
        Conduct(() =>
        {
            lock (_stateGate)
            {
                if (!_olderInLog) return;
                // The first entry is the oldest shown, so its end time bounds the next page; with
                // an empty log there is no bound.
                var before = _conversation.Count > 0 ? _conversation[0].EndedAt : DateTimeOffset.MaxValue;
                // One more than a page is asked for so the extra entry tells whether anything
                // older is still left.
                var older = _memory.GetActivity(ConversationLength + 1, _freshStartAt ?? DateTimeOffset.MinValue, before);
                _olderInLog = older.Count > ConversationLength;
                // The store gives newest first; reversing keeps the list oldest first before it is
                // put at the head.
                _conversation.InsertRange(0, older.Take(ConversationLength).Reverse().Select(Entry));
                // The limit grows with what was loaded, so new runs do not push the loaded older
                // ones straight back out.
                _conversationLimit = _conversation.Count;
                _conversationVersion++;
            }
            PublishState();
        });
    }
    /// <summary>Fills the conversation from the remembered activity, oldest first, noting whether there is more in the log.</summary>
    private void RecallConversation()
    {
        var older = _memory.GetActivity(ConversationLength + 1, _freshStartAt ?? DateTimeOffset.MinValue);
        lock (_stateGate)
        {
            _olderInLog = older.Count > ConversationLength;
            _conversation.AddRange(older.Take(ConversationLength).Reverse().Select(Entry));
            _conversationVersion++;
        }
    }
    /// <summary>Adds a run to the log, its transcript attached later; once the log is full the oldest one leaves the head.</summary>
    private void NoteConversation(ActivityEntry entry, DateTimeOffset startedAt, Func<int, bool>? writing = null)
    {
        // A run with neither voice nor parts in it is not kept.
        if (!entry.HadVoice && entry.Parts == null) return;
        _conversation.Add(Entry(entry) with { StartedAt = startedAt, Parts = Said(entry.Parts, writing) });
        _conversationVersion++;
        // Dropping an entry from the head means the log holds older runs again, so the way back is
        // reopened.
        if (_conversation.Count > _conversationLimit) { _conversation.RemoveAt(0); _olderInLog = true; }
    }
    /// <summary>Attaches the text of a run, found by its end time and frequency, and marks it as pending, left out,
    /// empty or transcribed.</summary>
    private void NoteConversationText(DateTimeOffset endedAt, long frequencyHz, string? text, bool pending = false, bool leftOut = false)
    {
        // Runs are matched by end time and frequency, searching from the newest, since a later run
        // on the same frequency is the likelier one.
        var index = _conversation.FindLastIndex(said => said.EndedAt == endedAt && said.FrequencyHz == frequencyHz);
        // A blank transcript is kept as no text, but Words still tells whether it was pending,
        // left out or truly empty.
        if (index >= 0) { _conversation[index] = _conversation[index] with { Text = string.IsNullOrWhiteSpace(text) ? null : text, Words = pending ? SaidText.Pending : leftOut ? SaidText.NotWritten : string.IsNullOrWhiteSpace(text) ? SaidText.Inaudible : SaidText.Written }; _conversationVersion++; }
    }
    private void NoteConversationParts(DateTimeOffset endedAt, long frequencyHz, IReadOnlyList<SaidPart>? parts)
    {
        var index = _conversation.FindLastIndex(said => said.EndedAt == endedAt && said.FrequencyHz == frequencyHz);
        if (index >= 0) { _conversation[index] = _conversation[index] with { Parts = parts }; _conversationVersion++; }
    }
    /// <summary>The conversation newest first, rebuilt only when it or the names have changed.</summary>
    private IReadOnlyList<ConversationView> ConversationState(IReadOnlyDictionary<long, string> names, TimeZoneInfo zone)
    {
        // The names are compared by reference, so a renamed set must come as a new dictionary or
        // the view stays stale.
        if (_conversationView.Version != _conversationVersion || !ReferenceEquals(_conversationView.Names, names))
            _conversationView = (_conversationVersion, names, _conversation.OrderByDescending(said => said.StartedAt)
                .Select(said => new ConversationView(TimeZoneInfo.ConvertTime(said.StartedAt, zone), said.FrequencyHz,
                    names.GetValueOrDefault(said.FrequencyHz) ?? said.Name, said.Band, said.Duration, said.HadVoice, said.Receiver) { Text = said.Text, Words = said.Words, Parts = said.Parts }).ToList());
        return _conversationView.View;
    }
    /// <summary>One remembered run as a conversation entry, with the state of its transcript.</summary>
    private static ConversationEntry Entry(ActivityEntry entry) => new(entry.EndedAt, entry.FrequencyHz, entry.Name, entry.Band, entry.Duration, entry.HadVoice, entry.Receiver) { StartedAt = entry.EndedAt - entry.Duration, Text = string.IsNullOrWhiteSpace(entry.Text) ? null : entry.Text, Words = entry.Text == null ? SaidText.NotWritten : entry.Text.Trim().Length == 0 ? SaidText.Inaudible : SaidText.Written, Parts = Said(entry.Parts, null) };

    public ScannerHost(ScannerHostOptions options, ScannerState state, ScanFrameHub hub, ChannelStore? store = null, TimeProvider? time = null, ILogger<ScannerHost>? logger = null)
        : this((IReadOnlyList<IReceiver>?)null, options, state, hub, store, time, logger) { }
}
