namespace Selrovel.Dsp;

/// <summary>Decodes Morse code from mono PCM audio.</summary>
public sealed class MorseDecoder
{
    // Morse speeds, timing rules, and signal tolerances.
    const double BlockSeconds = 0.005;
    const double LowestHz = 300, StepHz = 50;
    const int Bins = 25;
    const int Lag = 100, Window = 200;
    const float PureBlockDb = 4;
    const float PureMarkDb = 6;
    const float ToneSwitchDb = 1;
    const float Hysteresis = 1.4f;
    const int MinUnitBlocks = 4, MaxUnitBlocks = 60;
    const int MinRunLetters = 3, MinRunMarks = 8;
    const int MinEndedRunLetters = 2, MinEndedRunMarks = 6;
    const float EndedRunPurityDb = 14;
    const float BelowRunDb = 8;
    const double MinDashRatio = 2.3;
    const double MaxPitchSpreadHz = 12;
    const float MinKeyingDb = 4.5f;
    const int MaxOpenEvents = 400;
    const double EndSilenceSeconds = 1.5;
    const int CutBlocks = 1;
    const int Smoothing = 2;
    const float OffDecay = 0.99541f;

    readonly int _block;
    readonly double _sampleRate;
    readonly float[] _coefficient = new float[Bins], _q1 = new float[Bins], _q2 = new float[Bins];
    readonly float[] _power = new float[Window * Bins], _purity = new float[Window * Bins], _median = new float[Window];
    readonly float[] _puritySum = new float[Bins], _scratch = new float[Bins];
    int _tone = -1;                 // The listening tone: hold the previous tone until a neighbour is clearly stronger.
    int _filled;
    long _blocks, _keyed;

    // Keying levels in power: the keyed signal and the floor between marks.
    float _signal, _floor;
    bool _on;

    // Whether the levels were learned from the first audio.
    bool _levelsKnown;

    // The event being keyed now.
    int _eventLength;
    long _eventStart;
    readonly float[] _tailPurity = new float[Smoothing];
    float _eventPurity;
    int _eventPurityCount;
    float _eventHz;

    readonly Event[] _events = new Event[1024];
    int _eventCount;
    readonly Letter[] _letters = new Letter[512];
    readonly int[] _lengths = new int[1024];
    readonly float[] _purities = new float[1024];
    float _ignoreBelow = PureMarkDb;
    readonly char[] _text = new char[4096];
    int _textLength, _openLength;
    readonly MorsePart[] _parts = new MorsePart[64];
    int _partCount;
    bool _open;
    long _openStart, _openEnd;
    double _unit; // In audio blocks.

