using Selrovel.Dsp;
using Selrovel.Dsp.Digital;
using Selrovel.Dsp.Digital.DStar;
using Selrovel.Dsp.Digital.Dmr;
using Selrovel.Dsp.Digital.Dpmr;
using Selrovel.Dsp.Digital.M17;
using Selrovel.Dsp.Digital.Nxdn;
using Selrovel.Dsp.Digital.P25;
using Selrovel.Dsp.Digital.Tetra;

namespace Selrovel.Engine;

/// <summary>
/// A VFO: one user-selected channel the engine demodulates. The channel
/// is a fixed point inside its window, so it is extracted at a constant
/// offset; the demodulator then bounds it to its bandwidth.
/// </summary>
public sealed class Vfo
{
    /// <summary>
    /// Owns all per-channel demodulation state; most public members below are live views onto it,
    /// so their values change as Demodulate runs.
    /// </summary>
    private readonly VfoAudioChain _audio;
    /// <summary>The fixed interface audio rate. Each VFO's recording-facing
    /// stream is resampled to this so multi-VFO recordings never mix rates;
    /// the live audio mixer resamples to its own device rate downstream.</summary>
    public const int RawSampleRate = 48_000;
    /// <summary>
    /// Always equals RawSampleRate; exposed as an instance property so callers read the rate from
    /// the Vfo rather than the constant.
    /// </summary>
    public int AudioSampleRate { get; } = RawSampleRate;
    /// <summary>The demodulator's raw fractional audio at
    /// <see cref="AudioSampleRate"/>, captured before rate conversion and
    /// muting. Empty unless the device was opened with raw taps.</summary>
    internal ReadOnlySpan<float> RawAudio => _audio.RawAudio;
    /// <summary>The Vfo's decimated complex pre-demodulation stream - the
    /// IQ companion to <see cref="RawAudio"/>, captured with raw taps.</summary>
    internal ReadOnlySpan<ComplexF> RawIq => _audio.RawIq;

    /// <summary>
    /// Built from a ScanChannel snapshot: frequency, bandwidth, names and modulation are copied
    /// once and never change for this Vfo's lifetime. Retuning means a new Vfo.
    /// </summary>
    internal Vfo(
        ScanChannel channel,
        int channelIndex,
        Channel tap,
        int inputSampleRate,
        TimeSpan activatedAt,
        Func<IVoiceActivityDetector>? voiceDetector = null,
        bool decodeMorse = false,
        bool cameLate = false,
        bool digital = false,
        bool rawAudio = false,
        bool rawIq = false)
    {
        FrequencyHz = channel.FrequencyHz;
        BandwidthHz = channel.BandwidthHz;
        RangeName = channel.RangeName;
        Name = channel.Name;
        Modulation = channel.Modulation;
        ChannelIndex = channelIndex;
        Tap = tap;
        // All three clocks start at activation, so a channel that never opens squelch is measured
        // for auto-skip from the moment it attached, not from zero.
        LastAboveSquelch = AutoSkipFrom = ActivatedAt = activatedAt;
        // The tap decimates the input, so the demodulator runs at the decimated rate; e.g. a
        // 2,400,000 Hz input with Decimation 50 gives 48,000 Hz. The chain is sized to the tap's
        // output length, so one Demodulate call consumes exactly one tap block.
        var demodRate = (double)inputSampleRate / tap.Decimation;
        _audio = new VfoAudioChain(channel.Modulation, channel.BandwidthHz,
            demodRate, tap.OutputLength, voiceDetector, decodeMorse, cameLate,
            digital, rawAudio, rawIq);
    }

