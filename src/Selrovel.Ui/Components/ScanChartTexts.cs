using Selrovel.Ui.Frames;
using Selrovel.Ui.Resources;
using Microsoft.Extensions.Localization;

namespace Selrovel.Ui.Components;

/// <summary>
/// The texts the spectrum and waterfall need, in one display.
/// </summary>
/// <remarks>
/// The charts differ only in what they draw, so the texts are shared: a hover
/// that differs between the two would read as inconsistent.
/// </remarks>
public static class ScanChartTexts
{
    /// <summary>
    /// The hover tooltip for the channel under the cursor.
    /// </summary>
    /// <remarks>
    /// A channel with a known span reports that span, otherwise its frequency;
    /// a named channel adds its name, and a channel that has not been scanned
    /// says so.
    /// </remarks>
    /// <param name="text">The localized string catalog.</param>
    /// <param name="channel">The channel under the cursor.</param>
    public static string HoverLabel(IStringLocalizer<UiText> text, LayoutChannel channel)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(channel);

        // The span is used only when both ends are known. With one end missing, the tooltip falls
        // back to the channel's centre frequency. Values are in Hz and divided by 1e6 to show MHz.
        string tooltip = channel is { SpanStartHz: { } spanStart, SpanEndHz: { } spanEnd }
            ? text["Chart_Hover_Span", spanStart / 1e6, spanEnd / 1e6]
            : text["Chart_Hover_Channel", channel.FrequencyHz / 1e6];

        // An empty name counts as no name, so the tooltip never ends in an empty name slot.
        string labelled = channel.Name is { Length: > 0 } name
            ? text["Chart_Hover_Named", tooltip, name]
            : tooltip;

        // The not-scanned wrapper goes on last, so it encloses the name as well as the frequency
        // or span.
        return channel.IsScanned
            ? labelled
            : text["Chart_Hover_NotScanned", labelled];
    }

    /// <summary>
    /// The "open the instrument here" tooltip: the channel's frequency, with
    /// its name when it has one.
    /// </summary>
    public static string OpenLabel(IStringLocalizer<UiText> text, LayoutChannel channel)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(channel);

        // This reuses the hover's naming format, so the two tooltips show a channel's name in the
        // same way.
        var tooltip = text["Chart_Open_Frequency", channel.FrequencyHz / 1e6];
        return channel.Name is { Length: > 0 } name
            ? text["Chart_Hover_Named", tooltip, name]
            : tooltip;
    }

    /// <summary>
    /// The caption under the chart: every band under its own name with the
    /// frequency where it starts, and the frequency where it ends wherever
    /// that differs from the start; below, the edges of each scanned screen
    /// that do not already coincide with a band's edge.
    /// </summary>
    public static IReadOnlyList<LayoutLabel> AxisLabels(IStringLocalizer<UiText> text, ScanLayout layout)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(layout);

        // A channel without a span is captioned at its frequency on both the start and end side,
        // so its start and end captions are equal.
        string StartLabel(int channel) =>
            text["Chart_Axis_Frequency",
                (layout.Channels[channel].SpanStartHz ?? layout.Channels[channel].FrequencyHz) / 1e6];

        string EndLabel(int channel) =>
            text["Chart_Axis_Frequency",
                (layout.Channels[channel].SpanEndHz ?? layout.Channels[channel].FrequencyHz) / 1e6];

        var labels = new List<LayoutLabel>();
        foreach (var band in layout.Bands)
        {
            var (first, last) = layout.ChannelsOf(band);
            if (last < first)
            {
                labels.Add(new(
                    text["Chart_Axis_BandPart", band.Name, last, first],
                    Row: 0, band.FirstChannel, band.Count, LabelAlign.Middle));
            }

            labels.Add(new(band.Name, Row: 0, band.FirstChannel, band.Count, LabelAlign.Middle));
        }

        labels.AddRange(layout.Bands.Select(band => new LayoutLabel(
            StartLabel(band.FirstChannel), Row: 0, band.FirstChannel, band.Count, LabelAlign.Start)));
        // An end caption is added only when its formatted text differs from the start caption.
        // Comparing the localized strings also drops ends that differ only below the displayed
        // precision.
        labels.AddRange(layout.Bands
            .Where(band => EndLabel(band.FirstChannel + band.Count - 1) != StartLabel(band.FirstChannel))
            .Select(band => new LayoutLabel(
                EndLabel(band.FirstChannel + band.Count - 1),
                Row: 0, band.FirstChannel, band.Count, LabelAlign.End)));

        // These are channel indices, not frequencies. A screen edge is skipped only when it lands
        // on the same channel as a band edge.
        var bandStarts = layout.Bands.Select(band => band.FirstChannel).ToHashSet();
        var bandEnds = layout.Bands.Select(band => band.FirstChannel + band.Count - 1).ToHashSet();

        // Only screens that actually covered something: a screen without
        // channels has no edge worth a label. A screen edge that falls on a
        // band's edge is already labelled by the band — never twice.
        var coveredScreens = layout.Screens.Where(screen => screen.Count > 0);

        // Screen captions go on row 1, below the band captions on row 0.
        labels.AddRange(coveredScreens
            .Where(screen => !bandStarts.Contains(screen.FirstChannel))
            .Select(screen => new LayoutLabel(
                StartLabel(screen.FirstChannel), 1
                , screen.FirstChannel, screen.Count, LabelAlign.Start)));

        labels.AddRange(coveredScreens
            .Where(screen => !bandEnds.Contains(screen.FirstChannel + screen.Count - 1))
            .Select(screen => new LayoutLabel(
                EndLabel(screen.FirstChannel + screen.Count - 1)
                , 1, screen.FirstChannel, screen.Count, LabelAlign.End)));

        return labels;
    }
}
