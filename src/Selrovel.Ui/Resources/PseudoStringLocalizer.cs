using System.Text;
using Microsoft.Extensions.Localization;

namespace Selrovel.Ui.Resources;

/// <summary>
/// Pseudo-localized English over the real text resources. Each found string is bracketed, its letters are accented
/// outside placeholders, and it is lengthened by a run of tildes. This makes untranslated or clipped text easy to spot.
/// </summary>
public sealed class PseudoStringLocalizer : IStringLocalizer<UiText>
{
  /// <summary>The brackets around a pseudo-translated string.</summary>
  public const string Start = "⟦", End = "⟧";

  private IStringLocalizer<UiText> _inner;
  private const string Plain = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
  private const string Accented = "àƀçđéƒĝĥíĵķłɱñöþǫŕšŧüṽŵẋýžÀɃÇĐÉƑĜĤÍĴĶŁṀÑÖÞǪŔŠŦÜṼŴẊÝŽ";

  public PseudoStringLocalizer(IStringLocalizer<UiText> inner) => _inner = inner;

  public LocalizedString this[string name]
    => Pseudo(_inner[name], Array.Empty<object>());

  public LocalizedString this[string name, params object[] arguments]
    => Pseudo(_inner[name], arguments);

  public IEnumerable<LocalizedString> GetAllStrings(bool includeParentCultures)
    => _inner.GetAllStrings(includeParentCultures).Select(text => Pseudo(text, []));

  /// <summary>Whether a string was produced by this localizer.</summary>
  public static bool IsPseudo(string? text) => text is not null
    && text.StartsWith(Start, StringComparison.Ordinal)
    && text.EndsWith(End, StringComparison.Ordinal);

  private static LocalizedString Pseudo(LocalizedString text, object[] arguments)
  {
    if (text.ResourceNotFound)
    {
      // Unresolved strings pass through unchanged.
      return text;
    }
    // The transform runs before string.Format, so placeholders like {0} must survive it unchanged.
    // That is why letters inside braces are skipped.
    string pseudo = Transform(text.Value);
    return new(
      text.Name,
      arguments.Length == 0 ? pseudo : string.Format(System.Globalization.CultureInfo.CurrentCulture, pseudo, arguments),
      false,
      text.SearchedLocation);
  }

  private static string Transform(string english)
  {
    // Letters outside braces are accented, and one tilde is added for every three of them, rounded up.
    int letters = 0;
    int braceDepth = 0;
    StringBuilder result = new(Start, english.Length * 2);
    foreach (char character in english)
    {
      // The depth rises on '{' before the lookup and falls on '}' after it, so both braces and
      // everything between them stay unaccented. The decrement is guarded, so a stray '}' cannot
      // drive the depth below zero.
      braceDepth += character == '{' ? 1 : 0;
      int index = braceDepth == 0 ? Plain.IndexOf(character, StringComparison.Ordinal) : -1;
      result.Append(index >= 0 ? Accented[index] : character);
      letters += index >= 0 ? 1 : 0;
      braceDepth -= character == '}' && braceDepth > 0 ? 1 : 0;
    }
    // The tilde count is the ceiling of letters over three. For example, 7 letters give (7 + 2) /
    // 3 = 3 tildes, and a string with no letters gets a space and no tildes.
    return result.Append(' ').Append('~', (letters + 2) / 3).Append(End).ToString();
  }
}
