namespace Selrovel.Devices;

/// <summary>A receiver query failing.</summary>
public class ReceiverException : IOException
{
    /// <summary>What kind of problem the receiver had.</summary>
    public ReceiverProblem Problem { get; } = ReceiverProblem.Other;

    public ReceiverException()
    {
    }

    public ReceiverException(string message) : base(message)
    {
    }

    public ReceiverException(string message, Exception innerException) : base(message, innerException)
    {
    }

    /// <summary>
    /// This is the only constructor that records a problem. The other three leave Problem at Other,
    /// and Said is set only through its initializer.
    /// </summary>
    public ReceiverException(ReceiverProblem problem, string message, Exception? innerException = null) : base(message, innerException)
    {
        Problem = problem;
    }

    /// <summary>What the receiver said when it refused, if it said anything.</summary>
    public string? Said { get; init; }
}
