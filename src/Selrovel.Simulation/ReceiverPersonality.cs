using Selrovel.Devices;
using Selrovel.Devices.RtlSdr;

namespace Selrovel.Simulation;

/// <summary>
/// How a simulated receiver's capture differs from an ideal one: what it reports, the settings it offers and the
/// flaws of its front end and ADC. A null override leaves the <see cref="SimulatedReceiverOptions"/> value in force;
/// the defaults are an ideal receiver.
/// </summary>
public sealed record ReceiverPersonality
{
    /// <summary>No flaws at all: no gain stages, no noise of its own, no DC, no imbalance, no quantization.</summary>
    public static ReceiverPersonality Ideal { get; } = new();

    /// <summary>
    /// An RTL2832U dongle with an R820T tuner: 24–1766 MHz, the rates rtl_tcp offers up to 3.2 MS/s, the tuner's
    /// 29 gain steps, an 8-bit ADC, a DC spike at the centre, a little IQ imbalance and a spur at half the rate.
    /// </summary>
    public static ReceiverPersonality RtlSdr { get; } = new()
    {
        TuningRange = RtlTcpReceiver.TunerRange,
        SampleRatesHz = RtlTcpReceiver.SampleRates,
        // The anti-alias filter rolls off towards the band edges; the middle 80% is flat.
        UsableFraction = 0.8,
        GainStepsDb = RtlTcpReceiver.GainSteps,
        ReferenceGainDb = 29.7,
        // A few steps of the 8-bit ADC: the dongle's own floor, whatever the gain.
        InternalNoiseDbfs = -45,
        DcOffsetDbfs = -40,
        IqGainImbalanceDb = 0.3,
        IqPhaseErrorDegrees = 2,
        AdcBits = 8,
        HalfRateImageDb = -40,
    };

    /// <summary>What the receiver reports as itself; null for the options' own.</summary>
    public ReceiverInfo? Info { get; init; }

    /// <summary>The frequencies it tunes; null for the options' own.</summary>
    public FrequencyRange? TuningRange { get; init; }

    /// <summary>The rates it runs at; null for the options' own.</summary>
    public IReadOnlyList<int>? SampleRatesHz { get; init; }

    /// <summary>The fraction of the sample rate that is flat enough to scan.</summary>
    public double UsableFraction { get; init; } = 1.0;

    /// <summary>The gain stages in dB, ascending; empty for a receiver with no gain setting.</summary>
    public IReadOnlyList<double> GainStepsDb { get; init; } = [];

    /// <summary>The gain at which the scene's levels are heard as given; a gain above it raises them.</summary>
    public double ReferenceGainDb { get; init; }

    /// <summary>The receiver's own noise over the sampled band, in dBFS, which does not rise with gain; −∞ for none.</summary>
    public double InternalNoiseDbfs { get; init; } = double.NegativeInfinity;

    /// <summary>The level of the DC offset, in dBFS; −∞ for none.</summary>
    public double DcOffsetDbfs { get; init; } = double.NegativeInfinity;

    /// <summary>How much stronger Q is than I, in dB.</summary>
    public double IqGainImbalanceDb { get; init; }

    /// <summary>How far Q is from a right angle to I, in degrees.</summary>
    public double IqPhaseErrorDegrees { get; init; }

    /// <summary>The ADC's resolution; 0 for no quantization.</summary>
    public int AdcBits { get; init; }

    /// <summary>The level of the copy at half the sample rate, relative to the signal, in dB; −∞ for none.</summary>
    public double HalfRateImageDb { get; init; } = double.NegativeInfinity;

    /// <summary>
    /// The settings the receiver offers: the gain in dB and the tuner's AGC when it has gain stages, starting at the
    /// reference gain with the AGC off, and always the ppm correction.
    /// </summary>
    public IReadOnlyList<ReceiverSetting> CreateSettings() => GainStepsDb.Count == 0
        ? [Ppm()]
        :
        [
            ReceiverSetting.Steps("gain", GainStepsDb, GainStepsDb.MinBy(step => Math.Abs(step - ReferenceGainDb)), "dB")
                with { StepsDb = GainStepsDb, DisabledBy = "tunerAgc" },
            ReceiverSetting.Switch("tunerAgc"),
            Ppm(),
        ];

    private static ReceiverSetting Ppm() => ReceiverSetting.Range("ppm", -200, 200, 1, 0, "ppm") with { IsAdvanced = true };
}
