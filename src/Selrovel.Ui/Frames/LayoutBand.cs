namespace Selrovel.Ui.Frames;

/// <summary>One band's channels as one run; a run that came back empty is not here.</summary>
/// <param name="Name">The band's name as it reads on the screen.</param>
/// <param name="FirstChannel">Where the band's run starts in layout order.</param>
/// <param name="Count">How many channels of the plan it holds there.</param>
public sealed record LayoutBand(string Name, int FirstChannel, int Count);
