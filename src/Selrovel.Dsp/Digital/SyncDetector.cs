namespace Selrovel.Dsp.Digital;

/// <summary>
/// Watches a running stream of four-level symbols for the sync words that open digital radio frames
/// and names the standard being heard.
/// <para>
/// A window of recent symbols is compared with each word sent at the detector's symbol rate, in either
/// polarity, and the first word that fits within its tolerance counts as heard. A standard is declared
/// when an opening word is followed, at a whole number of frames' spacing and in the same polarity, by
/// another of the standard's words or by itself. A different standard only takes over a declaration
/// with a longer opening word, and a declaration lapses once <see cref="LostAfterSeconds"/> pass
/// without a sync of the declared standard.
/// </para>
/// </summary>
public sealed class SyncDetector {
    /// <summary>How long a declared standard survives without one of its syncs.</summary>
    public const double LostAfterSeconds = 2.0;

    /// <summary>Watches the words sent at the given symbol rate.</summary>
    /// <param name="symbolRate">The rate of the symbols to come, in symbols per second.</param>
    /// <exception cref="ArgumentOutOfRangeException">No protocol sends at that rate.</exception>
    public SyncDetector(int symbolRate) {
        // Only words sent at this rate are compared, so the window and the tolerances below depend
        // on which protocols share the rate.
        _words = SyncPatterns.All.Where(pattern => pattern.SymbolRate == symbolRate).ToArray();
        if (_words.Length == 0) {
            throw new ArgumentOutOfRangeException(nameof(symbolRate), symbolRate, "No protocol sends at this symbol rate.");
        }

        SymbolRate = symbolRate;
        _lostAfter = (int)(LostAfterSeconds * symbolRate);
        // The window holds exactly the longest word, so every shorter word is read from its tail
        // end, ending at the newest symbol.
        _window = new sbyte[_words.Max(word => word.Symbols.Length)];

        // Per-protocol arrays are indexed by the enum's underlying value, which assumes the
        // members run from zero without gaps.
        int protocols = Enum.GetValues<DigitalProtocol>().Length;
        _lastAt = new long[protocols];
        _lastInverted = new bool[protocols];
        _lastWord = new SyncPattern[protocols];
        _wordLastAt = new long[_words.Length];
        _wordLastInverted = new bool[_words.Length];
        // Minus one marks "never heard", which both the spacing checks and SinceSync test for
        // before subtracting.
        Array.Fill(_wordLastAt, -1L);
        Array.Fill(_lastAt, -1L);
    }

    /// <summary>The rate of the symbols fed in, in symbols per second.</summary>
    public int SymbolRate { get; }

    /// <summary>Mismatch points a word of this length tolerates when it sets no tolerance of its own:
    /// none below twelve symbols, two up to fifteen and a quarter of the length from sixteen on. A symbol
    /// one level off costs one point, any other wrong symbol two.</summary>
    public static int ToleranceOf(int length) => length < 12 ? 0 : length >= 16 ? length / 4 : 2;

    /// <summary>The standard declared, or <see langword="null"/> while none is.</summary>
    public DigitalProtocol? Declared { get; private set; }

    /// <summary>The sync word heard most recently.</summary>
    public SyncPattern? LastSync { get; private set; }

    /// <summary>The symbol count at which the most recent sync was heard, -1 while there has been none.</summary>
    public long LastSyncAt { get; private set; } = -1;

    /// <summary>Symbols since that sync was heard, <see cref="long.MaxValue"/> while there has been none.</summary>
    public long SinceSync => LastSyncAt >= 0 ? _count - LastSyncAt : long.MaxValue;

    /// <summary>Whether that sync was heard with its symbols inverted.</summary>
    public bool Inverted { get; private set; }

    /// <summary>Mismatch points in that match.</summary>
    public int LastMismatches { get; private set; }

    /// <summary>The declared standard's most recent sync word, or the last sync heard while no standard
    /// is declared.</summary>
    public SyncPattern? ReportedSync => Declared is { } protocol ? _lastWord[(int)protocol] : LastSync;

    /// <summary>Symbols since the reported sync was heard, <see cref="long.MaxValue"/> while there has been none.</summary>
    public long SinceReportedSync => Declared is { } protocol ? _count - _lastAt[(int)protocol] : SinceSync;

    /// <summary>How many symbols the detector has seen.</summary>
    public long SymbolCount => _count;

    /// <summary>The polarity of the reported sync.</summary>
    public bool ReportedInverted => Declared is { } protocol ? _lastInverted[(int)protocol] : Inverted;

