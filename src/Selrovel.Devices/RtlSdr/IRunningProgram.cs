namespace Selrovel.Devices.RtlSdr;

/// <summary>A program that has been started, and its output so far.</summary>
public interface IRunningProgram : IDisposable
{
    /// <summary>Whether it has ended.</summary>
    bool HasExited { get; }

    /// <summary>The most recent lines the program has put out.</summary>
    IReadOnlyList<string> Output { get; }

    /// <summary>Waits at most the given time for the program to end, and says whether it has.</summary>
    bool WaitForExit(TimeSpan patience);

    /// <summary>
    /// Its exit code, or nothing where it is not known.
    /// </summary>
    int? ExitCode => null;
}
