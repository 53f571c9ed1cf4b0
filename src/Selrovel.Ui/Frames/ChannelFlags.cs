namespace Selrovel.Ui.Frames;

/// <summary>
/// What is true of one channel in a measurement frame, one byte per channel beside its level. The
/// bits are the masks the chart's states are drawn by (<see cref="Components.ScanChartOptions"/>).
/// </summary>
[Flags]
public enum ChannelFlags : byte
{
    None = 0,
    Locked = 0x01,
    Named = 0x02,

    /// <summary>Open: heard now. The decimator keeps this channel when it folds several into one bar.</summary>
    Open = 0x04,
    Muted = 0x08,
    AutoSkipped = 0x10,
    LockedUntilRestart = 0x20,

    /// <summary>A place on the screen no measurement has filled.</summary>
    OffChannel = 0x40,
    SetAside = 0x80,
}
