namespace Selrovel.Ui.State;

/// Where recording puts its files, and how much room it may use –
/// what the Settings dialog shows and edits.
public sealed record RecordingSettingsView(string Folder, double LimitMb, bool DeleteOldest)
{
    /// On by default: the digital path's voice streams are recorded as WAV.
    public bool DigitalWav { get; init; } = true;

    /// Off by default: the digital path's raw IQ is only recorded on request.
    public bool DigitalIq { get; init; }
}
