namespace Selrovel.Simulation;

/// <summary>
/// The receiver link fails at <c>AtSeconds</c>, followed by
/// <c>FailedRestarts</c> restart attempts that fail.
/// </summary>
public sealed record UnplugFault(double AtSeconds, int FailedRestarts = 0) : ReceiverFault(AtSeconds);

/// <summary>
/// The receive software goes quiet at <c>AtSeconds</c> for
/// <c>ForSeconds</c>.
/// </summary>
public sealed record StallFault(double AtSeconds, double ForSeconds) : ReceiverFault(AtSeconds);

/// <summary>
/// From <c>AtSeconds</c> for <c>ForSeconds</c>, <see cref="Fraction"/> of
/// each period of <see cref="PeriodSeconds"/> is dropped.
/// <see cref="PeriodSeconds"/> defaults to one millisecond.
/// </summary>
public sealed record DropFault(double AtSeconds, double ForSeconds, double Fraction,
    double PeriodSeconds = 0.001) : ReceiverFault(AtSeconds);
