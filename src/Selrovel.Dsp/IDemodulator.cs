using System;

namespace Selrovel.Dsp;

/// <summary>Turns baseband I/Q into audio.</summary>
/// <remarks>
/// Input is complex baseband; audio comes back as raw monoaural PCM as floats.
/// </remarks>
public interface IDemodulator
{
    /// <param name="input">I/Q samples.</param>
    /// <param name="audio">Filled with the demodulated audio.</param>
    void Process(ReadOnlySpan<ComplexF> input, Span<float> audio);
}
