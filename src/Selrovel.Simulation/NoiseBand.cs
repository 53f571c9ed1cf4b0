namespace Selrovel.Simulation;

/// <summary>One flat band of background noise in a scenario.</summary>
/// <param name="StartHz">Band start.</param>
/// <param name="EndHz">Band end.</param>
/// <param name="NoisePowerDbfs">The whole band's noise power, in dBFS.</param>
public readonly record struct NoiseBand(long StartHz, long EndHz, double NoisePowerDbfs);
