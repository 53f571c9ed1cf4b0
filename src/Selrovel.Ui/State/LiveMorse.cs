namespace Selrovel.Ui.State;

/// <summary>
/// How much of the tail of what's been decoded so far the Morse decoder's live readout shows.
/// </summary>
public static class LiveMorse
{
	public const int MostCharacters = 40;

	/// <summary>The forty most recent characters of, or all of, <paramref name="text"/>, starting on a word's beginning when it can be.</summary>
	public static string Tail(string text)
	{
		ArgumentNullException.ThrowIfNull(text);

		if (text.Length <= MostCharacters)
			return text;

		var backoff = text.Length - MostCharacters;
		// Searching from one before the cut keeps a word that begins exactly there; e.g. 50
		// characters search from index 9.
		var space = text.IndexOf(' ', backoff - 1);
		// With no space, or only a trailing one, the cut falls mid-word.
		return string.Concat("…".AsSpan(), text.AsSpan(space >= 0 && space < text.Length - 1 ? space + 1 : backoff));
	}
}
