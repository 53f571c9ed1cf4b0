namespace Selrovel.Devices.RtlSdr;

/// <summary>Starts a program on this computer and lets its output be read.</summary>
/// <remarks>
/// Injectable, so that tests need not start a real program.
/// </remarks>
public interface IProgramRunner
{
    /// <summary>Starts this computer's executable of the named program, keeping at most the given number of its most recent output lines; nothing where there is no such program.</summary>
    IRunningProgram? Start(string program, IReadOnlyList<string> arguments, int keptLines = 100);

    /// <summary>The executable of the named program on this computer, or nothing when there is none.</summary>
    string? Where(string program) => null;

    /// <summary>
    /// Records the executable of the named program the user picked, so that Where, and Start, use it after this.
    /// </summary>
    void Choose(string program, string path) { }
}
