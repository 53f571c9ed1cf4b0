namespace Selrovel.Ui.State;

/// <summary>
/// The terms on the pages that help is given for.
/// </summary>
public static class Glossary
{
    /// <summary>Every term the pages are marked with.</summary>
    public static IReadOnlyList<string> Terms { get; } =
    [
        "squelch", "gain", "bandwidth", "samplerate", "ppm", "biastee", "agc", "overload", "noisefloor",
        "snr", "nfm", "am", "wfm", "ssb", "cw", "ctcss", "channel", "band", "tuning", "hold", "lock",
        "mute", "autoskip", "setaside", "mode", "waterfall", "spectrum", "profile", "voice",
        "onechannel", "morse", "activitylog", "recording", "iq", "transcription", "bitpacking",
        "wavelength"
    ];

    /// <returns>The term a setting's explanation stands for, or <c>null</c> when it has none.</returns>
    public static string? TermOfSetting(string settingId)
        => settingId switch
        {
            "gain" => "gain",
            "ppm" => "ppm",
            "biasTee" => "biastee",
            "lnaGain" or "rfAmp" or "hfLna" or "lnaState" => "gain",
            "tunerAgc" or "rtlAgc" => "agc",
            "overloadProtection" => "overload",
            "bitPacking" => "bitpacking",
            _ => null
        };
}

/// <summary>
/// Carries a request to explain a term to the page.
/// </summary>
public sealed class GlossaryGuide
{
    /// <summary>Fires with the term and the id of the element its explanation is pinned to.</summary>
    public event Action<string, string>? Asked;

    /// <summary>Asks the page to explain a term, the explanation pinned to the element it was asked from.</summary>
    public void Show(string term, string fromElementId) => Asked?.Invoke(term, fromElementId);
}
