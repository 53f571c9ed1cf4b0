using System.Text.RegularExpressions;

namespace Selrovel.Ui.State;

/// <summary>Finds web addresses in a run of text, without markup or script. See also: [TrustPanel](../Components/TrustPanel.razor).</summary>
public static partial class TextLinks
{
    /// <summary>
    /// Only these endings match, and a path can't end in '.', so in "see example.com/help." the
    /// full stop stays plain text.
    /// </summary>
    [GeneratedRegex(@"\b(?:https?://)?(?:[a-z0-9-]+\.)+(?:ie|com|org|net|sh|io)\b(?:/[a-z0-9._~/-]*[a-z0-9_~/-])?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Address();

    /// <summary>The pieces of a run of text: plain text and addresses, in order. An address without a scheme links with https. Without any address, the whole text is one piece.</summary>
    public static IReadOnlyList<TextPiece> Split(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var result = new List<TextPiece>();
        var last = 0;
        foreach (Match address in Address().Matches(text))
        {
            if (address.Index > last) result.Add(new TextPiece(text[last..address.Index]));
            var value = address.Value;
            result.Add(new TextPiece(value, value.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || value.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ? value : "https://" + value));
            last = address.Index + address.Length;
        }
        // The count check gives empty text one empty piece instead of none.
        if (last < text.Length || result.Count == 0) result.Add(new TextPiece(text[last..]));
        return result;
    }
}

/// <summary>A piece of text, with the address it links to if it is one.</summary>
/// <param name="Text">The words.</param>
/// <param name="Link">The address it links to; null for plain text.</param>
public sealed record TextPiece(string Text, string? Link = null);
