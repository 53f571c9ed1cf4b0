namespace Selrovel.Ui.State;

/// <summary>A preset chip on the band list's bar.</summary>
/// <param name="Id">The stable key a preset is known by.</param>
/// <param name="IsActive">Whether every band this preset names is enabled right now.</param>
public sealed record PresetView(string Id, bool IsActive);

/// <summary>
/// Band presets: named groups of bands to select and unselect in one go, and what the chips on the bar say about the
/// selection right now.
/// </summary>
/// <remarks>
/// A preset is known by the names of its bands alone: a band under another name isn't part of it, even if it covers the same
/// frequencies. <see cref="Everything"/> names no bands and stands for every band but <see cref="BroadcastBand"/>.
/// </remarks>
public static class Presets
{
	public const string Everything = "everything";
	public const string Broadcast = "broadcast";

	/// <summary>The one band the broadcast preset names, and the one band <see cref="Everything"/> leaves out.</summary>
	public const string BroadcastBand = "FM broadcast";

	// Each preset's key and the names of the bands it selects.
	static readonly (string Id, string[] Names)[] Choices =
	[
		("aircraft", ["Airband"]),
		("marine", ["Marine VHF", "NOAA weather"]),
		("amateur", ["2 m", "2 m CW", "2 m SSB", "70 cm CW", "70 cm SSB", "70 cm FM", "70 cm DV", "6 m SSB", "6 m FM", "4 m SSB", "4 m FM", "1.25 m FM", "160 m CW", "80 m CW", "40 m CW", "30 m CW", "20 m CW", "17 m CW", "15 m CW", "12 m CW", "10 m CW", "160 m SSB", "80 m SSB", "60 m SSB", "40 m SSB", "20 m SSB", "17 m SSB", "15 m SSB", "12 m SSB", "10 m SSB", "10 m FM"]),
		("walkie", ["PMR446", "LPD 433", "FRS/GMRS", "MURS", "UHF CB"]),
		(Broadcast, [BroadcastBand]),
		(Everything, []),
	];

	/// <summary>The key of every preset, in order.</summary>
	public static IReadOnlyList<string> Ids => [.. Choices.Select(choice => choice.Id)];

	/// <summary>The first preset that names <paramref name="band"/>, or <see langword="null"/> when none does.</summary>
	public static string? PresetOf(string band) =>
		(from choice in Choices where choice.Names.Contains(band, StringComparer.Ordinal) select (string?)choice.Id).FirstOrDefault();

	/// <summary>The names of the bands preset <paramref name="id"/> selects among <paramref name="bands"/>: <see langword="null"/> when it selects none or is unknown.</summary>
	public static IReadOnlySet<string>? BandsOf(string id, IReadOnlyList<BandView> bands)
	{
		ArgumentNullException.ThrowIfNull(bands);

		foreach (var (candidate, names) in Choices)
		{
			// Ids match by ordinal equality; an id not in Choices falls through to null.
			if (candidate != id)
				continue;

			var mapped = new HashSet<string>(StringComparer.Ordinal);

			// Only names present in bands count, so a listed band that isn't offered is ignored;
			// repeated names collapse to one.
			foreach (var name in bands.Select(band => band.Name).Where(name => candidate == Everything
				? name != BroadcastBand
				: names.Contains(name, StringComparer.Ordinal)))
			{
				mapped.Add(name);
			}

			// Null rather than an empty set, so a preset with none of these bands reads the same
			// as an unknown one.
			return mapped.Count > 0 ? mapped : null;
		}

		return null;
	}

	/// <summary>Each preset that selects at least one of <paramref name="bands"/>, and whether all of its bands are enabled, for the bar to show.</summary>
	public static IReadOnlyList<PresetView> For(IReadOnlyList<BandView> bands)
	{
		ArgumentNullException.ThrowIfNull(bands);

		var views = new List<PresetView>();

		foreach (var id in Ids)
		{ 
			// A preset that selects none of these bands gets no chip.
			if (BandsOf(id, bands) is { } mapped)
				views.Add(new(id, bands.Where(band => mapped.Contains(band.Name)).All(band => band.IsEnabled)));
		}

		return views;
	}

	/// <summary>The band selection after pressing a preset.</summary>
	/// <param name="id">The preset being pressed, one of <see cref="Ids"/>.</param>
	/// <param name="bands">The bands there are.</param>
	/// <param name="on">Every band currently selected, by name.</param>
	/// <remarks>
	/// <see langword="null"/> for the broadcast preset and for one that selects none of <paramref name="bands"/>. With every band
	/// of <see cref="Everything"/> selected, any other preset narrows the selection to its own bands; otherwise its bands are
	/// turned off when all of them are on, and on when not.
	/// </remarks>
	public static IReadOnlySet<string>? Toggle(string id, IReadOnlyList<BandView> bands, IReadOnlySet<string> on)
	{
		ArgumentNullException.ThrowIfNull(bands);
		ArgumentNullException.ThrowIfNull(on);

		// Broadcast never changes the selection; neither does an unknown preset or one with no
		// bands here.
		if (id == Broadcast || BandsOf(id, bands) is not { } mapped)
			return null;

		// This copy means the caller's set is never changed.
		var updated = new HashSet<string>(on, StringComparer.Ordinal);

		// This is checked before toggling, so with all of Everything on, pressing aircraft leaves
		// only Airband. Pressing Everything itself toggles instead, and FM broadcast keeps its
		// state.
		if (BandsOf(Everything, bands) is { } everything && everything.All(on.Contains) && id != Everything)
			return new HashSet<string>(mapped, StringComparer.Ordinal);

		// Otherwise a plain toggle that leaves bands outside the preset untouched.
		if (mapped.All(on.Contains))
			updated.ExceptWith(mapped);
		else
			updated.UnionWith(mapped);

		return updated;
	}
}