    /// <summary>Prepares to decode audio sampled at this rate.</summary>
    public MorseDecoder(double sampleRate)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);
        _sampleRate = sampleRate;
        // A block is about 5 ms of samples, never fewer than 8: at 48000 Hz that is 240 samples,
        // giving 200 blocks per second.
        _block = Math.Max(8, (int)Math.Round(sampleRate * BlockSeconds));
        for (var i = 0; i < Bins; i++)
            _coefficient[i] = (float)(2 * Math.Cos(2 * Math.PI * (LowestHz + i * StepHz) / sampleRate));
    }

    /// <summary>Decoded text, ending with any sequence still being read.</summary>
    public ReadOnlySpan<char> Text => _text.AsSpan(0, _textLength + _openLength);

    /// <summary>Whether the beginning was missed: the first character may be wrong.</summary>
    public bool StartedLate { get; set; }

    /// <summary>Whether CW is keyed in the audio now.</summary>
    public bool IsMorse => _open;

    /// <summary>The tone's pitch: strongest while keying, else the latest tone. Null before the first.</summary>
    public double? ToneHz { get; private set; }

    /// <summary>The latest speed: null before keying is known.</summary>
    public double? WordsPerMinute { get; private set; }

    /// <summary>Recognized parts so far, including an open one once keying is known.</summary>
    public int PartCount => _partCount + (_open ? 1 : 0);

    /// <summary>Recognized part number index.</summary>
    public MorsePart Part(int index)
    {
        if (index < _partCount) return _parts[index];
        ArgumentOutOfRangeException.ThrowIfNotEqual(index, _partCount);
        if (!_open) throw new ArgumentOutOfRangeException(nameof(index));
        return new MorsePart(_openStart, _keyed * _block, TextStartOfOpen(), _openLength - OpenSeparator());
    }

    /// <summary>Adds more audio to what the decoder has heard.</summary>
    public void Process(ReadOnlySpan<float> audio)
    {
        for (var i = 0; i < audio.Length; i++)
        {
            var sample = audio[i];
            for (var frequency = 0; frequency < Bins; frequency++)
            {
                // Goertzel recurrence per bin: q0 = 2cos(w)·q1 − q2 + x. Every sample feeds all 25
                // bins, so cost grows with Bins.
                var q0 = _coefficient[frequency] * _q1[frequency] - _q2[frequency] + sample;
                _q2[frequency] = _q1[frequency];
                _q1[frequency] = q0;
            }
            if (++_filled == _block) EndBlock();
        }
    }

    /// <summary>Decodes what the audio contains: call once after all of it, a play.</summary>
    public void Flush()
    {
        while (_keyed < _blocks) Key(_keyed);
        EndEvent();
        Decode(final: true);
    }

    /// <summary>Clears every recognition.</summary>
    public void Reset()
    {
        // Keying is discarded: the next audio starts over.
        Array.Clear(_q1); Array.Clear(_q2); Array.Clear(_puritySum);
        _filled = 0; _blocks = _keyed = 0; _tone = -1;
        _signal = _floor = 0; _on = _levelsKnown = false;
        _eventLength = 0; _eventStart = 0; _eventPurity = 0; _eventPurityCount = 0; _eventHz = 0; _eventCount = 0;
        _textLength = _openLength = 0; _partCount = 0; _open = false; _openStart = _openEnd = 0; _unit = 0;
        StartedLate = false; ToneHz = null; WordsPerMinute = null;
    }

    void EndBlock()
    {
        // The history is a ring of Window blocks. Block 205 lands in slot 5 and overwrites block
        // 5.
        var slot = (int)(_blocks % Window) * Bins;
        // Single-sided amplitude: bin power averages in dB identify a signal in its noise.
        var scale = 4f / (_block * (float)_block);
        for (var frequency = 0; frequency < Bins; frequency++)
        {
            var q1 = _q1[frequency];
            var q2 = _q2[frequency];
            // The Goertzel power formula must use q1 and q2 before they are zeroed below; each
            // block restarts the recurrence from zero.
            var power = (q1 * q1 + q2 * q2 - _coefficient[frequency] * q1 * q2) * scale;
            _power[slot + frequency] = power;
            _scratch[frequency] = power;
            _q1[frequency] = _q2[frequency] = 0;
        }
        _filled = 0;
        // Noise estimate: the median of the block (25 bins: its 13th smallest).
        _scratch.AsSpan().Sort();
        // The floor of 1e-12 keeps the later log finite when a block is pure silence.
        var noise = Math.Max(_scratch[12], 1e-12f);
        _median[_blocks % Window] = noise;
        var overwriting = _blocks >= Window;
        for (var frequency = 0; frequency < Bins; frequency++)
        {
            var purity = 10 * MathF.Log10(Math.Max(_power[slot + frequency], 1e-12f) / noise);
            // The running sum stays equal to the sum over the last Window blocks: once the ring is
            // full, the value being overwritten is subtracted first.
            _puritySum[frequency] += purity - (overwriting ? _purity[slot + frequency] : 0);
            _purity[slot + frequency] = purity;
        }
        ChooseTone();
        _blocks++;
        // Keying trails analysis by Lag blocks (about 0.5 s), so LearnLevels and the neighbour
        // averaging can look ahead into blocks already analysed.
        if (_blocks - _keyed > Lag) Key(_keyed);
    }

    /// <summary>The tone is the inner line with the highest summed purity over the recent history.</summary>
    void ChooseTone()
    {
        // Only inner bins 1..Bins-2 can win, so the tone always has both neighbours for Key's
        // three-line maximum and for Pitch.
        var best = 1;
        for (var frequency = 2; frequency < Bins - 1; frequency++)
            if (_puritySum[frequency] > _puritySum[best]) best = frequency;
        // The listening tone is chosen with hysteresis and the mean over its recent history,
        // an instantaneous argmax would flip the pitch between overlapping stations beat by beat.
        var count = (int)Math.Min(_blocks + 1, Window);
        // The sums are divided by count to compare mean dB per block. A switch needs the
        // challenger ahead by more than 1 dB on average over the history.
        if (_tone < 0 || (best != _tone && (_puritySum[best] - _puritySum[_tone]) / count > ToneSwitchDb)) _tone = best;
    }

    void Key(long block)
    {
        var slot = (int)(block % Window) * Bins;
        // Before any tone is chosen, bin 0 is used so the indexing stays valid.
        var tone = Math.Max(_tone, 0);
        // The strongest of the tone's three lines carries the power and purity: a tone between bins stays whole.
        var power = 0f;
        var purity = float.MinValue;
        for (var i = Math.Max(0, tone - 1); i <= Math.Min(Bins - 1, tone + 1); i++)
        {
            if (_power[slot + i] > power) { power = _power[slot + i]; purity = _purity[slot + i]; }
        }
        // Neighbouring blocks are averaged into the power, making it more resistant to static swings.
        var blocks = 1;
        // Up to two blocks on each side are averaged, five in all. The upper bound is _blocks-1,
        // so only analysed blocks are read; near the edges fewer count.
        for (var i = Math.Max(0, block - 2); i <= Math.Min(_blocks - 1, block + 2); i++)
        {
            if (i == block) continue;
            var neighbour = (int)(i % Window) * Bins;
            var max = 0f;
            for (var bin = Math.Max(0, tone - 1); bin <= Math.Min(Bins - 1, tone + 1); bin++) max = Math.Max(max, _power[neighbour + bin]);
            power += max;
            blocks++;
        }
        power /= blocks;
        // The pitch is measured in this block.
        var hz = Pitch(slot, tone);

        // Levels are learned once, from the first keyed block and up to Lag blocks after it.
        if (!_levelsKnown) LearnLevels(block, tone);

        // Near the boundary the keying decides with what it already has: the estimates learn only from what is clearly keyed.
        var geometricMean = MathF.Sqrt(Math.Max(_signal * _floor, 1e-24f));
        // Hysteresis on the geometric mean of signal and floor: turning on needs power 1.4× above
        // it and 4 dB purity; staying on needs only above mean/1.4 and 2 dB.
        var mark = _on ? power > geometricMean / Hysteresis && purity >= 2 : power > geometricMean * Hysteresis && purity >= PureBlockDb;
        // The signal level rises fast (0.3) and falls slowly (0.1) toward marks. During gaps it
        // decays by OffDecay per block while the floor tracks at 0.05.
        if (mark) _signal += (power - _signal) * (power > _signal ? 0.3f : 0.1f);
        else { _signal *= OffDecay; _floor += (power - _floor) * 0.05f; }
        // The floor is held at no more than a quarter of the signal, so the threshold never
        // collapses onto the signal level.
        _floor = Math.Min(_floor, _signal * 0.25f);

        // A state change closes the previous event before this block starts the new one, so the
        // event keeps its old _on value.
        if (mark != _on && _eventLength > 0) { EndEvent(); Decode(false); }
        if (_eventLength == 0) _eventStart = block;
        _on = mark;
        _eventLength++;
        if (_eventLength > Smoothing)
        {
            // A symbol's purity leaves out its edge blocks: the latest two wait in the tail.
            if (_eventLength > 2 * Smoothing)
            {
                // _tailPurity is a two-slot ring indexed by length. A value is only added once two
                // newer blocks follow it, so the last Smoothing blocks never count. The first
                // Smoothing blocks never enter the ring.
                _eventPurity += _tailPurity[_eventLength % Smoothing];
                _eventPurityCount++;
            }
            _tailPurity[_eventLength % Smoothing] = purity;
        }
        if (mark) _eventHz += hz;
        _keyed = block + 1;

        // A sequence still being read gets a preview, wrong near its end where the letter is unknown.
        if (!mark && _open && _unit > 0 && (_eventLength == (int)Math.Ceiling(2 * _unit) || _eventLength == 300))
            Decode(false);
    }

    /// <summary>The first audio: its weakest and strongest blocks give the floor and signal levels.</summary>
    void LearnLevels(long block, int tone)
    {
        var keyingless = 0;
        // This loop is capped by Lag, by analysed blocks and by the scratch length; _purities is
        // borrowed here to hold powers, not purities.
        for (var observed = block; observed < _blocks && observed < block + Lag && keyingless < _lengths.Length; observed++)
        {
            var max = 0f;
            var count = 0;
            for (var i = Math.Max(0, observed - 2); i <= Math.Min(_blocks - 1, observed + 2); i++)
            {
                var slot = (int)(i % Window) * Bins;
                var power = 0f;
                for (var bin = Math.Max(0, tone - 1); bin <= Math.Min(Bins - 1, tone + 1); bin++) power = Math.Max(power, _power[slot + bin]);
                max += power;
                count++;
            }
            _purities[keyingless++] = max / count;
        }
        // The weakest and the strongest blocks: a single glitch among them cannot shift the levels.
        var values = _purities.AsSpan(0, keyingless);
        values.Sort();
        // The lowest and highest quarter are averaged, at least one value each. With 100 values,
        // 25 per side.
        var quartile = Math.Max(1, keyingless / 4);
        float floor = 0, signal = 0;
        for (var i = 0; i < quartile; i++) { floor += values[i]; signal += values[keyingless - 1 - i]; }
        // A station with no quiet gap would leave the floor near the signal: it is kept at a quarter of it at most.
        signal /= quartile;
        var floors = Math.Min(floor / quartile, signal * 0.25f);
        _signal = signal;
        _floor = floors;
        _levelsKnown = true;
    }

    /// <summary>The sign rides a tone, not a fixed bin: a parabola through the three purities gives its center.</summary>
    float Pitch(int slot, int tone)
    {
        var nominal = (float)(LowestHz + tone * StepHz);
        // At the edge bins there is no neighbour on one side, so the nominal bin frequency is
        // returned.
        if (tone <= 0 || tone >= Bins - 1) return nominal;
        var sideLobe = _purity[slot + tone - 1];
        var peak = _purity[slot + tone];
        var nextLobe = _purity[slot + tone + 1];
        var curvature = sideLobe - 2 * peak + nextLobe;
        // Vertex offset of a parabola through three points, in bins. It is only used when the peak
        // is a maximum (negative curvature) and is clamped to ±1 bin, i.e. ±50 Hz.
        var quadratic = curvature < 0 ? Math.Clamp(0.5f * (sideLobe - nextLobe) / curvature, -1, 1) : 0;
        return nominal + quadratic * (float)StepHz;
    }

    void EndEvent()
    {
        if (_eventLength == 0) return;
        // A brief crossing of the boundary mid-symbol splits a dot into a dash and two specks.
        var tiny = _unit > 0 ? Math.Max(1, (int)(_unit / 4)) : 1;
        // A speck of at most a quarter unit, at least one block, is merged back into the previous
        // event of the opposite kind. The current event then continues as that one and is not
        // stored.
        if (_eventLength <= tiny && _eventCount > 0 && _events[_eventCount - 1].Mark != _on)
        {
            ref var previous = ref _events[_eventCount - 1];
            _eventCount--;
            _eventStart = previous.Start; _eventLength += previous.Length;
            // The merged event's purity sum and count are rebuilt from the stored mean. The weight
            // matches the blocks that excluded the edge blocks.
            _eventPurity = previous.Purity * Math.Max(1, previous.Length - 2 * Smoothing);
            _eventPurityCount = Math.Max(1, previous.Length - 2 * Smoothing);
            _eventHz = previous.Mark ? previous.Hz * previous.Length : 0;
            _on = previous.Mark;
            return;
        }
        // When the event array is full, the oldest half is discarded to make room.
        if (_eventCount == _events.Length) Drop(_events.Length / 2);
        _events[_eventCount++] = new Event(_on, _eventLength, _eventStart, EventPurity(), _on ? _eventHz / _eventLength : 0);
        _eventLength = 0; _eventPurity = 0; _eventPurityCount = 0; _eventHz = 0;
    }

    void Decode(bool final)
    {
        // Without a unit nothing can be read. At the end of audio an open part is still closed.
        if (!Unit()) { if (final) CloseOpen(); return; }
        while (true)
        {
            var letters = Letters(final, out var trailingSilence);
            var wordGap = WordGap(letters);
            var found = FindRun(letters, wordGap, trailingSilence, final, out var first, out var last, out var closed);
            // An open part whose run is gone, or no longer starts the window, is closed before reading on.
            if (_open && (!found || _letters[first].FirstEvent > 0))
            {
                ClosePart(_openStart, _openEnd);
                // Events wholly before the closed part's end are dropped. EventsBefore takes a
                // block, so the sample position is divided back.
                Drop(EventsBefore(_openEnd / _block));
                // The loop reads again: the window has changed, and a run may now start at its
                // beginning.
                continue;
            }
            if (!found)
            {
                _open = false; _openLength = 0;
                if (letters > 0) Drop(PendingStart(letters));
                return;
            }
            WriteRun(first, last, wordGap);
            // PARIS timing: one unit lasts 1.2/WPM seconds. A unit of 12 blocks of 5 ms gives
            // 1.2/0.06 = 20 WPM.
            WordsPerMinute = Math.Round(1.2 / (_unit * BlockSeconds), 1);
            ToneHz = LowestHz + _tone * StepHz;
            _openEnd = _letters[last].End * _block;
            if (!closed)
            {
                // A sequence still being read must not decode its growing tail the next time around.
                _open = true;
                _openStart = _letters[first].Start * _block;
                // Events before the open run are dropped, so its first letter starts at event 0 on
                // the next pass. That keeps the FirstEvent > 0 test above meaningful.
                if (_letters[first].FirstEvent > 0) Drop(_letters[first].FirstEvent);
                return;
            }
            ClosePart(_letters[first].Start * _block, _letters[last].End * _block);
            // Only events through the closed run's last letter are dropped. Later events stay to
            // be read in the next loop.
            Drop(_letters[last].LastEvent + 1);
            if (!Unit()) return;
        }
    }

    /// <summary>The dit length: the lower quartile of clear marks and of the gaps between them.</summary>
    bool Unit()
    {
        var marks = 0;
        for (var i = 0; i < _eventCount && marks < _purities.Length; i++)
        {
            if (_events[i].Mark && _events[i].Purity >= PureMarkDb) _purities[marks++] = _events[i].Purity;
        }
        if (marks < 2) return false;
        var purities = _purities.AsSpan(0, marks);
        purities.Sort();
        // Marks weaker than 8 dB below the median clear-mark purity are ignored, but the threshold
        // never falls below PureMarkDb.
        _ignoreBelow = Math.Max(PureMarkDb, purities[marks / 2] - BelowRunDb);
        var shortest = 0;
        var kept = 0;
        var longest = 0;
        for (var i = 0; i < _eventCount; i++)
        {
            if (!IsMark(i)) continue;
            _lengths[shortest++] = _events[i].Length;
            longest = Math.Max(longest, _events[i].Length);
            kept++;
        }
        if (kept < 2) return false;
        // Gaps inside letters are one unit long as well: those between two clear marks vote too.
        for (var i = 1; i + 1 < _eventCount; i++)
        {
            // A gap longer than 1.2× the longest mark is a letter or word gap and does not vote.
            if (!_events[i].Mark && IsMark(i - 1) && IsMark(i + 1) && _events[i].Length <= longest * 1.2) _lengths[shortest++] = _events[i].Length;
        }
        var lengths = _lengths.AsSpan(0, shortest);
        lengths.Sort();
        // The lower quartile of the votes resists dashes and long gaps. With 20 votes, the 6th
        // smallest is used. The result is clamped to 4..60 blocks.
        var vote = lengths[shortest / 4];
        _unit = Math.Clamp(vote, MinUnitBlocks, MaxUnitBlocks);
        return true;
    }

    /// <summary>A mark pure enough to count as keying.</summary>
    bool IsMark(int i) => _events[i].Mark && _events[i].Purity >= _ignoreBelow;

    int Letters(bool final, out int silenceAfter)
    {
        var count = 0;
        int code = 1, marks = 0;
        var fits = true;
        float readPurity = 0;
        long start = 0, end = 0;
        int first = -1, last = -1;
        var gap = 0;
        silenceAfter = 0;
        for (var i = 0; i <= _eventCount && count < _letters.Length; i++)
        {
            // Weak marks count as pause, like the gaps around them.
            var isEnd = i == _eventCount;
            if (!isEnd && !IsMark(i)) { gap += _events[i].Length; continue; }
            if (isEnd)
            {
                // The event still being keyed adds to the pause unless it is a clear mark.
                gap += _on && _eventLength > 0 && !IsKeyedMarkPure() ? _eventLength : (_on ? 0 : _eventLength);
            }
            if (first >= 0)
            {
                // A letter gap, or the decoder's silence: the letter is emitted and the gap reopens to measure.
                var ends = gap >= 2 * _unit || (isEnd && (final || !_on));
                // A gap far shorter than a dot breaks the letter's fit.
                if (!ends)
                {
                    if (gap / _unit < 0.3) fits = false;
                }
                else
                {
                    // A letter followed by too short a silence may still go on: it waits for more audio.
                    if (isEnd && !final && gap < 2 * _unit) break;
                    _letters[count++] = new Letter(code, marks, fits && readPurity / marks >= PureMarkDb, first, last, start, end,
                        isEnd && final ? int.MaxValue : gap);
                    if (isEnd) silenceAfter = gap;
                    code = 1; marks = 0; first = -1; fits = true; readPurity = 0;
                }
            }
            if (isEnd) break;
            var length = _events[i].Length;
            var units = length / _unit;
            // Marks of 0.4–1.8 units are dots, 2–4.8 dashes. Lengths between or beyond these mark
            // the letter unfit.
            fits = fits && units is >= 0.4 and <= 1.8 or >= 2 and <= 4.8;
            // A leading 1 bit marks where the code starts. Dot-dash gives 1→10→101, and a dash
            // counts as ≥2 units.
            code = (code << 1) | (units >= 2 ? 1 : 0);
            readPurity += _events[i].Purity;
            if (first < 0) { first = i; start = _events[i].Start; }
            end = _events[i].Start + length;
            last = i;
            marks++; gap = 0;
            // More than nine marks is no letter: it is flagged unfit and its code reset.
            if (marks > 9) { fits = false; code = 1; }
        }
        return count;
    }

    bool IsKeyedMarkPure() => _eventLength > 0 && EventPurity() >= _ignoreBelow;

    float EventPurity()
    {
        if (_eventPurityCount > 0) return _eventPurity / _eventPurityCount;
        float pure = 0;
        var count = 0;
        // With no purity accumulated yet, the mean of the tail blocks past the first Smoothing is
        // used.
        for (var i = 0; i < Smoothing && i < _eventLength - Smoothing; i++)
        {
            pure += _tailPurity[(_eventLength - i) % Smoothing];
            count++;
        }
        return count > 0 ? pure / count : 0;
    }

    /// <summary>The least gap between words, from the lower quartile of the gaps between letters.</summary>
    double WordGap(int letters)
    {
        // Only gaps between two fit letters vote.
        var gaps = 0;
        for (var i = 0; i + 1 < letters; i++)
        {
            if (!_letters[i].Fits || !_letters[i + 1].Fits) continue;
            _lengths[gaps++] = _letters[i].SpaceAfter;
        }
        // With fewer than two votes, the word gap defaults to five units.
        if (gaps < 2) return 5 * _unit;
        var votes = _lengths.AsSpan(0, gaps);
        votes.Sort();
        return Math.Max(5 * _unit, votes[gaps / 4] * 5.0 / 3.0); // Letter gaps are 3 units and word gaps 7: five units lie between.
    }

    /// <summary>Finds the first run of fit letters long, steady and keyed enough to be text.</summary>
    bool FindRun(int letters, double wordGap, int silenceAfter, bool final, out int first, out int last, out bool closed)
    {
        // A pause of three word gaps ends a run.
        var apart = Math.Max(3 * wordGap, LowestHz);
        first = last = -1; closed = false;
        for (var start = 0; start < letters; start++)
        {
            if (!_letters[start].Fits) continue;
            var end = start;
            var count = 0; var marks = 0;
            var endedBeforePause = false;
            for (var i = start; i < letters; i++)
            {
                if (_letters[i].Fits) { end = i; count++; marks += _letters[i].Marks; }
                else if (i + 1 >= letters || !_letters[i + 1].Fits) { endedBeforePause = true; break; }
                if (_letters[i].SpaceAfter >= apart) { endedBeforePause = true; break; }
            }
            var atEnd = end == letters - 1;
            // At the end of audio, or after a long enough silence, the run has ended.
            endedBeforePause |= final || atEnd && silenceAfter >= apart;
            // End of audio after some marks: a partial sequence is better decoded than discarded.
            var runSufficient = count >= MinRunLetters && marks >= MinRunMarks;
            var endedRun = endedBeforePause && count >= MinEndedRunLetters && marks >= MinEndedRunMarks;
            var sufficientPurity = endedRun && Purity(start, end) >= EndedRunPurityDb;
            if ((runSufficient || sufficientPurity) && Steady(start, end) && Keyed(start, end))
            {
                first = start; last = end;
                // A run that has not ended is cut at a word gap once too many events wait: otherwise they would pile up without bound.
                closed = endedBeforePause || _eventCount > MaxOpenEvents && CutAtWord(start, ref last, wordGap);
                return true;
            }
            // The outer loop's increment then moves past end, so no letter is examined as a start
            // twice.
            start = end; // Read onwards: letters before this run could not qualify on their own either.
        }
        return false;
    }

    /// <summary>Whether the run's marks stand clearly above its gaps in purity.</summary>
    bool Keyed(int first, int last)
    {
        float mark = 0, space = 0;
        var marks = 0; var spaces = 0;
        for (var i = _letters[first].FirstEvent; i <= _letters[last].LastEvent; i++)
        {
            if (IsMark(i)) { mark += _events[i].Purity; marks++; }
            else if (!_events[i].Mark) { space += _events[i].Purity; spaces++; }
        }
        // Without marks or without gaps there is nothing to compare, and the run passes.
        return (spaces == 0 || marks == 0 ? float.MaxValue : mark / marks - space / spaces) >= MinKeyingDb;
    }

    /// <summary>Keyed text keeps its pace and pitch: dits, dashes, gaps and tone vary little.</summary>
    bool Steady(int first, int last)
    {
        static double Mean(double sum, int count) => sum / Math.Max(count, 1);
        static double Deviation(double sum, double squares, int count) =>
            count >= 2 ? Math.Sqrt(Math.Max(0, squares / count - sum / count * (sum / count))) : 0;
        // Dits, dashes and keyed gaps vote apart before judging each, otherwise the dash ratio is lost in their overlap.
        double dits = 0, dotSquares = 0;
        double dashes = 0, dashSquares = 0;
        double gaps = 0, gapSquares = 0;
        double pitch = 0, pitchSquares = 0;
        int ditCount = 0, dashCount = 0, gapCount = 0, pitches = 0;
        for (var i = _letters[first].FirstEvent; i <= _letters[last].LastEvent; i++)
        {
            if (!IsMark(i)) continue;
            var units = _events[i].Length / _unit;
            if (units < 2) { dits += _events[i].Length; dotSquares += (double)_events[i].Length * _events[i].Length; ditCount++; }
            else { dashes += _events[i].Length; dashSquares += (double)_events[i].Length * _events[i].Length; dashCount++; }
            pitch += _events[i].Hz; pitchSquares += _events[i].Hz * _events[i].Hz; pitches++;
            if (i + 2 <= _letters[last].LastEvent && !_events[i + 1].Mark && IsMark(i + 2) && _events[i + 1].Length < 2 * _unit)
            { var gap = _events[i + 1].Length; gaps += gap; gapSquares += (double)gap * gap; gapCount++; }
        }
        // Fewer than two of a kind give no spread: they pass without judging.
        var ditSpread = ditCount < 2 || Deviation(dits, dotSquares, ditCount) / Mean(dits, ditCount) <= 0.4;
        var dashSpread = dashCount < 2 || Deviation(dashes, dashSquares, dashCount) / Mean(dashes, dashCount) <= 0.35;
        var meanDit = dashCount == 0 || ditCount == 0 ? 0.0 : Mean(dits, ditCount);
        // With no dits or no dashes, the ratio test is passed by defaulting to the minimum.
        var dashRatio = dashCount > 0 && meanDit > 0 ? Mean(dashes, dashCount) / meanDit : MinDashRatio;
        var dashes13 = dashCount == 0 || ditCount == 0 || dashRatio is >= MinDashRatio and <= 4.6;
        var meanMark = ditCount > 0 ? Mean(dits, ditCount) : _unit;
        var gapSpread = gapCount < 2 || Deviation(gaps, gapSquares, gapCount) / Mean(gaps, gapCount) <= 0.45;
        // Intra-letter gaps are judged against the mean dot; with no dots, against the unit.
        var gapRatio = gapCount < 2 || Mean(gaps, gapCount) / meanMark is >= 0.5 and <= 1.7;
        var pitchSpread = pitches < 2 || Deviation(pitch, pitchSquares, pitches) <= MaxPitchSpreadHz;
        return ditSpread && dashSpread && dashes13 && gapSpread && gapRatio && pitchSpread;
    }

    float Purity(int first, int last)
    {
        float purity = 0;
        var marks = 0;
        for (var i = _letters[first].FirstEvent; i <= _letters[last].LastEvent; i++)
        {
            if (!IsMark(i)) continue;
            purity += _events[i].Purity;
            marks++;
        }
        return marks == 0 ? 0 : purity / marks;
    }

    /// <summary>A run too long to be one sequence is cut at its last word gap.</summary>
    bool CutAtWord(int first, ref int last, double wordGap)
    {
        for (var i = last - 1; i > first; i--)
        {
            if (_letters[i].SpaceAfter < wordGap) continue;
            last = i; return true;
        }
        return false;
    }

    void WriteRun(int first, int last, double wordGap)
    {
        var position = _textLength;
        // Consecutive parts are separated by one space, which the part's text span excludes via
        // OpenSeparator.
        if (position > 0 && position < _text.Length) _text[position++] = ' ';
        for (var letter = first; letter <= last && position < _text.Length; letter++)
        {
            // After a late start, a letter at the very beginning may be the tail of a missed one: it is skipped.
            if (StartedLate && _letters[letter].Start < 1 + 2 * _unit) continue;
            var glyph = _letters[letter].Fits ? MorseCode.Read(_letters[letter].Code) : "*";
            for (var i = 0; i < glyph.Length && position < _text.Length; i++) _text[position++] = glyph[i];
            if (letter < last && _letters[letter].SpaceAfter >= wordGap && position < _text.Length) _text[position++] = ' ';
        }
        // The run is written past _textLength and only counted as open. ClosePart later commits
        // it; rewriting replaces the preview.
        _openLength = position - _textLength;
    }

    void ClosePart(long startSample, long endSample)
    {
        if (_partCount < _parts.Length)
        {
            var separator = OpenSeparator();
            _parts[_partCount++] = new MorsePart(startSample, endSample, _textLength + separator, _openLength - separator);
        }
        _textLength += _openLength;
        _openLength = 0;
        _open = false;
    }

    /// <summary>At the end of audio an open part is closed at the last keyed block.</summary>
    void CloseOpen()
    {
        if (_open) ClosePart(_openStart, _keyed * _block);
        _openLength = 0;
    }

    int OpenSeparator() => _textLength > 0 && _openLength > 0 ? 1 : 0;
    int TextStartOfOpen() => _textLength + OpenSeparator();

    /// <summary>Where the undecoded final runlet starts, so memory use stays bounded.</summary>
    int PendingStart(int letters)
    {
        var first = letters;
        while (first > 0 && _letters[first - 1].Fits) first--;
        // Events from the trailing fit letters onward are kept. With none, the last 8 events are
        // kept.
        return first != letters ? _letters[first].FirstEvent : Math.Max(0, _eventCount - 8);
    }

    int EventsBefore(long block)
    {
        var index = 0;
        while (index < _eventCount && _events[index].Start + _events[index].Length <= block) index++;
        return index;
    }

    void Drop(int count)
    {
        count = Math.Clamp(count, 0, _eventCount);
        if (count == 0) return;
        Array.Copy(_events, count, _events, 0, _eventCount - count);
        _eventCount -= count;
    }

    readonly record struct Letter(int Code, int Marks, bool Fits,
        int FirstEvent, int LastEvent, long Start, long End, int SpaceAfter);
    readonly record struct Event(bool Mark, int Length, long Start, float Purity, float Hz);
}
