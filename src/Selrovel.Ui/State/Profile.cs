using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selrovel.Ui.State;

/// <summary>
/// <para>What Profiles remembers about a scanner: the bands switched on, the tags scanned, the
/// receivers pinned to bands and tags, the squelch and the settings preset.</para>
///
/// <para><see cref="Name"/>, not an index, is what a profile is called.</para>
/// </summary>
public sealed record Profile(
    string Name,
    IReadOnlyList<string> BandsOn,
    IReadOnlyList<string> Tags,
    IReadOnlyDictionary<string, int> BandReceivers,
    double SquelchDb)
{
    /// <summary>Whether untagged calls are scanned — null in a profile saved before that was part of one.</summary>
    public bool? UntaggedOn { get; init; }

    /// <summary>The receiver pinned to each tag, the way <see cref="BandReceivers"/> holds it for bands. Null in a profile saved before tag receivers were remembered.</summary>
    public IReadOnlyDictionary<string, int>? TagReceivers { get; init; }
    /// <summary>The receiver pinned to untagged calls, or null for none.</summary>
    public int? UntaggedReceiver { get; init; }

    /// <summary>The selected settings preset, or null for a profile from before Profiles covered it.</summary>
    public ProfileSettings? Settings { get; init; }
}

/// <summary>Keeping <see cref="Profile"/>'s name in one place.</summary>
public static class Profiles
{
    /// <summary>The longest a profile's name may be.</summary>
    public const int MaxNameLength = 40;

    /// <summary>How many profiles the store holds.</summary>
    public const int MaxCount = 20;

    /// <summary>
    /// A profile of how <paramref name="now"/> has the scanner set up.
    /// </summary>
    /// <param name="name">What the profile is to be called.</param>
    /// <param name="now">The snapshot to take it from.</param>
    public static Profile Capture(string name, ScannerSnapshot now) {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(now);

        // ToDictionary throws on a duplicate key. Band names must therefore be unique exactly, and
        // tag names must be unique ignoring case.
        return new Profile(
            name.Trim(),
            [.. now.Bands.Where(band => band.IsEnabled).Select(band => band.Name)],
            [.. now.Tags.Where(tag => tag.IsScanned).Select(tag => tag.Name)],
            now.Bands
                .Where(band => band.ReceiverIndex is not null)
                .ToDictionary(band => band.Name, band => band.ReceiverIndex!.Value),
            now.SquelchDb)
        {
            UntaggedOn = now.IsUntaggedScanned,
            TagReceivers = now.Tags
                .Where(tag => tag.ReceiverIndex is not null)
                .ToDictionary(
                    tag => tag.Name,
                    tag => tag.ReceiverIndex!.Value,
                    StringComparer.OrdinalIgnoreCase),
            UntaggedReceiver = now.UntaggedReceiver,
            Settings = ProfileSettings.Of(now),
        };
    }

    /// <summary>
    /// Why <paramref name="name"/> can't be saved under, or null if it can — the key of the text the
    /// dialog shows.
    /// </summary>
    /// <param name="name">What was typed, trimmed first as the store will trim it.</param>
    /// <param name="existingNames">Every name already taken.</param>
    public static string? Problem(string? name, IReadOnlyCollection<string> existingNames) {
        ArgumentNullException.ThrowIfNull(existingNames);

        string trimmed = name?.Trim() ?? string.Empty;

        // A name that is only whitespace trims to length 0 and is refused, as is one longer than
        // 40 characters after trimming.
        if (trimmed.Length is 0 or > MaxNameLength) {
            return "Profile_Error_Name";
        }
        // A full store still accepts a name that is already taken, ignoring case, because saving
        // under it replaces that profile. For example, with 20 saved and "home" among them, "Home"
        // gives null but "Work" gives the full error.
        if (existingNames.Count >= MaxCount && !existingNames.Any(existing => SameName(existing, trimmed))) {
            return "Profile_Error_Full";
        }

        return null;
    }

