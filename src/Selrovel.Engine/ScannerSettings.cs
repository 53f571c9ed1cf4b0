using Selrovel.Dsp;

namespace Selrovel.Engine;

/// <summary>Value-class tuning for the scanner — what counts as a signal, when a
/// channel is let go, what audio sinks receive, tiling bounds. Held together
/// so the plan evolves configuration without signatures sprouting parameters;
/// edited from the scanner panel via <see cref="ScannerController.UpdateSettings"/>.
/// </summary>
public sealed record ScannerSettings
{
    /// <summary>The level a channel must reach before it counts as a signal.</summary>
    public double SquelchDb { get; init; } = 10;

    /// <summary>How brief an interruption is bridged rather than treated as the carrier ending.</summary>
    public TimeSpan Hysteresis { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>Below this level a channel closes.</summary>
    public double CloseBelowDb { get; init; } = 10;

    /// <summary>Longer hangover for sideband and CW, whose transmissions are separated by pauses a voice pause is not.</summary>
    public TimeSpan? SidebandHysteresis { get; init; }

    /// <summary>null disables; else a VFO that stays dead beyond this is stepped past.</summary>
    public TimeSpan? AutoSkip { get; init; }

    /// <summary>How long the frequencies set aside as having no speech stay out of the scan.</summary>
    public TimeSpan SkippedFor { get; init; } = TimeSpan.FromMinutes(5);

    /// <summary>Whether the scanner decodes Morse.</summary>
    public bool DecodeMorse { get; init; } = true;

    /// <summary>Whether the scanner decodes digital transmissions.</summary>
    public bool Digital { get; init; } = true;

    /// <summary>Whether sinks receive the selective path's pre-AF gated audio.</summary>
    public bool RawAudio { get; init; }

    /// <summary>Whether sinks receive the selective path's pre-AF gated IQ.</summary>
    public bool RawIq { get; init; }

    /// <summary>How many channels to listen to at once.</summary>
    public int MaxVfos { get; init; } = 3;

    /// <summary>Frames a seed must persist before the channel opens.</summary>
    public int DetectionFrames { get; init; } = 4;

    /// <summary>A newly lit channel counts as new traffic only once its transmission has run this long.</summary>
    public TimeSpan OpenAfter { get; init; } = TimeSpan.FromSeconds(1);

    /// <summary>How long a channel whose transmission never ends is followed before the scan moves on — the steady-carrier threshold.</summary>
    public TimeSpan? SteadyCarrierSkipAfter { get; init; } = TimeSpan.FromSeconds(30);

    /// <summary>The share of a hold spent as energy that marks one as carrier.</summary>
    public double SteadyCarrierShare { get; init; } = 0.9;

    /// <summary>This many openings under <see cref="BriefOpeningMax"/> within <see cref="BriefOpeningsWithin"/> set the frequency aside — key-up on one frequency.</summary>
    public int? BriefOpeningsToSetAside { get; init; }

    /// <summary>How far apart those openings are counted.</summary>
    public TimeSpan BriefOpeningsWithin { get; init; } = TimeSpan.FromMinutes(2);

    /// <summary>A transmission no longer than this counts as brief.</summary>
    public TimeSpan BriefOpeningMax { get; init; } = TimeSpan.FromSeconds(2);

    /// <summary>Once this much of a channel's hold has gone by without the receive resolving anything, the channel moves on.</summary>
    public TimeSpan? NoSpeechSkipAfter { get; init; } = TimeSpan.FromMinutes(1);
    // Adjacent-channel rejection the channel detector can be conditioned toward.
    // Null keeps the detector's default.
    public double? AdjacentRejectionDb { get; init; } = 24;
    /// <summary>The narrow-channel adjacent rejection figure.</summary>
    public double? NarrowAdjacentRejectionDb { get; init; } = 6;

    /// <summary>Which channels count as narrow — the <c>NarrowAdjacentRejectionDb</c> rule applies to a channel no wider than this.</summary>
    public int NarrowChannelHz { get; init; } = 10_000;

    /// <summary>One transmission to a channel, without a carrier beginning before the first one's carrier has ended.</summary>
    public bool OneChannelPerTransmission { get; init; } = true;

    /// <summary>The share of a channel's level the carrier must supply. Only for <see cref="OneChannelPerTransmission"/> operation.</summary>
    public double CarrierShare { get; init; } = 0.4;

    /// <summary>Ghost rejection for the detector. Null keeps the detector's defaults.</summary>
    public double? GhostRejectionDb { get; init; } = 40;
    /// <summary>The half-rate spur rejection the detector is targeted to.</summary>
    public double? HalfRateImageRejectionDb { get; init; } = 30;
    /// <summary>The mirror-image rejection the detector is targeted to — the same null behaviour as <see cref="HalfRateImageRejectionDb"/>.</summary>
    public double? MirrorImageRejectionDb { get; init; } = 25;
    /// <summary>Whether the noise blanker runs.</summary>
    public bool NoiseBlanker { get; init; } = true;

    /// <summary>Spectrum resolution along the window, per analysis pass.</summary>
    public int SpectrumPointsPerChannel { get; init; } = 2;
    /// <summary>
    /// Width of one spectrum bin in hertz. At the default of 300, a channel at the NarrowChannelHz
    /// default of 10 000 Hz spans about 33 bins (10 000 / 300 ≈ 33.3). Every property here is
    /// init-only, so a given settings instance never changes. A change made with a with expression
    /// produces a new record, and anything still holding the old instance keeps the old values.
    /// Record equality compares every property, and it compares the VoiceDetector delegate by
    /// reference, so two settings built with different factory delegates are unequal even if the
    /// factories behave alike.
    /// </summary>
    public double BinHz { get; init; } = 300;
    /// <summary>
    /// Time between spectrum measurements. The default of 40 ms gives 25 measurements per second
    /// (1000 / 40).
    /// </summary>
    public TimeSpan SpectrumInterval { get; init; } = TimeSpan.FromMilliseconds(40);

    /// <summary>Replaces the detector for calibration sessions.</summary>
    public Func<IVoiceActivityDetector>? VoiceDetector { get; init; }
}
