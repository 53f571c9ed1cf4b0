using Selrovel.Dsp;

namespace Selrovel.Devices;

/// <summary>
/// A frequency range on the wire: tuning, clocking and ppm correction only carry whole
/// numbers, so 87.9 MHz is 87_900_000. A record, because a range is just its two ends:
/// value equality, <c>with</c> expressions and deconstruction come for free.
/// </summary>
public readonly record struct FrequencyRange(long MinHz, long MaxHz)
{
    /// <summary>Is the frequency tunable? Both ends are.</summary>
    public bool Contains(long frequencyHz) => frequencyHz >= MinHz && frequencyHz <= MaxHz;
}

/// <summary>The receiver on the end of the current cable: what it is called, plus its serial.</summary>
public sealed record ReceiverInfo(
    /// <summary>The <c>Kind</c> of its <c>IDeviceFactory</c>, e.g. <c>rtl-sdr</c>.</summary>
    string Kind,
    /// <summary>The card's own name, e.g. <c>RTL2832U</c>.</summary>
    string Name,
    /// <summary>The card's serial when it has one; empty otherwise.</summary>
    string Serial = "");

/// <summary>An open receiver's tuning range, the rates it can clock at and the parameters it offers.</summary>
public sealed record ReceiverCapabilities(
    /// <summary>Retuning outside is an error; the values are Hz.</summary>
    FrequencyRange TuningRange,
    /// <summary>The supported rates, not a range.</summary>
    IReadOnlyList<int> SampleRatesHz)
{
    /// <summary>How long a tune takes to settle; zero unless the device states otherwise.</summary>
    public TimeSpan RetuneSettleTime { get; init; } = TimeSpan.Zero;

    /// <summary>The device's settable parameters: everything a source can hold, switch on or change.</summary>
    public IReadOnlyList<ReceiverSetting> Settings { get; init; } = [];

    /// <summary>The fraction of the span the chain keeps under bandwidth correction, at the band edges of it.</summary>
    public double UsableFraction { get; init; } = 0.8;
}
