using Selrovel.Simulation;
using Selrovel.Ui.Resources;
using Microsoft.Extensions.Localization;

namespace Selrovel.App;

/// <summary>
/// <c>--simulate-fault</c> swaps the simulated receiver's behaviour partway through a
/// run, so the error and recovery paths the device tests ask for can be watched on a
/// machine with no hardware in it: the receiver is unplugged for good, goes silent
/// without an error, or keeps running while losing samples.
/// </summary>
public static class SimulatedFaults
{
    private const string Option = "--simulate-fault";

    private const string Usage =
        $"Use {Option} with one of: unplug (the receiver goes after 15 s; the first " +
        "\"try again\" still fails), stall (it stops delivering after 15 s), drops " +
        "(from 10 s on it loses a third of its samples for a minute).";

    public static ScannerHostOptions? Apply(
        ScannerHostOptions options, IReadOnlyList<string> args, out string? error)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(args);
        error = null;

        // Only the first occurrence of the option counts.
        var at = args.ToList().IndexOf(Option);

        if (at < 0)
        {
            return options;
        }

        // A missing or unknown value after the option both give null, which becomes the usage
        // error.
        ReceiverFault? fault = at + 1 < args.Count ? args[at + 1] switch
        {
            "unplug" => new UnplugFault(15, 1),
            "stall" => new StallFault(15, 3600),
            "drops" => new DropFault(10, 60, 1.0 / 3, 0.001),
            _ => null
        } : null;

        // Null tells the caller to stop, with the usage text in the error.
        if (fault == null)
        {
            error = Usage;
            return null;
        }

        // Replaces any faults already set, so exactly one runs.
        return options with { Faults = [fault] };
    }
}

/// <summary>
/// The simulated receiver watching a digital channel, and how it is turned on:
/// <c>--simulate-digital</c>.
/// </summary>
public static class SimulatedDigital
{
    private const string Option = "--simulate-digital";

    /// <summary>
    /// Swaps in the demonstration scene with digital signals in it, built on the scene
    /// that was going to run.
    /// </summary>
    public static ScannerHostOptions Apply(
        ScannerHostOptions options, IReadOnlyList<string> args, out string? error)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(args);
        error = null;

        // The digital scene wraps the scene already chosen, so applying it after other scene
        // options keeps those options; this switch never produces an error.
        return !args.Contains(Option)
            ? options
            : options with { Scene = DigitalDemo.SceneOf(options.Scene) };
    }
}
public static class UiTexts
{
    /// <summary>
    /// A localizer for the app's texts with default options and no logging, for code
    /// that runs without a host behind it, such as tests.
    /// </summary>
    public static IStringLocalizer<UiText> Plain()
        => new StringLocalizer<UiText>(
            new ResourceManagerStringLocalizerFactory(
                Microsoft.Extensions.Options.Options.Create(new LocalizationOptions()),
                Microsoft.Extensions.Logging.Abstractions.NullLoggerFactory.Instance));
}
