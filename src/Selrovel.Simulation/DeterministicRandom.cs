namespace Selrovel.Simulation;

/// <summary>
/// A small seeded random source (SplitMix64) for the simulation's noise: the same seed gives the same sequence on
/// every machine and run. A mutable struct, so it is held in a field that is not read-only.
/// </summary>
public struct DeterministicRandom
{
    private ulong _state;

    public DeterministicRandom(int seed)
    {
        // Mixed with a fixed odd constant, so that seed 0 starts from a state that is not zero.
        _state = (ulong)(uint)seed ^ 0x9E37_79B9_7F4A_7C15UL;
    }

    /// <summary>The next 64 random bits.</summary>
    private ulong NextBits()
    {
        var z = _state += 0x9E37_79B9_7F4A_7C15UL;
        z = (z ^ (z >> 30)) * 0xBF58_476D_1CE4_E5B9UL;
        z = (z ^ (z >> 27)) * 0x94D0_49BB_1331_11EBUL;
        return z ^ (z >> 31);
    }

    /// <summary>A uniform value in [0, 1), from the top 53 bits.</summary>
    public double NextUnitInterval() => (NextBits() >> 11) * (1.0 / (1UL << 53));

    /// <summary>Two independent standard normal values, by Marsaglia's polar method: no sine or cosine.</summary>
    public (double, double) NextGaussianPairFast()
    {
        double u, v, s;
        do
        {
            u = NextUnitInterval() * 2 - 1;
            v = NextUnitInterval() * 2 - 1;
            s = u * u + v * v;
        } while (s >= 1 || s == 0);
        var scale = Math.Sqrt(-2 * Math.Log(s) / s);
        return (u * scale, v * scale);
    }
}
