using Selrovel.Dsp;

namespace Selrovel.Engine;

/// <summary>Receiver of scanner activations — audio (panadapter channel markers, mocks). Installed into the scanner by the setup seam.</summary>
public interface IScannerSink
{
    /// <summary>
    /// Every member has an empty or constant default body, so an implementer overrides only the
    /// callbacks it needs and the rest do nothing. IsOpenElsewhere defaults to false.
    /// </summary>
    void OnActivated(Vfo vfo) { }
    /// <summary>
    /// Has no body of its own beyond the empty default. A sink that tracks which channels are open
    /// overrides this alongside OnActivated.
    /// </summary>
    void OnReleased(Vfo vfo, ReleaseReason reason, TimeSpan signalTime) { }
    /// <summary>
    /// A ReadOnlySpan cannot be stored past this call, so a sink that keeps audio must copy it
    /// before returning. The same applies to every span parameter below.
    /// </summary>
    void OnAudio(Vfo vfo, ReadOnlySpan<float> audio) { }
    /// <summary>The selective path's pre-AF gated audio, before the channel's de-emphasis and post-filter.</summary>
    void OnRawAudio(Vfo vfo, ReadOnlySpan<float> audio) { }
    /// <summary>The selective path's pre-AF gated IQ, before rotation and demodulation.</summary>
    void OnRawIq(Vfo vfo, ReadOnlySpan<ComplexF> samples) { }
    /// <summary>Wideband pre-mix samples the scanner taps per hop (magnitude-only bandscope, analysis).</summary>
    void OnSamples(ReadOnlySpan<ComplexF> samples, long centerHz) { }
    /// <summary>The scanner finished a pass over its window — a sweep through every frequency.</summary>
    void OnSweepCompleted(TimeSpan signalTime) { }
    /// <summary>A frequency was set aside as having no speech, or released again.</summary>
    void OnSetAside(long frequencyHz, bool setAside, SetAsideReason reason, float snrDb, TimeSpan signalTime) { }
    /// <summary>Whether the receiver has a channel follower open on this frequency — the second vote the scanner consults before setting one aside.</summary>
    bool IsOpenElsewhere(long frequencyHz) => false;
    /// <summary>A measured peak level for a screen.</summary>
    void OnLevelMeasured(int screenIndex, double peakDbfs) { }
    /// <summary>A measured screen delta for the receiver's own panadapter to reproduce.</summary>
    void OnScreenMeasured(int screenIndex, ReadOnlySpan<float> snrDb) { }
    /// <summary>A measured spectrum for a screen.</summary>
    void OnSpectrumMeasured(int screenIndex, ReadOnlySpan<float> snrDb) { }
}
