namespace Selrovel.Audio;

/// <summary>Taps the mix as it goes out: called with every block about to be played.</summary>
public interface IMixTap
{
    /// <summary>The next interleaved stereo block, just mixed: called from the audio callback, so must not block.</summary>
    void OnMixed(ReadOnlySpan<float> interleaved);
}
