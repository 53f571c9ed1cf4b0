namespace Selrovel.Ui.Frames;

/// <summary>How a heading's text stands over the channels it covers (JSON "start", "middle", "end").</summary>
public enum LabelAlign
{
    Start,
    Middle,
    End,
}
