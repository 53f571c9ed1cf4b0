namespace Selrovel.Ui.State;

/// <summary>
/// The abbreviations and Q-codes recognised in decoded Morse text, and the keys their meanings are looked up under.
/// </summary>
public static class MorseAbbreviations
{
	/// <summary>What the decoder writes for a character it couldn't read.</summary>
	public const string Unreadable = "*";

	/// <summary>The key a term's meaning is looked up under.</summary>
	public static string MeaningKey(string term) =>
		term == Unreadable ? "Morse_Unreadable" : "Morse_Abbr_" + term;

	/// <summary>Every recognised abbreviation, in upper case.</summary>
	public static IReadOnlyList<string> Terms { get; } =
	[
		"CQ", "TEST", "DE", "K", "KN", "R", "TU", "TNX", "TKS", "73", "88", "RST", "5NN", "ENN", "599", "NR", "AR", "SK", "BK", "BT", "CL",
		"QRZ", "QRL", "QRM", "QRN", "QRO", "QRP", "QRQ", "QRS", "QRT", "QRV", "QRX", "QSB", "QSL", "QSO", "QSY", "QTH", "QRG",
		"AGN", "PSE", "CFM", "RPT", "NW", "OK", "OP", "NAME", "RIG", "ANT", "PWR", "WX", "HR", "HW", "CPI", "ES", "FB",
		"GM", "GA", "GE", "GN", "GD", "GL", "GUD", "OM", "YL", "XYL", "DX", "UR", "VY", "HPE", "SRI", "ABT", "B4", "BCNU",
		"CUAGN", "CUL", "BTU", "NIL", "RCVD", "SIG", "WKD", "WPM", "HI", "TX", "RX",
	];

	/// <summary>The text cut into runs of words and of spaces, each word with the abbreviation it is, if any.</summary>
	/// <remarks>
	/// A word is matched without a leading ellipsis and without trailing question marks, full stops and commas, in upper case.
	/// </remarks>
	public static IReadOnlyList<MorseWord> Words(string text)
	{
		ArgumentNullException.ThrowIfNull(text);

		// Empty text gives an empty list.
		var words = new List<MorseWord>();

		for (var at = 0; at < text.Length;)
		{
			var space = text[at] == ' ';
			var start = at;

			// Takes the whole run of spaces or non-spaces; it always moves at least one character,
			// since text[at] matches its own kind.
			for (; at < text.Length && (text[at] == ' ') == space; at++) { }

			var word = text[start..at];
			// For example "…qsl?" becomes "QSL"; only the match uses this, and Text keeps the word
			// as received.
			var bare = word.TrimStart('…').TrimEnd('?', '.', ',').ToUpperInvariant();

			words.Add(new(word, space
				? null
				: word.Contains("*", StringComparison.Ordinal) ? Unreadable
				: Known.Contains(bare) ? bare
				: null));
		}

		return words;
	}

	// The recognised abbreviations, for lookup.
	static readonly HashSet<string> Known = new(Terms, StringComparer.Ordinal);
}
