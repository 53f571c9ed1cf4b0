/*
 * Tests the licensing parts that need no signing key: how LicenceState.Judge treats blank and
 * unusable text, how the hashed revocation list is written and parsed, how a release month is read
 * from a version string, how a kept LicenceRecord is written and parsed, and what the Lite edition
 * is allowed. Tokens are built from base64url-encoded JSON parts, so each rejection branch is
 * reached by the token's shape alone.
 */
using System.Buffers.Text;
using System.Text;
using Selrovel.Licensing;

namespace Selrovel.Tests;

/// <summary>
/// The licence check on the branches that need no key (this build holds none), the revocation
/// list, release months, kept records and what Lite gets.
/// </summary>
public class LicensingTests
{
    /// <summary>
    /// Every Judge call gets this empty revocation set, so no result here depends on revocation.
    /// </summary>
    private static readonly IReadOnlySet<string> NoneRevoked = new HashSet<string>();

    /// <summary>
    /// Base64url-encodes the UTF-8 bytes of a JSON text into one dot-separated part, as a JWT
    /// carries its header and payload.
    /// </summary>
    private static string Part(string json) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(json));

    /// <summary>A token of the licence's shape, with a signature no key made.</summary>
    private static string Token(int format = 1) =>
        Part("""{"alg":"ES256","typ":"JWT"}""") + "."
        + Part($$"""{"format":{{format}},"id":"L-1","edition":"Full","name":"A","email":"a@example.org","issued":"2026-01-05","updatesUntil":"2027-01-04"}""")
        + ".c2lnbmF0dXJl";

    [Fact]
    public void NoTextRunsAsLite()
    {
        // Whitespace-only text counts as no licence at all, so Judge returns the shared None
        // instance with no problem rather than an Invalid state.
        var state = LicenceState.Judge("  \n", ProductKeys.Public, "2026.7.0", NoneRevoked);

        Assert.Same(LicenceState.None, state);
        Assert.Equal((Edition.Lite, Standing.Lite, null), (state.Edition, state.Standing, state.Problem));
    }

    [Theory]
    [InlineData("just some words", LicenceProblem.NotALicence)]
    [InlineData("a.b!.c", LicenceProblem.NotALicence)]
    [InlineData("e30.e30.e30", LicenceProblem.NotALicence)] // {} header: no algorithm
    [InlineData("format0", LicenceProblem.NotALicence)]
    [InlineData("format2", LicenceProblem.NewerFormat)]
    [InlineData("build keys", LicenceProblem.Changed)]
    public void TextThatCannotBeUsedStaysLite(string text, LicenceProblem problem)
    {
        // Attribute data can only hold constants, so these keywords are turned into tokens built
        // at run time; any other text is judged exactly as given.
        text = text switch
        {
            "format0" => Token(format: 0),
            "format2" => Token(format: 2),
            "build keys" => Token(),
            _ => text,
        };

        // With the public key, a well-formed format-1 token whose signature no key made is judged
        // Changed. Format 0 reads as NotALicence and format 2 as NewerFormat, and no licence is
        // kept in any of these cases.
        var state = LicenceState.Judge(text, ProductKeys.Public, "2026.7.0", NoneRevoked);

        Assert.Equal((Edition.Lite, Standing.Invalid, problem), (state.Edition, state.Standing, state.Problem));
        Assert.Null(state.Licence);
    }

    [Fact]
    public void RevocationListReadsWritesAndSkips()
    {
        // Each id is kept only as a 64-digit lowercase hex hash, and different ids give different
        // hashes.
        var hash = RevokedLicences.Hash("L-1");
        Assert.Matches("^[0-9a-f]{64}$", hash);
        Assert.NotEqual(hash, RevokedLicences.Hash("L-2"));

        // The list is written with one hash twice, and parsing it back yields the two distinct
        // hashes.
        var written = RevokedLicences.Write([hash, RevokedLicences.Hash("L-2"), hash]);
        Assert.Equal(new HashSet<string> { hash, RevokedLicences.Hash("L-2") }, RevokedLicences.Parse(written));

        // TryParse lowercases the uppercase hash and skips entries that are too short or are not
        // strings, yet still reports success.
        var mixed = $$"""{"revoked":["{{hash.ToUpperInvariant()}}","short",7]}""";
        Assert.True(RevokedLicences.TryParse(mixed, out var read));
        Assert.Equal([hash], read);

        // A top-level JSON array fails TryParse and yields an empty set, while Parse turns
        // malformed JSON into an empty set instead of throwing.
        Assert.False(RevokedLicences.TryParse("""["not","an","object"]""", out var none));
        Assert.Empty(none);
        Assert.Empty(RevokedLicences.Parse("{ not json"));
    }

    /// <summary>
    /// Only "year.month.patch" with a plain month from 1 to 12 gives a date, always the first of
    /// that month. For example, "2026.11.1-beta+5" gives 1 November 2026 with its suffixes ignored.
    /// A missing patch number, year 2025, month 13 or a zero-padded month all give null.
    /// </summary>
    [Theory]
    [InlineData("2026.7.0", "2026-07-01")]
    [InlineData("2026.11.1-beta+5", "2026-11-01")]
    [InlineData("2026.7", null)]
    [InlineData("2025.7.0", null)]
    [InlineData("2026.13.0", null)]
    [InlineData("2026.007.0", null)]
    [InlineData("?", null)]
    public void ReleaseMonthIsTheVersionsFirstTwoNumbers(string version, string? month) =>
        Assert.Equal(month is null ? null : DateOnly.Parse(month), ReleaseMonth.Of(version));

    [Fact]
    public void KeptRecordReadsBackAsWritten()
    {
        // The id holds a slash and a space, so the test can check how they become the file name.
        var record = new LicenceRecord(
            new Licence("L/1 x", Edition.Full, "A. Person", "a@example.org", new DateOnly(2026, 1, 5), new DateOnly(2027, 1, 4)),
            "header.payload.signature", LicenceRecord.ByHand, new DateTimeOffset(2026, 2, 3, 4, 5, 6, TimeSpan.FromHours(2)));

        var text = record.Write();

        // Besides the round trip: FileName turns "L/1 x" into "L-1-x.json", and IsFor trims the
        // address and ignores its case. Parse returns null when the edition name is lowercased or
        // the last five characters are cut off.
        Assert.Equal(record, LicenceRecord.Parse(text));
        Assert.Equal("L-1-x.json", record.FileName);
        Assert.True(record.IsFor(" A@Example.org "));
        Assert.Null(LicenceRecord.Parse(text.Replace("\"Full\"", "\"full\"")));
        Assert.Null(LicenceRecord.Parse(text[..^5]));
    }

    [Fact]
    public void LiteGetsOneRealReceiverAndNoPremiumFeature()
    {
        // Lite gets exactly one receiver and only Feature.None. Every FullOnly feature is allowed
        // in Full, and None is not among them.
        Assert.Equal(1, Entitlements.MaxReceivers(Edition.Lite));
        Assert.True(Entitlements.Allows(Edition.Lite, Feature.None));
        Assert.All(Enum.GetValues<Feature>().Where(feature => feature != Feature.None),
            feature => Assert.False(Entitlements.Allows(Edition.Lite, feature)));
        Assert.All(Entitlements.FullOnly, feature => Assert.True(Entitlements.Allows(Edition.Full, feature)));
        Assert.DoesNotContain(Feature.None, Entitlements.FullOnly);
    }
}
