using System.Text.Json;

namespace Selrovel.Ui.Frames;

/// <summary>
/// Reads the JSON messages a scope sends back. Each message is recognised by its <c>type</c> and by the value it
/// carries.
/// </summary>
public static class ScanClientMessage
{
  /// <summary>
  /// The widest plot a width message may ask for. Larger requests are clamped to it, because the number comes from
  /// the client.
  /// </summary>
  public const int MaxPlotWidth = 16384;

  public static bool TryReadPlotWidth(ReadOnlySpan<byte> utf8, out int pixels)
  {
    pixels = 0;
    using JsonDocument? document = Parse(utf8, "width");
    if (document is null
      || !document.RootElement.TryGetProperty("pixels", out JsonElement value)
      || value.ValueKind != JsonValueKind.Number
      || !value.TryGetDouble(out double requested)
      || !(requested >= 1))
    {
      return false;
    }

    // Read as a double and clamped before the cast, so an out-of-range value cannot overflow.
    pixels = (int)Math.Min(requested, MaxPlotWidth);
    return true;
  }

  public static bool TryReadSpectrum(ReadOnlySpan<byte> utf8, out bool on)
  {
    on = false;
    using JsonDocument? document = Parse(utf8, "spectrum");
    return document is not null
      && document.RootElement.TryGetProperty("on", out JsonElement value)
      && value.ValueKind is JsonValueKind.True or JsonValueKind.False
      && (on = value.GetBoolean()) == on;
  }

  /// <summary>
  /// Parses one JSON value. It returns the document when it is an object whose <c>type</c> matches the expected one;
  /// otherwise it disposes the document and returns null.
  /// </summary>
  private static JsonDocument? Parse(ReadOnlySpan<byte> utf8, string type)
  {
    try
    {
      // TryParseValue reads one JSON value from the start. Bytes after that value are not
      // examined.
      Utf8JsonReader reader = new(utf8);
      if (!JsonDocument.TryParseValue(ref reader, out JsonDocument? document))
      {
        return null;
      }

      JsonElement root = document.RootElement;
      if (root.ValueKind == JsonValueKind.Object
        && root.TryGetProperty("type", out JsonElement kind)
        && kind.ValueKind == JsonValueKind.String
        && kind.ValueEquals(type))
      {
        return document;
      }

      // A parsed document of the wrong shape or type is disposed here, because the caller receives
      // null and has nothing to dispose.
      document.Dispose();
      return null;
    }
    catch (JsonException)
    {
      // Malformed JSON is treated as "not this message" rather than surfacing an error.
      return null;
    }
  }
}
