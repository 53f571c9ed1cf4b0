namespace Selrovel.Ui.State;

/// <summary>A run of received Morse text, all spaces or all not: one word, or the spaces between words, and its abbreviation.</summary>
/// <param name="Text">What was received, word or spaces.</param>
/// <param name="Abbreviation">
/// The recognised abbreviation the word is, in upper case; <see cref="MorseAbbreviations.Unreadable"/> when the word holds an
/// unreadable character; <see langword="null"/> for any other word, and for spaces.
/// </param>
public sealed record MorseWord(string Text, string Abbreviation);
