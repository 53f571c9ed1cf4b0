using System;
using System.Collections.Generic;
using System.Linq;

namespace Selrovel.Ui.State;

/// <summary>One excluded-frequency span, in display order. It carries the same two facts as the console's
/// <see cref="ExclusionView"/> and is read off one of those record by record.</summary>
/// <param name="StartHz">Inclusive lower edge, in hertz.</param>
/// <param name="EndHz">Exclusive upper edge, in hertz.</param>
public sealed record ProfileSpan(long StartHz, long EndHz);

/// <summary>
/// The subset of <see cref="ScannerSnapshot"/> a named profile remembers: the region, the exclusions the listener has placed,
/// the volume, which audio mode they prefer, the display options, whether recording, transcription, audio share, or raw share
/// is on, and the operation options (timing, squelch, scan rules, digital priority, and the raw-share ports). Equality is by
/// value over that subset, so deciding whether the current settings are "already saved" and picking out which profile matches
/// the live state are both plain comparisons.
/// </summary>
/// <param name="Region">The region name last chosen, or <c>null</c> if the console never reported one.</param>
/// <param name="Exclusions">The listener's avoided spans in display order, or <c>null</c> (unknown ⇒ nothing).</param>
/// <param name="Volume">The listening level.</param>
/// <param name="SpeechOnly">The console's <see cref="ScannerSnapshot.IsSpeechOnly"/> setting.</param>
/// <param name="ShowWaterfall">Whether the spectrum/waterfall panel is displayed.</param>
/// <param name="WaterfallHeight">The waterfall panel's height.</param>
/// <param name="ChartFramesPerSecond">How many spectrum frames the charts draw per second.</param>
/// <param name="SpectrumDetail">The spectrum/waterfall detail preset.</param>
/// <param name="Recording">Whether a capture is running.</param>
/// <param name="RecordingSettings">The recording outputs, exactly as <see cref="ScannerSnapshot.RecordingSettings"/>
/// reports them.</param>
/// <param name="TranscriptionOn">Whether automatic transcription is on. Only the on-switch travels.</param>
/// <param name="TranscriptionModel">The transcription model id last chosen, or empty if the console never reported one.</param>
/// <param name="TranscriptionLanguage">The transcription language code, or empty if the console never reported one.</param>
/// <param name="AudioShareOn">Whether the outbound audio-share feed is on. Only the on-switch travels.</param>
/// <param name="AudioSharePort">The port the audio-share feed uses.</param>
public sealed record ProfileSettings(
    string? Region,
    IReadOnlyList<ProfileSpan>? Exclusions,
    double Volume,
    bool SpeechOnly,
    bool ShowWaterfall,
    int WaterfallHeight,
    int ChartFramesPerSecond,
    string SpectrumDetail,
    bool Recording,
    RecordingSettingsView RecordingSettings,
    bool TranscriptionOn,
    string? TranscriptionModel,
    string? TranscriptionLanguage,
    bool AudioShareOn,
    int AudioSharePort)
    : IEquatable<ProfileSettings>
{
    /// <summary>The console's own <see cref="ScannerSnapshot.DecodeMorse"/> setting — operation.</summary>
    public bool DecodeMorse { get; init; } = true;

    /// <summary>Whether listening rests while every selected channel is held (<see cref="ScannerSnapshot.AllHeldSkipOn"/>) —
    /// operation.</summary>
    public bool AllHeldSkipOn { get; init; } = true;

    /// <summary>The all-held skip delay, in seconds — operation.</summary>
    public int AllHeldSkipSeconds { get; init; } = 120;

    /// <summary>Seconds a held channel is given before the scanner moves on; <c>null</c> (legacy data) ⇒ the console's own
    /// default — operation.</summary>
    public double? SquelchHoldSeconds { get; init; }

    /// <summary>The squelch close threshold, in decibels; <c>null</c> (legacy data) ⇒ the console's own default —
    /// operation.</summary>
    public double? SquelchCloseBelowDb { get; init; }

    /// <summary>Whether one channel is heard per transmission (<c>null</c> ⇒ unknown, the console default) — operation.</summary>
    public bool? OneChannelPerTransmission { get; init; }

    /// <summary>The console's scan-check rule (<c>null</c> ⇒ unknown, the console default) — operation.</summary>
    public string? ScanCheck { get; init; }

    /// <summary>Whether channels are heard one at a time, or <c>null</c> for the console default — operation.</summary>
    public bool? OneAtATime { get; init; }

    /// <summary>The console's digital setting, or <c>null</c> for the console default — operation.</summary>
    public bool? Digital { get; init; }

    /// <summary>Whether the raw share is on, or <c>null</c> for the console's own default — operation.</summary>
    public bool? RawShareOn { get; init; }

    /// <summary>The port the raw share is sent to, or <c>null</c> for the console's own default — operation.</summary>
    public int? RawSharePort { get; init; }

    /// <summary>The console's <see cref="ScannerSnapshot.RawPerReceiver"/> setting, or <c>null</c> for the console's own
    /// default — operation.</summary>
    public bool? RawPerReceiver { get; init; }

    /// <summary>Whether the raw names feed is on, or <c>null</c> for the console's own default — operation.</summary>
    public bool? RawNamesOn { get; init; }

    /// <summary>The port the raw names feed is sent to, or <c>null</c> for the console's own default — operation.</summary>
    public int? RawNamesPort { get; init; }

    /// <summary>Captures <paramref name="now"/>'s remembered subset.</summary>
    public static ProfileSettings Of(ScannerSnapshot now)
    {
        // A null snapshot throws here, before any field is read, so a profile is never built from
        // partial state.
        ArgumentNullException.ThrowIfNull(now);
        // The region is kept exactly as reported, null included. Tidy turns a missing region into
        // an empty string only for profiles read back from storage.
        string? region = now.Region;
        // The spread builds a fresh collection, so later changes to the console's exclusion list
        // don't reach a captured profile. Display order is kept for showing the spans. Equals
        // sorts by start and then by end before comparing, so capture order never decides whether
        // a profile matches. For example, [(200, 300), (100, 150)] equals [(100, 150), (200,
        // 300)]. An empty console list gives an empty collection, not null. GetHashCode leaves
        // exclusions out, which keeps the hash consistent with this order-free comparison.
        IReadOnlyList<ProfileSpan> exclusions = [.. now.Exclusions.Select(static exclusion => new ProfileSpan(exclusion.StartHz, exclusion.EndHz))];
        // With no transcription reported, the profile records it as off, with an empty model and
        // language rather than null. That is the shape Tidy gives stored profiles, so a captured
        // profile and a stored one compare equal under Equals' plain string comparison. The
        // initializer sets every operation option, so the property defaults (true, true, 120)
        // never apply to a captured profile. They only fill in when the object is built without
        // those values. Nullable options are copied as they are, nulls included. Equals lets a
        // null on either side agree with anything, so a profile saved before an option existed
        // still matches the live state. The audio share keeps only its switch and port, and
        // transcription keeps only its switch, model and language. Anything else they report is
        // left out, so changes outside those values don't make the current settings look unsaved.
        return
            new ProfileSettings(
                region, exclusions, now.Volume, now.IsSpeechOnly, now.ShowWaterfall, now.WaterfallHeight, now.ChartFramesPerSecond,
                now.SpectrumDetail, now.IsRecording, now.RecordingSettings,
                // Only the on-switch travels, not the transcription's progress.
                now.Transcription?.IsOn ?? false,
                now.Transcription?.ModelId ?? string.Empty, now.Transcription?.Language ?? string.Empty,
                // Only the on-switch and port travel.
                now.AudioShare.IsOn, now.AudioShare.Port)
            {
                DecodeMorse = now.DecodeMorse, AllHeldSkipOn = now.AllHeldSkipOn, AllHeldSkipSeconds = now.AllHeldSkipSeconds,
                SquelchHoldSeconds = now.SquelchHoldSeconds, SquelchCloseBelowDb = now.SquelchCloseBelowDb,
                OneChannelPerTransmission = now.IsOneChannelPerTransmission, ScanCheck = now.ScanCheck,
                OneAtATime = now.IsOneAtATime, Digital = now.IsDigital,
                RawShareOn = now.RawShare.IsOn, RawSharePort = now.RawShare.Port,
                RawPerReceiver = now.RawPerReceiver, RawNamesOn = now.RawNames.IsOn, RawNamesPort = now.RawNames.Port
            };
    }

    /// <summary>Value equality; two profiles' exclusions are compared order-independently. An optional operation option that is
    /// unknown (<c>null</c>) on either side counts as agreeing.</summary>
    public bool Equals(ProfileSettings? other) =>
        other is not null && Region == other.Region && Volume.Equals(other.Volume) && SpeechOnly == other.SpeechOnly
        && ShowWaterfall == other.ShowWaterfall && WaterfallHeight == other.WaterfallHeight
        && ChartFramesPerSecond == other.ChartFramesPerSecond && SpectrumDetail == other.SpectrumDetail && Recording == other.Recording
        && RecordingSettings == other.RecordingSettings && TranscriptionOn == other.TranscriptionOn
        && TranscriptionModel == other.TranscriptionModel && TranscriptionLanguage == other.TranscriptionLanguage
        && AudioShareOn == other.AudioShareOn && AudioSharePort == other.AudioSharePort
        && DecodeMorse == other.DecodeMorse && AllHeldSkipOn == other.AllHeldSkipOn && AllHeldSkipSeconds == other.AllHeldSkipSeconds
        && Agrees(SquelchHoldSeconds, other.SquelchHoldSeconds) && Agrees(SquelchCloseBelowDb, other.SquelchCloseBelowDb)
        && Agrees(OneChannelPerTransmission, other.OneChannelPerTransmission)
        && (ScanCheck is null || other.ScanCheck is null || ScanCheck == other.ScanCheck)
        && Agrees(OneAtATime, other.OneAtATime) && Agrees(Digital, other.Digital)
        && Agrees(RawShareOn, other.RawShareOn) && Agrees(RawSharePort, other.RawSharePort)
        && Agrees(RawPerReceiver, other.RawPerReceiver) && Agrees(RawNamesOn, other.RawNamesOn) && Agrees(RawNamesPort, other.RawNamesPort)
        && ((Exclusions ?? []).OrderBy(static span => span.StartHz).ThenBy(static span => span.EndHz))
            .SequenceEqual((other.Exclusions ?? []).OrderBy(static span => span.StartHz).ThenBy(static span => span.EndHz));

    /// <summary>A hash consistent with value equality; exclusions and the optional operation options are left out.</summary>
    public override int GetHashCode() =>
        HashCode.Combine(Region, Volume, SpeechOnly, ShowWaterfall, ChartFramesPerSecond, SpectrumDetail, Recording, AudioSharePort);

    /// <summary>The same profile with the text values defaulted and the collections concrete, so a value read back from a
    /// store that predates a key always carries the same shape the console works with.</summary>
    internal ProfileSettings Tidy() => this with
    {
        Region = Region ?? string.Empty,
        Exclusions = (Exclusions ?? []).Where(static span => span is not null).ToArray(),
        SpectrumDetail = SpectrumDetail ?? string.Empty,
        TranscriptionModel = TranscriptionModel ?? string.Empty,
        TranscriptionLanguage = TranscriptionLanguage ?? string.Empty
    };

    /// <summary>Whether two optional values agree: an unknown value on either side matches anything.</summary>
    private static bool Agrees<T>(T? mine, T? theirs) where T : struct =>
        mine is not { } value || theirs is not { } otherValue || EqualityComparer<T>.Default.Equals(value, otherValue);
}
