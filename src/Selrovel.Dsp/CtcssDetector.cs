/*
 * Runs a Goertzel filter bank for each of the 50 standard tones over windowed, non-overlapping
 * 0.4-second blocks of audio. At the end of each block, Decide converts the filter states to
 * levels and accepts the strongest tone only if it clears an absolute floor and stands well above
 * both the median level and the strongest distant rival. A tone is reported only once the same
 * winner appears in two consecutive blocks. It is cleared after two blocks with no winner have
 * been counted since the last confirmation.
 */
namespace Selrovel.Dsp;

/// <summary>
/// Detects CTCSS/PL tones embedded below 300 Hz on a discriminator-audio
/// stream. It deliberately reports stable decisions rather than every analysis
/// window so normal speech that happens to resemble a tone does not cause the
/// radio to flutter between tone and no-tone states.
/// </summary>
public sealed class CtcssDetector
{
    private const double WindowSeconds = 0.4;
    private const float MinimumLevel = 0.04f;
    private const float MinimumRatioToMedian = 3.0f;
    private const float MinimumRatioToRival = 3.0f;
    private const double RivalDistanceHz = 12.0;

    private static readonly double[] Tones =
    [67.0, 69.3, 71.9, 74.4, 77.0, 79.7, 82.5, 85.4, 88.5, 91.5, 94.8, 97.4,
     100.0, 103.5, 107.2, 110.9, 114.8, 118.8, 123.0, 127.3, 131.8, 136.5,
     141.3, 146.2, 151.4, 156.7, 159.8, 162.2, 165.5, 167.9, 171.3, 173.8,
     177.3, 179.9, 183.5, 186.2, 189.9, 192.8, 196.6, 199.5, 203.5, 206.5,
     210.7, 218.1, 225.7, 229.1, 233.6, 241.8, 250.3, 254.1];

    private readonly float[] _window;
    private readonly float[] _coefficient;
    private readonly float[] _q1;
    private readonly float[] _q2;
    private readonly float[] _level;
    private readonly float[] _sorted;
    private int _position;
    private int _misses;
    private int _candidate = -1;

    public CtcssDetector(double sampleRate)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        // At 8000 Hz this gives 3200 samples per analysis block.
        var length = (int)Math.Round(sampleRate * WindowSeconds);
        _window = Enumerable.Range(0, length)
            .Select(n => (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * n / length)))
            .ToArray();
        // Goertzel coefficient 2cos(2πf / fs) for each tone.
        _coefficient = Tones.Select(
            tone => (float)(2.0 * Math.Cos(2 * Math.PI * tone / sampleRate))).ToArray();
        _q1 = new float[Tones.Length];
        _q2 = new float[Tones.Length];
        _level = new float[Tones.Length];
        _sorted = new float[Tones.Length];
    }

    public static IReadOnlyList<double> StandardTonesHz => Tones;

    /// <summary>Null when no stable tone is currently detected.</summary>
    public double? DetectedToneHz { get; private set; }

    public void Process(ReadOnlySpan<float> discriminatorAudio)
    {
        foreach (var sample in discriminatorAudio)
        {
            var windowed = sample * _window[_position];
            for (var i = 0; i < _coefficient.Length; i++)
            {
                // Goertzel recurrence: s[n] = coefficient * s[n-1] - s[n-2] + x[n], run for every
                // tone on each sample.
                var value = _coefficient[i] * _q1[i] - _q2[i] + windowed;
                _q2[i] = _q1[i];
                _q1[i] = value;
            }

            if (++_position == _window.Length)
            {
                Decide();
                _position = 0;
                Array.Clear(_q1);
                Array.Clear(_q2);
            }
        }
    }

    private void Decide()
    {
        var strongest = 0;
        for (var i = 0; i < _level.Length; i++)
        {
            // Squared DFT magnitude at the tone frequency, computed from the two final Goertzel
            // states.
            var power = _q1[i] * _q1[i] + _q2[i] * _q2[i] - _coefficient[i] * _q1[i] * _q2[i];
            // Negative powers from rounding are clamped to zero. Dividing by half the window
            // length, the Hann window's coherent gain, and doubling the result converts the
            // magnitude to an estimate of sine amplitude.
            _level[i] = 2.0f * MathF.Sqrt(Math.Max(power, 0.0f)) / (_window.Length * 0.5f);
            if (_level[i] > _level[strongest]) strongest = i;
        }

        _level.CopyTo(_sorted, 0);
        Array.Sort(_sorted);
        // With 50 tones, index 25 is the upper of the two middle values.
        var median = _sorted[_sorted.Length / 2];

        // Tones close to the strongest one are ignored when picking the rival,
        // so leakage into neighbouring tones does not suppress a real tone.
        var rival = 0.0f;
        for (var i = 0; i < _level.Length; i++)
            if (Math.Abs(Tones[i] - Tones[strongest]) > RivalDistanceHz && _level[i] > rival)
                rival = _level[i];

        // Example: a strongest level of 0.1 passes only if the median and the rival are both at
        // most about 0.033.
        var candidate = _level[strongest] >= MinimumLevel &&
                        _level[strongest] >= MinimumRatioToMedian * median &&
                        _level[strongest] >= MinimumRatioToRival * rival
            ? strongest
            : -1;

        // A winner that differs from the previous block's winner changes neither the reported tone
        // nor the miss count until it repeats.
        if (candidate >= 0 && candidate == _candidate)
        {
            DetectedToneHz = Tones[candidate];
            _misses = 0;
        }
        else if (candidate < 0 && ++_misses >= 2)
        {
            // The miss count is reset only when a tone is confirmed, so these two misses need not
            // be consecutive.
            DetectedToneHz = null;
        }

        _candidate = candidate;
    }
}
