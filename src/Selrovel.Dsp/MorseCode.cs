using System.Collections.Frozen;

namespace Selrovel.Dsp;

/// <summary>The International Morse code, with <c>&lt;SK&gt;</c>-style prosigns.</summary>
public static class MorseCode
{
    /// <summary>The standard rendering of a character the code does not define.</summary>
    public const string Unknown = "*";

    /// <summary>The dot-dash pattern of a letter as <c>'.'</c> and <c>'-'</c>, or <see langword="null"/> if undefined.</summary>
    public static string? PatternOf(char letter) => ByText.GetValueOrDefault(char.ToUpperInvariant(letter).ToString());

    /// <summary>Reads one letter from a pattern of <c>'.'</c> and <c>'-'</c>.</summary>
    /// <remarks>An unrecognised pattern reads as <see cref="Unknown"/>, which is also how a monitor draws a character
    /// the code does not define.</remarks>
    public static string Read(ReadOnlySpan<char> pattern) => pattern.IsEmpty ? Unknown : Read(CodeOf(pattern));

    /// <summary>Reads a letter from its encoded form, which saves the monitor any arithmetic on the key's edges.</summary>
    internal static string Read(int code) => ByCode.GetValueOrDefault(code, Unknown);

    public static IReadOnlyList<Element> Timeline(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        List<Element> elements = [];
        bool wordGap = false;

        for (int i = 0; i < text.Length; i++)
        {
            if (char.IsWhiteSpace(text[i]))
            {
                // Leading blanks add no gap, and a run of blanks collapses into one word gap.
                wordGap = elements.Count > 0;
                continue;
            }

            // `<SK>`, and an unterminated `<` read as the letter it always was.
            string? pattern = null;
            if (text[i] == '<')
            {
                int close = text.IndexOf('>', i);
                // IndexOf returns -1 when there is no '>'. An unrecognised bracket leaves '<' to
                // be looked up alone.
                if (close > 0 && ByText.TryGetValue(text.Substring(i, close + 1 - i), out string? prosign))
                {
                    pattern = prosign;
                    // The loop increment then steps past '>'.
                    i = close;
                }
            }
            pattern ??= PatternOf(text[i]);
            // Skipped characters keep a pending word gap.
            if (pattern is null) continue;

            // The gap goes before every letter but the first: seven units after a blank, otherwise
            // three.
            if (elements.Count > 0) elements.Add(new Element(false, wordGap ? 7 : 3));
            wordGap = false;

            for (int j = 0; j < pattern.Length; j++)
            {
                if (j > 0) elements.Add(new Element(false, 1));
                elements.Add(new Element(true, pattern[j] == '-' ? 3 : 1));
            }
        }

        if (wordGap) elements.Add(new Element(false, 7));   // a trailing blank still terminates the final letter
        return elements;
    }

    private static int CodeOf(ReadOnlySpan<char> pattern)
    {
        int code = 1;
        // The leading 1 marks the length, so patterns differing only in leading dots stay
        // distinct. ".-" builds 1, 10, 101 = 5, while "-." gives 6.
        foreach (char element in pattern) code = (code << 1) | (element == '-' ? 1 : 0);
        return code;
    }

    /// <summary>One half of an on-off keying element pair.</summary>
    /// <param name="IsOn">Whether the carrier is keyed.</param>
    /// <param name="Units">The length in dit units. A dash is three dits; the gaps are one, three and seven.</param>
    public readonly record struct Element(bool IsOn, int Units);

    private static readonly (string Text, string Pattern)[] Letters =
    [
        ("A", ".-"),   ("B", "-..."), ("C", "-.-."), ("D", "-.."),  ("E", "."),    ("F", "..-."),
        ("G", "--."),  ("H", "...."), ("I", ".."),   ("J", ".---"), ("K", "-.-"),  ("L", ".-.."),
        ("M", "--"),   ("N", "-."),   ("O", "---"),  ("P", ".--."), ("Q", "--.-"), ("R", ".-."),
        ("S", "..."),  ("T", "-"),    ("U", "..-"),  ("V", "...-"), ("W", ".--"),  ("X", "-..-"),
        ("Y", "-.--"), ("Z", "--.."),
        ("0", "-----"), ("1", ".----"), ("2", "..---"), ("3", "...--"), ("4", "....-"),
        ("5", "....."), ("6", "-...."), ("7", "--..."), ("8", "---.."), ("9", "----."),
        (".", ".-.-.-"), (",", "--..--"), (":", "---..."), ("?", "..--.."), ("'", ".----."),
        ("-", "-....-"), ("/", "-..-."), ("(", "-.--."), (")", "-.--.-"), ("\"", ".-..-."),
        ("=", "-...-"), ("+", ".-.-."), ("@", ".--.-."), ("!", "-.-.--"), (";", "-.-.-."),
        ("_", "..--.-"), ("$", "...-..-"),
    ];

    // The prosigns, each keyed as a single letter without inner letter gaps.
    private static readonly (string Text, string Pattern)[] Prosigns =
    [
        ("<SK>", "...-.-"), ("<AS>", ".-..."), ("<KA>", "-.-.-"),
        ("<HH>", "........"), ("<SN>", "...-."), ("<BK>", "-...-.-"),
    ];

    /// <summary>
    /// Frozen dictionaries reject duplicate keys, so a prosign sharing a letter's pattern would
    /// fail type initialisation.
    /// </summary>
    private static readonly FrozenDictionary<int, string> ByCode =
        Letters.Concat(Prosigns).ToFrozenDictionary(entry => CodeOf(entry.Pattern.AsSpan()), entry => entry.Text);

    /// <summary>
    /// PatternOf upper-cases single characters, but the prosign lookup uses the text as written, so
    /// "&lt;sk&gt;" does not match.
    /// </summary>
    private static readonly FrozenDictionary<string, string> ByText =
        Letters.Concat(Prosigns).ToFrozenDictionary(entry => entry.Text, entry => entry.Pattern, StringComparer.Ordinal);
}
