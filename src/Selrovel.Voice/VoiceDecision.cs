namespace Selrovel.Voice;

/// <summary>
/// Turns the voice model's speech probability for each 32 ms chunk into a decision that does not
/// flicker: speech begins on a chunk at or above <see cref="StartAt"/>, and ends only after
/// <see cref="Hangover"/> chunks in a row below <see cref="EndBelow"/>, so the pauses between words
/// do not end it.
/// </summary>
internal sealed class VoiceDecision
{
    /// <summary>The probability at which speech begins.</summary>
    public const float StartAt = 0.5f;

    /// <summary>The probability below which speech may end; the gap to <see cref="StartAt"/> is the hysteresis.</summary>
    public const float EndBelow = 0.35f;

    /// <summary>Quiet chunks in a row that end speech: 8 × 32 ms ≈ a quarter of a second.</summary>
    public const int Hangover = 8;

    private bool _voice;
    private int _quiet; // Chunks in a row below EndBelow while speech lasts.

    /// <summary>Forgets the decision, as for a new stretch of audio.</summary>
    public void Reset()
    {
        _voice = false;
        _quiet = 0;
    }

    /// <summary>Takes the probability for the next chunk and returns whether it is speech.</summary>
    public bool Add(float probability)
    {
        if (!_voice)
        {
            _voice = probability >= StartAt;
            _quiet = 0;
        }
        else if (probability < EndBelow)
        {
            // A chunk between the two thresholds neither ends speech nor counts as quiet.
            if (++_quiet >= Hangover) Reset();
        }
        else
        {
            _quiet = 0;
        }
        return _voice;
    }
}
