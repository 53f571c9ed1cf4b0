using System;
using System.Collections.Generic;

namespace Selrovel.Ui.State;

/// <summary>A heard transmission: the frequency heard, the range it was in, and
/// its signal (SNR).</summary>
public sealed record VfoView(long FrequencyHz, string Name, string RangeName,
    string Modulation, double SnrDb, double? CtcssHz, bool IsMuted)
{
    /// <summary>
    /// Not a positional parameter, so Deconstruct leaves it out. Left unset it reads 0, and record
    /// equality cannot tell that from an explicit 0.
    /// </summary>
    public int ReceiverIndex { get; init; }
    /// <summary>
    /// Null when no code was set. Nullable so that a code of 0 stays distinct from having none;
    /// both count in record equality.
    /// </summary>
    public int? DcsCode { get; init; }
    /// <summary>
    /// This flag and the next both default to false when an initializer omits them.
    /// </summary>
    public bool IsVoice { get; init; }
    public bool HeardVoice { get; init; }

    /// <summary>Hex quieted (not a mute) — skipped by scan and monitor, a muted
    /// one is a point of interest meanwhile (hex wire 17/24). Hex-only.</summary>
    public bool IsHeld { get; init; }

    /// <summary>Whether this receiver is on (hex 27). Off keeps its settings
    /// and its draw slot but stops cutting audio and taking CPU.</summary>
    public bool IsHeard { get; init; }

    public bool IsIqRecording { get; init; }

    /// <summary>The worker's Morse decoder — the one behind `selrovel thinlink
    /// --transcribe` — fed this receiver's audio (hex 31's CW). Hex-only.</summary>
    public bool IsMorse { get; init; }

    /// <summary>This entry's receiver of the audio passband it's cut on —
    /// 48 MHz at 24.5760 Msps, 96 MHz at 122.88: hex 61's `line_users`
    /// over the passband width. 0 on a headline figure without it.</summary>
    public double LineShare { get; init; }

    /// <summary>What the Morse decoder has read — the letters and gaps so
    /// far, since decoding started and nothing before.</summary>
    public string MorseText { get; init; } = "";

    /// <summary>The digital protocol the heard voice arrived as, by name —
    /// the bypass path's, separate from <see cref="Modulation"/>, which is
    /// what the demodulator was set to. Null when it arrived as anything
    /// else (hex 40).</summary>
    public string? Protocol { get; init; }

    /// <summary>The last call of a digital transmission the decoder carries
    /// metadata of — never in a slot's key.</summary>
    public DigitalCallView? Call { get; init; }
}

/// <summary>A recently-heard transmission, most-recent-first.</summary>
public sealed record RecentView(long FrequencyHz, string Name, string RangeName,
    string Modulation, double PeakSnrDb, double? CtcssHz, DateTimeOffset LastHeard,
    TimeSpan LastDuration, int Count, int ReceiverIndex)
{
    /// <summary>
    /// Outside the positional list, so neither the constructor nor Deconstruct includes it. Set it
    /// in an initializer, or carry it across with a with-expression.
    /// </summary>
    public int? DcsCode { get; init; }

    /// <summary>The protocols named apart on purpose: ANCHOR and A1 ride IMA's
    /// two path bits and IMA_OBSP is the same modulator in a looser frame —
    /// three rows the operator can tell from a hit flooded with them.</summary>
    public string? Protocol { get; init; }

    /// <summary>What the metadata last named, when the decoder carried any —
    /// never in a slot's key: the call changes mid-transmission and would
    /// split its one hit into fragments. Cleared at the transmission's ends
    /// and loaded from the digital-call log on open.</summary>
    public DigitalCallView? Call { get; init; }

    /// <summary>The system the standing call is on — Fusion's IMBE frames
    /// carry no system header (reversed ledgers 6.1, 6.10), so the CSV's
    /// system is the id on screen.</summary>
    public string? System { get; init; }

    /// <summary>
    /// Null unless an initializer sets it, and an empty string stays a separate value from null.
    /// </summary>
    public string? Talkgroup { get; init; }
    public string? Radio { get; init; }
    /// <summary>
    /// Has three states. Null when nothing set it, which stays distinct from a false that was set.
    /// </summary>
    public bool? Encrypted { get; init; }

    /// <summary>The hit counts a call it never made: a metadata-only
    /// transmission shows the caller by <see cref="HadVoice"/>, not by
    /// <see cref="Count"/>, which stays the extracted-call total.</summary>
    public bool HadVoice { get; init; }

    /// <summary>The call broken into readable parts, with an assigned
    /// person's written-in name where the talk session table resolved one —
    /// beside the assigned-name a P25 call carried itself.</summary>
    public IReadOnlyList<SaidPart> Parts { get; init; } = [];

    /// <summary>Whether a recording of it is kept, so the row offers playing it back.</summary>
    public bool HasRecording { get; init; }

    /// <summary>The transcription kept for it, when there is one — the row shows it beneath the figures.</summary>
    public string? Text { get; init; }
}