    /// <summary>The next symbol off the stream. Time is counted in these.</summary>
    public void Add(sbyte symbol) {
        _window[_at] = symbol;
        // The write index wraps, so after this _at points at the oldest symbol and the newest sits
        // just before it.
        _at = _at + 1 == _window.Length ? 0 : _at + 1;
        _count++;

        // The lapse is checked on every symbol, before matching, so a sync on this very symbol can
        // declare the standard again.
        if (Declared is { } declared && _count - _lastAt[(int)declared] > _lostAfter) {
            Declared = null;
        }

        // The upright polarity is tried first; a word that fits in both polarities is only ever
        // reported as upright.
        if (!Match(inverted: false)) {
            Match(inverted: true);
        }
    }

    private bool Match(bool inverted) {
        for (var index = 0; index < _words.Length; index++) {
            var word = _words[index];
            var symbols = word.Symbols;
            // Until the stream is as long as the word, the window still holds its zero fill and
            // must not be matched.
            if (_count < symbols.Length) {
                continue;
            }

            var mismatches = 0;
            // A word's own tolerance counts wrong symbols, each worth up to two points, hence the
            // doubling; for example Tolerance 1 allows 2 points.
            var tolerated = word.Tolerance >= 0 ? 2 * word.Tolerance : ToleranceOf(symbols.Length);
            // The word ends at the newest symbol, so it starts its own length behind the write
            // index, wrapping below zero.
            var start = _at - symbols.Length;
            if (start < 0) {
                start += _window.Length;
            }

            // The comparison stops as soon as the word is out of tolerance.
            var twoLevel = word.TwoLevel;
            for (var i = 0; i < symbols.Length && mismatches <= tolerated; i++) {
                var expected = inverted ? -symbols[i] : symbols[i];
                var heard = _window[start];
                // Two-level words compare signs only; otherwise a symbol one level off costs one point
                // and any other wrong symbol two.
                mismatches += twoLevel
                    ? (heard > 0) == (expected > 0) ? 0 : 2
                    : heard == expected ? 0 : Math.Abs(heard - expected) == 2 ? 1 : 2;
                start = start + 1 == _window.Length ? 0 : start + 1;
            }

            if (mismatches <= tolerated) {
                // Words are tried in list order and the first in tolerance wins, so the order of
                // SyncPatterns.All decides between overlapping words.
                Found(index, inverted, mismatches);
                return true;
            }
        }

        return false;
    }

    private static bool Spaced(long spacing, SyncPattern word) {
        // Spacing is rounded to the nearest whole frame: with 144-symbol frames, 290 symbols is 2
        // frames, 2 off and still spaced.
        var frames = (spacing + word.FrameSymbols / 2) / word.FrameSymbols;
        return frames >= 1 && frames <= word.MaxFrames && Math.Abs(spacing - frames * word.FrameSymbols) <= SpacingTolerance;
    }

    private void Found(int index, bool inverted, int mismatches) {
        var word = _words[index];
        var protocol = (int)word.Protocol;
        var spacing = _count - _lastAt[protocol];
        SyncPattern? opener = null;

        // A sync of the same standard and polarity after an opening word, spaced by either word's
        // frame length, confirms that opener.
        if (_lastAt[protocol] >= 0 && _lastInverted[protocol] == inverted && _lastWord[protocol] is { Opens: true } leader
            && (Spaced(spacing, word) || Spaced(spacing, leader))) {
            opener = leader;
        }
        else if (_wordLastAt[index] >= 0 && _wordLastInverted[index] == inverted && word.Opens
            && Spaced(_count - _wordLastAt[index], word)) {
            // The same opening word heard again a whole number of frames later.
            opener = word;
        }

        // Another standard can only take over with a strictly longer opener; the declared standard
        // may always renew itself.
        if (opener is not null && (Declared is not { } declared || declared == word.Protocol || opener.Symbols.Length > _openingLength)) {
            Declared = word.Protocol;
            _openingLength = opener.Symbols.Length;
        }

        // History is updated after the checks above, so they compare against the previous sync
        // rather than this one.
        _lastAt[protocol] = _count;
        _lastInverted[protocol] = inverted;
        _lastWord[protocol] = word;
        _wordLastAt[index] = _count;
        _wordLastInverted[index] = inverted;
        LastSync = word;
        LastSyncAt = _count;
        Inverted = inverted;
        LastMismatches = mismatches;
    }

    // Symbols a sync may sit off a whole number of frames and still count as spaced.
    private const int SpacingTolerance = 2;

    private readonly SyncPattern[] _words;
    private readonly sbyte[] _window;
    private readonly int _lostAfter;
    private int _at;
    private long _count;

    // Per protocol: where its last sync was heard, in which polarity, and which word it was.
    private readonly long[] _lastAt;
    private readonly bool[] _lastInverted;
    private readonly SyncPattern[] _lastWord;

    // Per word: where it was last heard and in which polarity.
    private readonly long[] _wordLastAt;
    private readonly bool[] _wordLastInverted;

    // The length of the opening word the standard was declared on: another standard needs a longer one
    // to take over the declaration.
    private int _openingLength;
}