    /// <summary>
    /// Whether two names are the same profile — case-insensitively, the way the store keys them.
    /// </summary>
    public static bool SameName(string? first, string? second) =>
        string.Equals(first, second, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// <paramref name="profiles"/> as the sidebar lists them — sorted by name, each with whether the
    /// scanner is set up the way it holds them.
    /// </summary>
    /// <param name="now">The snapshot the profiles are compared against.</param>
    public static IReadOnlyList<ProfileView> For(IReadOnlyList<Profile> profiles, ScannerSnapshot now) {
        ArgumentNullException.ThrowIfNull(profiles);
        ArgumentNullException.ThrowIfNull(now);

        // The name is never compared, so capturing under an empty name gives the current setup in
        // exactly the shape a saved profile has, with the same trimming and key comparers.
        Profile current = Capture(string.Empty, now);

        // The sidebar order follows the current culture ignoring case, so it can differ between UI
        // languages.
        return [.. profiles
            .OrderBy(profile => profile.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(profile => new ProfileView(profile.Name, IsSetUp(profile, current, now)))];
    }

    /// <summary>
    /// Whether <paramref name="profile"/> is how the scanner is set up. Bands, tags and pins the
    /// scanner does not cover are left out of the comparison.
    /// </summary>
    private static bool IsSetUp(Profile profile, Profile now, ScannerSnapshot view) {
        // Band names are matched exactly and tag names ignoring case, the same way Capture keys
        // BandReceivers and TagReceivers.
        HashSet<string> there = view.Bands.Select(band => band.Name).ToHashSet();
        HashSet<string> tagsThere = view.Tags.Select(tag => tag.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

        // An UntaggedOn of null counts as true on both sides. Pins are sorted by key before
        // SequenceEqual, so dictionary order never decides a match. Tag pins are upper-cased first
        // so that "Fire" and "FIRE" line up.
        return profile.SquelchDb == now.SquelchDb
            // Only the profile's bands the scanner still has are compared.
            && profile.BandsOn
                .Where(there.Contains)
                .ToHashSet()
                .SetEquals(now.BandsOn)
            && profile.Tags.Where(tagsThere.Contains).ToHashSet(StringComparer.OrdinalIgnoreCase).SetEquals(now.Tags)
            && (profile.UntaggedOn ?? true) == (now.UntaggedOn ?? true)
            && profile.UntaggedReceiver == now.UntaggedReceiver
            && profile.BandReceivers
                .Where(pin => there.Contains(pin.Key))
                .OrderBy(pin => pin.Key, StringComparer.Ordinal)
                .SequenceEqual(now.BandReceivers.OrderBy(pin => pin.Key, StringComparer.Ordinal))
            && (profile.TagReceivers ?? new Dictionary<string, int>())
                .Where(pin => tagsThere.Contains(pin.Key))
                .Select(pin => (Name: pin.Key.ToUpperInvariant(), Receiver: pin.Value))
                .OrderBy(pin => pin.Name, StringComparer.Ordinal)
                .SequenceEqual(now.TagReceivers
                    .Select(pin => (Name: pin.Key.ToUpperInvariant(), Receiver: pin.Value))
                    .OrderBy(pin => pin.Name, StringComparer.Ordinal))
            // A profile from before the settings were part of one names none, and matches any.
            && (profile.Settings is null || profile.Settings == now.Settings);
    }

    /// <summary>How profiles are serialised.</summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// Every profile in <paramref name="profiles"/> as JSON.
    /// </summary>
    public static string Serialize(IReadOnlyList<Profile> profiles) =>
        JsonSerializer.Serialize(profiles, Json);

    /// <summary>
    /// The profiles a JSON text holds — every one that is complete and has a valid name, at most
    /// <see cref="MaxCount"/> of them. Empty for text that is missing or not valid JSON.
    /// </summary>
    /// <param name="text">The stored text, or null for none.</param>
    public static IReadOnlyList<Profile> Parse(string? text) {
        // Null, empty or whitespace text means nothing is stored yet, and the JSON parser is never
        // reached.
        if (string.IsNullOrWhiteSpace(text)) {
            return [];
        }

        try {
            // Deserialize returns null for the literal "null". A record whose required members are
            // absent from the JSON can come back with them null, so those records are dropped
            // rather than thrown on. Problem is given no existing names, so only the name rule
            // applies here and never the full rule. Take runs after the filter, so dropped entries
            // do not use up any of the 20 places.
            return [.. (JsonSerializer.Deserialize<Profile[]>(text, Json) ?? [])
                .Where(profile => profile is not null
                    && profile.Name is not null
                    && profile.BandsOn is not null
                    && profile.Tags is not null
                    && profile.BandReceivers is not null
                    && Problem(profile.Name, []) is null)
                .Take(Profiles.MaxCount)
                .Select(profile => profile.Settings is { } settings
                    ? profile with { Settings = settings.Tidy() }
                    : profile)];
        } catch (JsonException) {
            // Any malformed JSON discards the whole store, not just the bad entry.
            return [];
        }
    }
}

/// <summary>
/// One search range with a known length.
/// </summary>
/// <param name="StartHz">Where the range begins.</param>
/// <param name="EndHz">Where it ends.</param>
/// <param name="StepHz">The stepping between channels.</param>
/// <param name="BandwidthHz">The occupied bandwidth.</param>
/// <param name="Modulation">How calls in the range are modulated: e.g. FM or AM.</param>
public sealed record RangeView(
    long StartHz,
    long EndHz,
    int StepHz,
    int BandwidthHz,
    string Modulation)
{
    /// <summary>
    /// <para>How many channels the range holds — <see cref="EndHz"/> is the last one, and the division
    /// floors because a range that doesn't end on a step holds none extra.</para>
    ///
    /// <para>Zero for a malformed range rather than an exception.</para>
    /// </summary>
    public long ChannelCount => EndHz >= StartHz && StepHz > 0
        ? (EndHz - StartHz) / StepHz + 1
        : 0;
}

/// <summary>
/// The slice of spectrum the scanner may <em>tune</em> to at all — its limits, and nothing else.
/// </summary>
/// <param name="MinHz">The lowest tunable frequency, in hertz.</param>
/// <param name="MaxHz">The highest tunable frequency, in hertz.</param>
public sealed record TunableSpan(long MinHz, long MaxHz);
