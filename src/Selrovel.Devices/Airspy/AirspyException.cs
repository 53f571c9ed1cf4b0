namespace Selrovel.Devices.Airspy;

/// <summary>What went wrong with an Airspy-family device.</summary>
public enum AirspyProblem
{
    Other,
    LibraryMissing,
    NotFound,
    InUse,
    /// <summary>The serial asked for is not plugged in, but other devices of the family are.</summary>
    AnotherSerial,
    Unplugged,
}

/// <summary>An Airspy-family device failing, with what kind of failure it was.</summary>
public sealed class AirspyException(AirspyProblem problem, string message)
    : ReceiverException(ProblemOf(problem), message)
{
    /// <summary>What went wrong, in the family's own terms.</summary>
    public new AirspyProblem Problem { get; } = problem;

    /// <summary>The same problem in the terms every receiver shares.</summary>
    private static ReceiverProblem ProblemOf(AirspyProblem problem) => problem switch
    {
        AirspyProblem.LibraryMissing => ReceiverProblem.LibraryMissing,
        AirspyProblem.NotFound or AirspyProblem.AnotherSerial => ReceiverProblem.NotFound,
        AirspyProblem.InUse => ReceiverProblem.InUse,
        AirspyProblem.Unplugged => ReceiverProblem.Unplugged,
        _ => ReceiverProblem.Other,
    };
}
