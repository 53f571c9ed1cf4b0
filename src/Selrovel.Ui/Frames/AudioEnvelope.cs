namespace Selrovel.Ui.Frames;

/// <summary>
/// The loudness envelope of a Channel's audio: the peak of every 50 ms block as one byte, where 255 is full scale and
/// 0 is at or below <see cref="FloorDb"/>. It is kept as a ring of <see cref="Blocks"/> blocks, five seconds long.
/// </summary>
public sealed class AudioEnvelope
{
  /// <summary>The number of blocks kept: 20 per second for five seconds.</summary>
  public const int Blocks = 100;

  /// <summary>The level, in dB relative to full scale, that maps to 0. Full scale maps to 255.</summary>
  public const float FloorDb = -48f;

  private const int BlocksPerSecond = 20;
  private readonly int _samplesPerBlock;
  private readonly byte[] _levels = new byte[Blocks];
  private int _next, _samplesInBlock;
  private float _peak;

  /// <summary>Creates an envelope for audio at the given sample rate, which must be at least 20 Hz.</summary>
  public AudioEnvelope(int sampleRate)
  {
    ArgumentOutOfRangeException.ThrowIfLessThan(sampleRate, BlocksPerSecond);
    // Integer division: at 44,100 Hz a block is 2,205 samples, and any remainder of the rate is
    // dropped, so blocks run slightly shorter than 50 ms.
    _samplesPerBlock = sampleRate / BlocksPerSecond;
  }

  /// <summary>The frequency of the audio the blocks describe, set by <see cref="Reset"/>.</summary>
  public long FrequencyHz { get; private set; }

  /// <summary>A re-tune makes the previous blocks another signal's, so they are cleared to silence.</summary>
  public void Reset(long frequencyHz)
  {
    FrequencyHz = frequencyHz;
    Array.Clear(_levels);
    _next = 0;
    _samplesInBlock = 0;
    _peak = 0;
  }

  /// <summary>Adds new audio of any length. A block is written each time enough samples have arrived.</summary>
  public void Add(ReadOnlySpan<float> audio)
  {
    foreach (float sample in audio)
    {
      float level = Math.Abs(sample);
      if (level > _peak)
      {
        _peak = level;
      }
      // A partial block carries its peak and count into the next Add call, so chunk boundaries do
      // not split the block timing.
      if (++_samplesInBlock == _samplesPerBlock)
      {
        _levels[_next] = Quantize(_peak);
        // _next always points at the oldest block, which is the one to be overwritten next.
        _next = (_next + 1) % Blocks;
        _samplesInBlock = 0;
        _peak = 0;
      }
    }
  }

  /// <summary>
  /// Copies all <see cref="Blocks"/> blocks, oldest first, into <paramref name="destination"/>. Blocks not yet heard
  /// read as silence.
  /// </summary>
  public void CopyTo(Span<byte> destination)
  {
    _levels.AsSpan(_next).CopyTo(destination);
    // Two copies unroll the ring. The tail from _next is copied first, then the head fills the
    // remaining Blocks − _next slots. The destination must hold at least Blocks bytes.
    _levels.AsSpan(0, _next).CopyTo(destination[(Blocks - _next)..]);
  }

  /// <summary>
  /// Maps a peak to a byte on a dB scale from <see cref="FloorDb"/> (0) to full scale (255). A peak that is not
  /// positive, including NaN, reads as silence, and a peak above full scale pins at 255.
  /// </summary>
  public static byte Quantize(float peak)
  {
    if (!(peak > 0))
    {
      return 0;
    }
    // The value runs linearly in dB, from 0 at the floor to 1 at full scale. For example, a peak
    // of 0.5 is about −6 dB, giving 1 − 6/48 ≈ 0.875, which is 223.
    float headroom = 1 - 20 * MathF.Log10(peak) / FloorDb;
    // The negated comparison also maps a NaN result to 255. Only positive peaks reach this point.
    if (!(headroom < 1))
    {
      return 255;
    }
    return headroom > 0 ? (byte)MathF.Round(headroom * 255) : (byte)0;
  }
}
