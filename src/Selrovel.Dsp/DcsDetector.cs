namespace Selrovel.Dsp;

/// <summary>
/// Reads a transmitter's DCS code off FM discriminator audio: the audio is low-passed,
/// sliced against the midpoint of its tracked extremes, and sampled by a first-order bit
/// clock that is pulled toward every slicer crossing. A code is reported once two
/// consecutive words agree and dropped after four words without one.
/// </summary>
public sealed class DcsDetector
{
    /// <summary>
    /// A second-order low-pass section, direct form II transposed. Two of them with the
    /// detector's Q values make a fourth-order Butterworth low-pass.
    /// </summary>
    private sealed class Section
    {
        private readonly float _b0, _b1, _b2, _a1, _a2;
        private float _z1, _z2;

        public Section(double sampleRate, double cutoffHz, double q)
        {
            double omega = 2 * Math.PI * cutoffHz / sampleRate;
            double alpha = Math.Sin(omega) / (2 * q);
            double cosine = Math.Cos(omega);
            double a0 = 1 + alpha;
            // Cookbook low-pass coefficients, already divided by a0 so that Next needs no a0 term.
            _b0 = (float)((1 - cosine) / 2 / a0);
            _b1 = (float)((1 - cosine) / a0);
            _b2 = (float)((1 - cosine) / 2 / a0);
            _a1 = (float)(-2 * cosine / a0);
            _a2 = (float)((1 - alpha) / a0);
        }

        public float Next(float input)
        {
            float output = _b0 * input + _z1;
            _z1 = _b1 * input - _a1 * output + _z2;
            _z2 = _b2 * input - _a2 * output;
            return output;
        }
    }

    private const double LowPassHz = 250;

    // The slicer's threshold sits midway between the signal's extremes, each of which
    // decays toward the signal with this time constant.
    private const double TrackerSeconds = 0.4;

    // The bit clock's pull toward a slicer crossing.
    private const double ClockGain = 0.15;

    private const int WordsToAcquire = 2;
    private const int WordsToLose = 4;
    private const float MinimumSwing = 0.05f;

    private readonly double _bitsPerSample;
    private readonly float _trackerDecay;
    private readonly Section _first, _second;
    private double _phase;          // [0, 1): a bit is taken when it reaches one
    private float _sum;             // slicer input accumulated since the last bit
    private uint _window;           // the last 23 decisions, newest in bit 22
    private float _high, _low;      // the slicer's running extremes
    private bool _above;            // the slicer's previous output, for crossing detection
    private int _candidate;         // the code being confirmed
    private int _candidateWords;    // how many decodes of it have agreed
    private int _bitsSinceWord;     // bits since the last word was read

    public int? DetectedCode { get; private set; }

    /// <param name="sampleRate">The discriminator's output rate.</param>
    public DcsDetector(double sampleRate)
    {
        // At 2000 Hz a sample advances the phase by at most 0.0672 bits, so no bit is skipped. The
        // 250 Hz cut-off also stays well below half the rate.
        ArgumentOutOfRangeException.ThrowIfLessThan(sampleRate, 2000);
        _bitsPerSample = DcsCode.BitRate / sampleRate;
        // Per-sample decay, for example exp(-1/3200) ≈ 0.99969 at 8000 Hz.
        _trackerDecay = (float)Math.Exp(-1 / (TrackerSeconds * sampleRate));
        _first = new(sampleRate, LowPassHz, 0.5412);
        _second = new(sampleRate, LowPassHz, 1.3066);
    }

    public void Process(ReadOnlySpan<float> discriminatorAudio)
    {
        foreach (float sample in discriminatorAudio)
        {
            float filtered = _second.Next(_first.Next(sample));
            // An extreme jumps at once to any sample beyond it; otherwise it decays toward the
            // current sample.
            _high = Math.Max(filtered, filtered + (_high - filtered) * _trackerDecay);
            _low = Math.Min(filtered, filtered + (_low - filtered) * _trackerDecay);
            float threshold = (_high + _low) / 2;
            bool above = filtered > threshold;
            if (above != _above)
            {
                _above = above;
                // Pull the bit phase toward the crossing, from whichever side is nearer.
                _phase -= ClockGain * (_phase < 0.5 ? _phase : _phase - 1);
            }
            // Integrate and dump: the sign of the sum over one bit period decides that bit.
            _sum += filtered - threshold;
            _phase += _bitsPerSample;
            if (_phase >= 1)
            {
                // Keeps the fractional overshoot, so the bit rate does not drift.
                _phase -= 1;
                TakeBit(_sum > 0);
                _sum = 0;
            }
        }
    }

    private void TakeBit(bool one)
    {
        // The oldest bit ends up in bit 0, so the first-received bits of a word land in the data
        // bits TryRead checks.
        _window = (_window >> 1) | (one ? 1u << (DcsCode.WordLength - 1) : 0);
        ++_bitsSinceWord;
        // Below this swing no word is read, so noise with a small amplitude cannot produce a code.
        if (_high - _low >= MinimumSwing && DcsCode.TryRead(_window, out int code))
        {
            // A decode confirms the candidate only when it is read exactly one word after the
            // previous one. Any other decode restarts the count at one.
            _candidateWords = code == _candidate && _bitsSinceWord == DcsCode.WordLength
                ? _candidateWords + 1 : 1;
            _candidate = code;
            _bitsSinceWord = 0;
            if (_candidateWords >= WordsToAcquire)
                DetectedCode = code;
        }
        else if (_bitsSinceWord >= WordsToLose * DcsCode.WordLength)
        {
            DetectedCode = null;
            _candidateWords = 0;
            // Clamped so that a long silence cannot overflow the counter. A later read then always
            // starts a new count, because the counter is not 23.
            _bitsSinceWord = WordsToLose * DcsCode.WordLength;
        }
    }
}
