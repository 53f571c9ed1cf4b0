namespace Selrovel.Ui.Frames;

/// <summary>One screen of the grid, as a span of channels in layout order.</summary>
/// <remarks>
/// Some counts of channels belong to the receiver rather than to the grid: the locator
/// scans and scores only the ones the screen asks for. The count is handed over
/// already cut down to what the device can take, because that is what the grid's own
/// stepping works with.
/// </remarks>
/// <param name="FirstChannel">Where the screen starts in layout order.</param>
/// <param name="Count">How many channels it holds there, overflow included.</param>
public readonly record struct LayoutScreen(int FirstChannel, int Count, int Receiver = 0);