    public long FrequencyHz { get; }
    public int BandwidthHz { get; }
    public string RangeName { get; }
    public string Name { get; }
    public Modulation Modulation { get; }
    public TimeSpan ActivatedAt { get; }
    public double SnrDb { get; internal set; }
    /// <summary>The highest SNR this VFO has reached since it activated.</summary>
    public double PeakSnrDb { get; internal set; }
    /// <summary>The worst instantaneous fraction of the union of all VFO
    /// windows that any single VFO has blocked over the rolling one-second
    /// window - i.e. the busiest moment one channel held on its own.
    /// Per-VFO, not averaged: each Vfo tracks its own peak.</summary>
    public double LineShare { get; internal set; }
    /// <summary>The CTCSS tone (Hz) if one was recognized on this channel.</summary>
    public double? CtcssHz => _audio.CtcssHz;
    /// <summary>
    /// The recognised DCS code, or null when none has been recognised, alongside CtcssHz.
    /// </summary>
    public int? DcsCode => _audio.DcsCode;
    /// <summary>True while a voice transmission is open on this channel.</summary>
    public bool IsVoice => _audio.IsVoice;
    /// <summary>Whether the current settle window has heard an open
    /// transmission. See <see cref="VfoAudioChain.HeardVoice"/>.</summary>
    public bool HeardVoice => _audio.HeardVoice;
    /// <summary>
    /// Asks whether voice was detected anywhere inside the given window, unlike IsVoice, which only
    /// reflects the current moment.
    /// </summary>
    public bool TalkedBetween(TimeSpan from, TimeSpan to) =>
        _audio.TalkedBetween(from, to);
    /// <summary>True while the Morse decoder has decoded actual text.</summary>
    public bool IsMorse => _audio.IsMorse;
    /// <summary>Whether the decoder has emitted any characters since the
    /// channel settled. See <see cref="VfoAudioChain.HeardMorse"/>.</summary>
    public bool HeardMorse => _audio.HeardMorse;
    /// <summary>
    /// Accumulated decoded Morse text; MorseParts gives the same output split into spans.
    /// </summary>
    public string MorseText => _audio.MorseText;
    public IReadOnlyList<MorseSpan> MorseParts => _audio.MorseParts;
    /// <summary>
    /// False when no voice detector was supplied, in which case IsVoice and HeardVoice carry no
    /// voice information.
    /// </summary>
    public bool CanDetectVoice => _audio.CanDetectVoice;
    /// <summary>The digital protocol this Vfo's channel is set to, or null
    /// for analogue.</summary>
    public DigitalProtocol? Protocol => _audio.Protocol;
    /// <summary>The most recent decoded DMR call, or null.</summary>
    public DmrCall? DmrCall => _audio.DmrCall;
    /// <summary>The looked-up alias for this call, if <see cref="DmrCall"/>
    /// is non-null and the source has it; otherwise empty.</summary>
    public string DmrAlias => _audio.DmrAlias;
    /// <summary>The most recent DMR Colour Code.</summary>
    public int DmrColourCode => _audio.DmrColourCode;
    /// <summary>True when DMR is locked to a control timeslot that has
    /// not yet carried a Voice burst - the frequency is neighbour-cell
    /// news, not necessarily a system we can monitor.</summary>
    public bool HeardOnlyIdle => _audio.HeardOnlyIdle;
    /// <summary>The decoded DMR CSBK summary (control-channel data), or
    /// null.</summary>
    public DmrSystem? DmrSystem => _audio.DmrSystem;
    /// <summary>The most recent DMR Group Voice Channel Grant, or null.</summary>
    public DmrGrant? DmrGrant => _audio.DmrGrant;
    /// <summary>The most recent P25 call, or null.</summary>
    public P25Call? P25Call => _audio.P25Call;
    /// <summary>
    /// The most recent decoded call for each of these protocols, or null; only the one matching
    /// Protocol is expected to be filled.
    /// </summary>
    public DpmrCall? DpmrCall => _audio.DpmrCall;
    public NxdnCall? NxdnCall => _audio.NxdnCall;
    public M17Call? M17Call => _audio.M17Call;
    public DStarCall? DStarCall => _audio.DStarCall;
    /// <summary>The TETRA cell, or null.</summary>
    public TetraCell? TetraCell => _audio.TetraCell;
    /// <summary>
    /// Changes whenever the digital decode state updates, so a reader can compare it to skip
    /// redrawing unchanged call details.
    /// </summary>
    public int DigitalVersion => _audio.DigitalVersion;
    public string DigitalSync => _audio.DigitalSync;
    /// <summary>
    /// Time since the last digital sync, for judging whether the call fields above are still
    /// current.
    /// </summary>
    public TimeSpan SinceDigitalSync => _audio.SinceDigitalSync;
    /// <summary>True when this Vfo's demodulated audio is excluded from
    /// the engine's live output (Selrovel does this when the operator has
    /// toggled mute on its row). The channel still scans, records,
    /// and announces like any other; only the mixer's input is muted.</summary>
    public bool IsMuted { get; internal set; }
    /// <summary>True when the operator has pinned this Vfo.</summary>
    public bool IsHeld { get; internal set; }
    /// <summary>
    /// Position of this channel in the scan list it was created from.
    /// </summary>
    internal int ChannelIndex { get; }
    /// <summary>
    /// The channelizer tap feeding this Vfo; its Output is read on every Demodulate call.
    /// </summary>
    internal Channel Tap { get; }
    /// <summary>The last moment this channel was above the scanner's squelch.</summary>
    internal TimeSpan LastAboveSquelch { get; set; }
    /// <summary>Start of the current period of no detected activity; set to
    /// <see cref="ActivatedAt"/> on attach.</summary>
    internal TimeSpan AutoSkipFrom { get; set; }
    /// <summary>Whether the squelch gate is currently closed (muted).</summary>
    public bool IsSquelched { get; internal set; }
    /// <summary>Demodulate this channel's audio and return a span over the
    /// chain's scratch buffer - valid until the next call.</summary>
    internal ReadOnlySpan<float> Demodulate() => _audio.Process(Tap.Output);
    /// <summary>Close the demodulator.</summary>
    internal void Close() => _audio.Close();
    /// <summary>Pre-align the demodulator for a transmission end.</summary>
    internal void EndTransmission() => _audio.EndTransmission();
}
