using System.Runtime.CompilerServices;

namespace Selrovel.Engine;

/// <summary>
/// One device's allotment: the frequency it is tuned to and the channels it is then tuned to measure. Channels
/// are sorted by frequency and lie within half its usable span of <see cref="CenterHz"/>.
/// </summary>
/// <param name="CenterHz">The tuned frequency the device is held on for this group of channels, in hertz.</param>
/// <param name="Channels">Every channel the device measures without retuning, ascending by frequency.</param>
public sealed record Screen(long CenterHz, IReadOnlyList<ScanChannel> Channels);
