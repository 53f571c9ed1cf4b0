namespace Selrovel.Ui.State;

/// <summary>
/// The bands that can be scanned with the IQ data of a scanner's receivers.
/// </summary>
/// <remarks>
/// Every scanner lists <i>every</i> band, of which only some are enabled; which
/// of those can be scanned with the chosen receiver is not a property of the
/// scanner but of the two of them together, and so is derived here rather than
/// added to either view.
/// </remarks>
public static class IqBands
{
    /// <summary>
    /// Every enabled band with a width, in frequency order, that the chosen
    /// receiver can hold in one window.
    /// </summary>
    /// <remarks>
    /// A receiver that can retune fits a band as wide as its usable span; one
    /// that cannot fits a band only if <i>some</i> tuning range contains it end
    /// to end. With no receiver at that index, nothing fits.
    /// </remarks>
    public static IReadOnlyList<BandView> ThatFit(ScannerSnapshot view, int receiverIndex)
    {
        // An index outside the list gives an empty result instead of throwing, so a page can ask
        // before any receiver is chosen.
        if (receiverIndex < 0 || receiverIndex >= view.Receivers.Count)
        {
            return [];
        }

        var receiver = view.Receivers[receiverIndex];
        // Zero-width bands are dropped because a retuning receiver would otherwise fit them, since
        // 0 is never above UsableHz. For a fixed receiver both ends are inclusive. With a tuning
        // of 88,000,000 to 108,000,000 Hz, a band from 100,000,000 Hz that is 2,000,000 Hz wide
        // fits. A band from 107,000,000 Hz of the same width does not, because it ends at
        // 109,000,000 Hz.
        return view.Bands
            .Where(band => band.IsEnabled && band.WidthHz > 0 && Fits(receiver, band))
            .OrderBy(band => band.FromHz)
            .ToList();
    }

    /// <summary>Whether the band is enabled, has a width, and fits at least one of the scanner's receivers.</summary>
    public static bool Fits(ScannerSnapshot view, string band) =>
        view.Bands.FirstOrDefault(it => it.Name == band) is { IsEnabled: true, WidthHz: > 0 } found
        && view.Receivers.Any(receiver => Fits(receiver, found));

    /// <summary>How many channels the scanner counts inside the band, if it counts them.</summary>
    public static int? ChannelCount(ScannerSnapshot view, string band) =>
        view.Bands.FirstOrDefault(it => it.Name == band)?.ChannelCount;

    /// <summary>
    /// The enabled band the scanner currently studies at a frequency, if any.
    /// </summary>
    public static BandView? At(ScannerSnapshot view, long frequencyHz) =>
        view.Bands.FirstOrDefault(band => band.IsEnabled
            && band.WidthHz > 0
            && band.FromHz <= frequencyHz
            && frequencyHz <= band.FromHz + band.WidthHz);

    /// <summary>
    /// Whether the receiver can hold the band in one window.
    /// </summary>
    private static bool Fits(ReceiverView receiver, BandView band) =>
        receiver.CanRetune
            ? band.WidthHz <= receiver.UsableHz
            : receiver.Tunings.Any(tuning =>
                tuning.StartHz <= band.FromHz
                && band.FromHz + band.WidthHz <= tuning.EndHz);
}
