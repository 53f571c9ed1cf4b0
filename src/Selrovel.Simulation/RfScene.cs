namespace Selrovel.Simulation;

/// <summary>
/// What a <see cref="SimulatedReceiver"/> hears: its emitters, the background noise and the impulse bursts on top.
/// </summary>
/// <param name="Emitters">The signals on the air.</param>
/// <param name="NoisePowerDbfs">
/// The background noise over the whole sampled band, in dBFS; −∞ for none. A band of
/// <see cref="NoiseProfile"/> holding the tuned frequency takes its place.
/// </param>
public sealed record RfScene(IReadOnlyList<Emitter> Emitters, double NoisePowerDbfs = double.NegativeInfinity)
{
    /// <summary>Bands whose noise replaces <see cref="NoisePowerDbfs"/> while the receiver is tuned inside them; null for none.</summary>
    public IReadOnlyList<NoiseBand>? NoiseProfile { get; init; }

    /// <summary>Random noise bursts; null for none.</summary>
    public ImpulseNoise? Impulses { get; init; }

    /// <summary>Seeds the noise, so the same scene always gives the same samples.</summary>
    public int Seed { get; init; }
}
