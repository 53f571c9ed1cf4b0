using System.Collections.Generic;
using System.Linq;

namespace Selrovel.Licensing;

/// <summary>
/// What a licence is kept as: the licence, its text as written, where the purchase came from
/// (<see cref="Source"/>), and when we kept it.
/// </summary>
public sealed record LicenceRecord(
    Licence Licence,
    string Text,
    string Source,
    System.DateTimeOffset Kept)
{
    /// <summary>A purchase through Paddle.</summary>
    public const string ByPaddle = "paddle";

    /// <summary>A test purchase through Paddle's sandbox.</summary>
    public const string ByPaddleSandbox = "paddle-sandbox";

    /// <summary>A licence written by hand.</summary>
    public const string ByHand = "hand";

    /// <summary>What the record is filed as: the licence's id with anything other than ASCII
    /// letters, digits, dots and underscores turned to dashes.</summary>
    public string FileName =>
        new string([.. Licence.Id.Select(c => char.IsAsciiLetterOrDigit(c) || c is '.' or '_' ? c : '-')]) + ".json";

    /// <summary>True when the record is addressed to this email - case and spacing aside.</summary>
    public bool IsFor(string email) =>
        string.Equals(Licence.Email.Trim(), (email ?? string.Empty).Trim(), System.StringComparison.OrdinalIgnoreCase);

    /// <summary>The record on disk: what the licence said and where it came from.</summary>
    public string Write()
    {
        using var stream = new System.IO.MemoryStream();
        // The writer is disposed in its own block rather than at the end of the method, so that
        // everything it wrote is in the stream by the time the stream is read.
        using (var writer = new System.Text.Json.Utf8JsonWriter(stream, new System.Text.Json.JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteString("id", Licence.Id);
            writer.WriteString("edition", Licence.Edition.ToString());
            writer.WriteString("name", Licence.Name);
            writer.WriteString("email", Licence.Email);
            writer.WriteString("issued", Licence.Issued.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteString("updatesUntil", Licence.UpdatesUntil.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteString("licence", Text);
            writer.WriteString("source", Source);
            writer.WriteString("kept", Kept.ToString("o", System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteEndObject();
        }
        // The writer's using block has already closed here, so its buffered output is flushed into
        // the stream before ToArray reads it. The record ends with a newline.
        return System.Text.Encoding.UTF8.GetString(stream.ToArray()) + "\n";
    }

    /// <summary>
    /// Reads a kept record; a file that is not whole or not JSON is not one.
    /// </summary>
    public static LicenceRecord Parse(string text)
    {
        // Empty, whitespace-only and malformed text all give null rather than an exception, so
        // callers must check for null.
        if (string.IsNullOrWhiteSpace(text)) return null;
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(text);
            var root = document.RootElement;
            // Valid JSON that is not an object, such as an array or a bare string, is not a
            // record.
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object) return null;

            var licence = Field(root, "licence");
            var source = Field(root, "source");
            // Each of these fields must be present as a JSON string. A missing field or one of
            // another kind makes the whole file not a record.
            if (licence is null || source is null || ReadLicence(root) is not { } read)
                return null;
            // RoundtripKind keeps the offset that the "o" format wrote, so Kept reads back as the
            // same instant and offset.
            if (!System.DateTimeOffset.TryParse(Field(root, "kept"), System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.RoundtripKind, out var kept)) return null;

            return new LicenceRecord(read, licence, source, kept);
        }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>
    /// The licence's fields in a JSON object, in the forms <see cref="Write"/> gives them: id,
    /// name and email as strings, the edition by name, issued and updatesUntil as yyyy-MM-dd.
    /// Null when one is missing or not of its form.
    /// </summary>
    internal static Licence? ReadLicence(System.Text.Json.JsonElement root)
    {
        var id = Field(root, "id");
        var name = Field(root, "name");
        var email = Field(root, "email");
        if (id is null || name is null || email is null)
            return null;
        // The edition is matched case-sensitively against the enum names, as Write stores them
        // with ToString.
        if (!System.Enum.TryParse<Edition>(Field(root, "edition"), false, out var edition)) return null;
        if (!System.DateOnly.TryParseExact(Field(root, "issued"), "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var issued)) return null;
        if (!System.DateOnly.TryParseExact(Field(root, "updatesUntil"), "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var updatesUntil)) return null;
        return new Licence(id, edition, name, email, issued, updatesUntil);
    }

    /// <summary>
    /// A property that is absent or not a string gives null, so a number or an object where text
    /// belongs counts as missing.
    /// </summary>
    private static string Field(System.Text.Json.JsonElement root, string name) =>
        root.TryGetProperty(name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String
            ? v.GetString()
            : null;
}

/// <summary>
/// The first two numbers of a version are a release's month - 2026.7.0 is July 2026,
/// 2026.11.1 November 2026. A version that is not that shape, or from before 2026, has no month.
/// </summary>
public static class ReleaseMonth
{
    public static System.DateOnly? Of(string version)
    {
        if (string.IsNullOrEmpty(version)) return null;
        var span = version.AsSpan();
        // A pre-release or build suffix is cut off first, so 2026.7.0-beta and 2026.7.0+5 both
        // read as July 2026.
        var dash = span.IndexOfAny('-', '+');
        if (dash >= 0) span = span[..dash];
        var first = span.IndexOf('.');
        if (first < 0) return null;
        // A third part is required, so 2026.7 has no month but 2026.7.0 does.
        var second = span[(first + 1)..].IndexOf('.');
        if (second < 0) return null;
        var year = span[..first];
        var month = span[(first + 1)..(first + 1 + second)];
        // NumberStyles.None refuses signs, spaces and separators. The year must be exactly four
        // digits and the month one or two, so 2026.07.0 is July while 2026.007.0 has no month.
        if (year.Length != 4 ||
            !int.TryParse(year, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var y) ||
            y < 2026 ||
            month.Length is not (1 or 2) ||
            !int.TryParse(month, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out var m) ||
            m is < 1 or > 12)
            return null;
        // The month is given as its first day.
        return new System.DateOnly(y, m, 1);
    }
}

/// <summary>
/// The list of revoked licences: it holds licence ids hashed with a fixed salt, so it never
/// names a person, and a licence is revoked when its own hash is in it.
/// </summary>
public static class RevokedLicences
{
    private const string Salt = "SelrovelSDR licence revocation 2026\n";

    /// <summary>The licence id's fingerprint on the list - SHA-256 of the salted id, lower-case hex.</summary>
    public static string Hash(string licenceId)
    {
        // A null id throws instead of hashing to the bare salt.
        System.ArgumentNullException.ThrowIfNull(licenceId);
        return System.Convert.ToHexStringLower(
            System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Salt + licenceId)));
    }

    /// <summary>
    /// The hashes in a list; a list that cannot be read revokes nothing.
    /// </summary>
    public static IReadOnlySet<string> Parse(string text) =>
        TryParse(text, out var hashes) ? hashes : hashes;

    /// <summary>
    /// Whether the text held the list; entries that are not 64 hex digits are skipped.
    /// </summary>
    public static bool TryParse(string text, out IReadOnlySet<string> hashes)
    {
        var found = new HashSet<string>(System.StringComparer.Ordinal);
        // The empty set is handed out before any check, so every failed read still yields a usable
        // list that revokes nothing. This is what Parse relies on.
        hashes = found;
        if (string.IsNullOrWhiteSpace(text)) return false;
        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(text);
            // Text that is JSON but lacks a "revoked" array counts as unreadable, and TryParse
            // returns false.
            if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object ||
                !document.RootElement.TryGetProperty("revoked", out var list) ||
                list.ValueKind != System.Text.Json.JsonValueKind.Array)
                return false;
            foreach (var entry in list.EnumerateArray())
                if (entry.ValueKind == System.Text.Json.JsonValueKind.String && entry.GetString() is { Length: 64 } hash &&
                    hash.All(System.Uri.IsHexDigit))
                    found.Add(hash.ToLowerInvariant());
            // True means the list itself was read, even if every entry in it was skipped as
            // malformed.
            return true;
        }
        catch (System.Text.Json.JsonException) { return false; }
    }

    /// <summary>The list for sending out: the deduplicated hashes, sorted.</summary>
    public static string Write(IEnumerable<string> hashes)
    {
        System.ArgumentNullException.ThrowIfNull(hashes);
        using var stream = new System.IO.MemoryStream();
        using (var writer = new System.Text.Json.Utf8JsonWriter(stream, new System.Text.Json.JsonWriterOptions { Indented = true }))
        {
            writer.WriteStartObject();
            writer.WriteStartArray("revoked");
            // Duplicates are dropped and the hashes sorted ordinally, so the same set always
            // writes the same text, whatever order it was given in.
            foreach (var hash in hashes.Distinct(System.StringComparer.Ordinal).Order(System.StringComparer.Ordinal))
                writer.WriteStringValue(hash);
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        return System.Text.Encoding.UTF8.GetString(stream.ToArray()) + "\n";
    }
}

/// <summary>
/// The two editions the programme comes as.
/// </summary>
public enum Edition { Lite, Full }

/// <summary>
/// The premium features.
/// </summary>
public enum Feature
{
    /// <summary>No feature: what a place that names none holds; every edition has it.</summary>
    None,
    SeveralReceivers,
    CsvExport,
    SpeechToText,
    IqFiles,
    AudioForOtherPrograms,
    DigitalSignals,
}

/// <summary>
/// Where a licence stands.
/// </summary>
public enum Standing
{
    Lite,
    Full,
    Uncovered,
    Invalid,
    Revoked,
}

/// <summary>
/// Why a licence's text could not be taken.
/// </summary>
public enum LicenceProblem
{
    NotALicence,
    Changed,
    NewerFormat,
}
