namespace Selrovel.Ui.State;

/// <summary>
/// What a band is said to cover. Several bands can share one note, so a note is named by its own key,
/// kept apart from a band's, so a band name and its note cannot be confused.
/// </summary>
public static class BandNotes
{
    /// <returns>The key of the note for a band, or <c>null</c> when the band has none.</returns>
    public static string? NoteKeyOf(string band) => band switch
    {
        "70 cm DV" => "Band_Note_70cmDv",
        "PMR VHF" or "PMR UHF" => "Band_Note_Pmr",
        _ => null
    };
}
