namespace Selrovel.Ui.Frames;

/// <summary>A heading that stays on the spectrogram while the screen above changes.</summary>
/// <remarks>
/// The only hints the operator has are what the cells say, with the constant ones pulled
/// off onto headings so the screen stops looking unreadable. They do not scroll with
/// the cells: they stay put while the screen above them changes. What they mean is the
/// part that used to be written again beside every screen.
/// </remarks>
/// <param name="Text">What the heading says, as the screen shows it.</param>
/// <param name="Row">The heading line it is on.</param>
/// <param name="FirstChannel">The first channel it speaks to.</param>
/// <param name="Count">How many channels it speaks to.</param>
/// <param name="Align">How its text stands over what it covers.</param>
public sealed record LayoutLabel(string Text, int Row, int FirstChannel, int Count, LabelAlign Align)
{
    /// <summary>The heading that confirms what is being measured.</summary>
    /// <remarks>
    /// The heading that says which receiver is measuring and which range it
    /// is on carries no caption, because it speaks to every cell on the screen, and a
    /// heading that would say so would say it again on each of them.
    /// </remarks>
    public const int BandRow = 0;

    /// <summary>The heading that says what being measured is worth.</summary>
    public const int TuningRow = 1;
}
