namespace Selrovel.Licensing;

/// <summary>
/// What each edition gets - the one table the server and the page both read.
/// </summary>
public static class Entitlements
{
    /// <summary>
    /// The features only Full has, as the comparison table lists them. Several receivers are
    /// left out here, since the table gives them a row of their own by count.
    /// </summary>
    public static IReadOnlyList<Feature> FullOnly { get; } =
        [Feature.CsvExport, Feature.SpeechToText, Feature.IqFiles, Feature.AudioForOtherPrograms, Feature.DigitalSignals];

    /// <summary>Whether <paramref name="edition"/> gets <paramref name="feature"/>: Full gets every
    /// premium feature, Lite none of them.</summary>
    public static bool Allows(Edition edition, Feature feature) => edition == Edition.Full || feature == Feature.None;

    /// <summary>How many real receivers the edition runs at once; demonstration receivers don't count.</summary>
    public static int MaxReceivers(Edition edition) => edition == Edition.Full ? 8 : 1;
}
