using System.Buffers.Text;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Selrovel.Licensing;

/// <summary>
/// What a licence says: whose it is, which edition it gives, when it was issued and the last day
/// whose releases it still covers.
/// </summary>
public sealed record Licence(string Id, Edition Edition, string Name, string Email, DateOnly Issued, DateOnly UpdatesUntil);

/// <summary>
/// A public key that licences are signed for: a P-256 key in PEM ("PUBLIC KEY"), checked against
/// a licence's ES256 signature.
/// </summary>
public sealed record LicencePublicKey(string Pem)
{
    /// <summary>Whether this key made <paramref name="signature"/> over <paramref name="data"/>; a key that
    /// cannot be read verifies nothing.</summary>
    internal bool Verifies(byte[] data, byte[] signature)
    {
        try
        {
            using var key = ECDsa.Create();
            key.ImportFromPem(Pem);
            return key.VerifyData(data, signature, HashAlgorithmName.SHA256);
        }
        catch (Exception e) when (e is ArgumentException or CryptographicException) { return false; }
    }
}

/// <summary>
/// The keys this build checks licences against.
/// </summary>
public static class ProductKeys
{
    /// <summary>
    /// Holds no key: the maker's key is not part of this build, so no licence verifies and the
    /// programme runs as Lite. Tests pass their own list through the options.
    /// </summary>
    public static IReadOnlyList<LicencePublicKey> Public { get; } = [];
}

/// <summary>
/// Where the licence text leaves the programme: which edition it runs as, how the licence stands,
/// why a text could not be taken, and the licence itself when it could be read.
/// </summary>
public sealed class LicenceState
{
    /// <summary>The newest licence format this version reads.</summary>
    private const int Format = 1;

    private LicenceState(Edition edition, Standing standing, Licence? licence = null, LicenceProblem? problem = null)
    {
        Edition = edition;
        Standing = standing;
        Licence = licence;
        Problem = problem;
    }

    /// <summary>No licence: Lite.</summary>
    public static LicenceState None { get; } = new(Edition.Lite, Standing.Lite);

    public Edition Edition { get; }

    public Standing Standing { get; }

    /// <summary>The licence, when its text verified; null otherwise.</summary>
    public Licence? Licence { get; }

    /// <summary>Why the text could not be taken, when <see cref="Standing"/> is <see cref="Standing.Invalid"/>.</summary>
    public LicenceProblem? Problem { get; }

    /// <summary>
    /// Judges a licence text - a signed web token, header.payload.signature in base64url, whose
    /// payload holds the licence's fields and its format - for this <paramref name="version"/>.
    /// Only a text that one of <paramref name="keys"/> verifies, that is not on the
    /// <paramref name="revoked"/> list and whose updates cover this version's release month gives
    /// the licence's edition; anything else runs as Lite.
    /// </summary>
    public static LicenceState Judge(string? text, IReadOnlyList<LicencePublicKey> keys, string version, IReadOnlySet<string> revoked)
    {
        if (string.IsNullOrWhiteSpace(text)) return None;
        var parts = text.Trim().Split('.');
        if (parts.Length != 3) return Unusable(LicenceProblem.NotALicence);
        JsonElement payload;
        byte[] signature;
        string? algorithm;
        try
        {
            using var header = JsonDocument.Parse(Base64Url.DecodeFromChars(parts[0]));
            algorithm = header.RootElement.ValueKind == JsonValueKind.Object && header.RootElement.TryGetProperty("alg", out var alg)
                && alg.ValueKind == JsonValueKind.String ? alg.GetString() : null;
            payload = JsonElement.Parse(Base64Url.DecodeFromChars(parts[1]));
            signature = Base64Url.DecodeFromChars(parts[2]);
        }
        catch (Exception e) when (e is FormatException or JsonException) { return Unusable(LicenceProblem.NotALicence); }
        if (algorithm is null || payload.ValueKind != JsonValueKind.Object) return Unusable(LicenceProblem.NotALicence);

        // The format is read before the signature, so a licence from a later version says so
        // rather than looking changed; it is still refused.
        var format = payload.TryGetProperty("format", out var f) && f.ValueKind == JsonValueKind.Number && f.TryGetInt32(out var n) ? n : 0;
        if (format > Format) return Unusable(LicenceProblem.NewerFormat);
        if (format < 1) return Unusable(LicenceProblem.NotALicence);

        var signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
        if (algorithm != "ES256" || !keys.Any(key => key.Verifies(signed, signature)))
            return Unusable(LicenceProblem.Changed);

        // The fields are read as a kept record reads them; an edition given as a number must name one.
        if (LicenceRecord.ReadLicence(payload) is not { } licence || !Enum.IsDefined(licence.Edition))
            return Unusable(LicenceProblem.NotALicence);
        if (revoked.Contains(RevokedLicences.Hash(licence.Id))) return new(Edition.Lite, Standing.Revoked, licence);
        if (ReleaseMonth.Of(version) is { } release && release > new DateOnly(licence.UpdatesUntil.Year, licence.UpdatesUntil.Month, 1))
            return new(Edition.Lite, Standing.Uncovered, licence);
        return new(licence.Edition, Standing.Full, licence);
    }

    private static LicenceState Unusable(LicenceProblem problem) => new(Edition.Lite, Standing.Invalid, problem: problem);
}
