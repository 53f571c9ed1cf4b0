namespace Selrovel.Devices;

/// <summary>Options of an I/Q recording played back as a signal source.</summary>
/// <param name="CenterFrequencyHz">The true center frequency, which history and mission
/// replay rely on when jumping instantly; absent, the first tune determines it and only
/// jumping back to that frequency is instant.</param>
/// <param name="SampleRateHz">The sample rate, overriding the metadata sidecar and the
/// 48 kHz default.</param>
/// <param name="Loop">Whether to play the recording again from the start once it ends, so a
/// pipeline can observe it continuously.</param>
/// <param name="RealTime">Whether samples are produced at the recorded rate instead of as
/// fast as the pipeline consumes them. Drivers and behavioral tests use the fast mode.</param>
/// <param name="Trusted">Whether the recording was named by the person at this computer (on the command
/// line, or chosen), rather than come from elsewhere.</param>
public sealed record IqFileOptions(
    long? CenterFrequencyHz = null,
    int? SampleRateHz = null,
    bool Loop = false,
    bool RealTime = false,
    bool Trusted = false);
