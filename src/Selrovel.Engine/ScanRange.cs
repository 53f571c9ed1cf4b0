using System.Runtime.CompilerServices;

namespace Selrovel.Engine;

/// <summary>
/// A configured band the commander wishes to scan, as the person designing it described it.
/// </summary>
/// <remarks>
/// <para>
/// This is configuration, not an internal unit of measure: the step is an amount of frequency, <see cref="StepHz"/>
/// in hertz, because that is how the commander thinks of a tuned step. It is what <see cref="ScanPlanner.Plan"/>
/// takes in and never reports back — a <see cref="ScanChannel"/> carries no step, because the planner may split
/// a range between separate <see cref="Screen"/>s, so no single step applies to it; callers that need it keep the
/// <see cref="ScanRange"/> the channel came from.
/// </para>
/// <para>
/// Equality is value equality, including <see cref="Name"/>: two ranges are the same configuration only when they
/// name the same band and cover the same ground.
/// </para>
/// </remarks>
public sealed record ScanRange
{
    /// <param name="Name">The band's label, for reports and for naming the channels made from it.</param>
    /// <param name="StartHz">The first frequency in the band, in hertz.</param>
    /// <param name="EndHz">The last frequency in the band, in hertz.</param>
    /// <param name="StepHz">The spacing between tunings, in hertz.</param>
    /// <param name="BandwidthHz">The width each tuning measures, in hertz.</param>
    /// <param name="Modulation">How the band is listened to.</param>
    public ScanRange(
        string Name,
        long StartHz,
        long EndHz,
        int StepHz,
        int BandwidthHz,
        Modulation Modulation)
    {
        // The parameters share the property names, so `this.` is what sends each value to the
        // property; without it each line would assign a parameter to itself and leave the property
        // at its default. Values are stored as given, with no check that StartHz is below EndHz or
        // that the step is nonzero.
        this.Name = Name;
        this.StartHz = StartHz;
        this.EndHz = EndHz;
        this.StepHz = StepHz;
        this.BandwidthHz = BandwidthHz;
        this.Modulation = Modulation;
    }

    /// <summary>The band's label, for reports and for giving the channels made from it their names.</summary>
    public string Name { get; init; }

    /// <summary>The first frequency in the band, in hertz.</summary>
    public long StartHz { get; init; }

    /// <summary>The last frequency in the band, in hertz.</summary>
    public long EndHz { get; init; }

    /// <summary>The spacing between tunings, in hertz; <see cref="BandwidthHz"/> for a gapless band.</summary>
    public int StepHz { get; init; }

    /// <summary>The width each tuning measures, in hertz.</summary>
    public int BandwidthHz { get; init; }

    /// <summary>
    /// How the band is listened to — and so what <see cref="ScanChannel.OccupiedCenterHz"/> means for its
    /// channels: for <see cref="Modulation.Usb"/> and <see cref="Modulation.Lsb"/> the placements are the
    /// suppressed carriers, and the energy rides one side of each.
    /// </summary>
    public Modulation Modulation { get; init; }

    /// <summary>Splits the range into the values it was constructed from.</summary>
    public void Deconstruct(
        out string Name,
        out long StartHz,
        out long EndHz,
        out int StepHz,
        out int BandwidthHz,
        out Modulation Modulation)
    {
        // The out parameters follow the constructor's order, so a positional pattern such as var
        // (name, start, end, step, width, mode) = range lines up with the arguments the range was
        // built from. Reordering either list without the other would silently swap same-typed
        // fields such as StartHz and EndHz.
        Name = this.Name;
        StartHz = this.StartHz;
        EndHz = this.EndHz;
        StepHz = this.StepHz;
        BandwidthHz = this.BandwidthHz;
        Modulation = this.Modulation;
    }
}
