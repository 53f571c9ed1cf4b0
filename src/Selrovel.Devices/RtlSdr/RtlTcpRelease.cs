namespace Selrovel.Devices.RtlSdr;

/// <summary>A published build of rtl_tcp for Windows: where it is downloaded from, and how it is known again.</summary>
/// <param name="Address">The archive (a .zip) that holds rtl_tcp.exe and the libraries beside it.</param>
/// <param name="Bytes">The archive's size; 0 where it is not known beforehand.</param>
/// <param name="Sha256">The archive's SHA-256, in hexadecimal; null where none is checked.</param>
public sealed record RtlTcpRelease(Uri Address, long Bytes, string? Sha256)
{
    /// <summary>The release adopted on a computer that has no rtl_tcp: the RTL-SDR Blog drivers' Windows build.</summary>
    public static RtlTcpRelease Known { get; } = new(new Uri("https://github.com/rtlsdrblog/rtl-sdr-blog/releases/download/v1.3.6/Release.zip"), 0, null);
}

/// <summary>What came of downloading a program.</summary>
public enum ProgramDownload
{
    /// <summary>It is in place, ready to run.</summary>
    Done,

    /// <summary>Asked to stop before it was done.</summary>
    Cancelled,

    /// <summary>It could not be fetched or written.</summary>
    NotDownloaded,

    /// <summary>What was fetched is not the release asked for.</summary>
    Mismatch,
}
