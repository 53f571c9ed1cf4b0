namespace Selrovel.Recording;

/// <summary>The form a recording backend writes a run in.</summary>
internal interface IRecordingWriter : IDisposable
{
    /// <summary>
    /// Samples are taken at the modem's full scale of ±1.0; the writer applies any storage scale.
    /// </summary>
    void Write(ReadOnlySpan<float> audio);
}
