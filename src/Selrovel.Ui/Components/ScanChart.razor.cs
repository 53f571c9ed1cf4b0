using System;
using System.Collections.Generic;
using Selrovel.Ui.Frames;
using Selrovel.Ui.Resources;
using Microsoft.Extensions.Localization;

namespace Selrovel.Ui.Components;

/// <summary>
/// The look of the spans where nothing was scanned.
/// </summary>
/// <param name="Color">The CSS color of the span.</param>
/// <param name="HatchColor">
/// A second CSS color, when not <c>null</c>, drawing the span as a diagonal weave over
/// <paramref name="Color"/>.
/// </param>
/// <param name="HatchSpacing">How far the weave's strokes are apart, in CSS pixels.</param>
/// <param name="Name">The name shown when hovering the span.</param>
public sealed record ScanChartGap(
    string Color,
    string? HatchColor,
    int HatchSpacing,
    string Name);

/// <summary>
/// How the signal chart (<see cref="ScanChart"/>) looks and counts.
/// </summary>
public sealed record ScanChartOptions
{
    /// <summary>The texts behind the chart's in-canvas captions.</summary>
    public required ScanChartLabels Labels { get; init; }

    /// <summary>The level of the chart's bottom edge, in dB.</summary>
    public float MinDb { get; init; } = -5f;

    /// <summary>The level of its top edge, in dB.</summary>
    public float MaxDb { get; init; } = 45f;

    /// <summary>The spacing of its horizontal level lines, in dB.</summary>
    public float GridStepDb { get; init; } = 10f;

    /// <summary>The scanner states marked on the chart, in the order they are listed.</summary>
    public required IReadOnlyList<ScanChartState> States { get; init; }

    /// <summary>The marker of the frequency currently being heard.</summary>
    public required ScanChartState Heard { get; init; }

    /// <summary>The marker color of a state claimed by nothing else.</summary>
    public string? DefaultColor { get; init; } = "#5c6f82";

    /// <summary>That state's name.</summary>
    public required string DefaultName { get; init; }

    /// <summary>The chart's background color.</summary>
    public string? BackgroundColor { get; init; } = "#12181f";

    /// <summary>The line color of the marked levels.</summary>
    public string? GridColor { get; init; } = "#2a3642";

    /// <summary>The text color of the levels' labels.</summary>
    public string? TextColor { get; init; } = "#9fb0c0";

    /// <summary>The squelch gate line's color.</summary>
    public string? SquelchColor { get; init; } = "#ffb74d";

    /// <summary>The active screen's color.</summary>
    public string? ActiveScreenColor { get; init; } = "#1c2630";

    /// <summary>The hover readout's background color.</summary>
    public string? HoverBackgroundColor { get; init; } = "#263442";

    /// <summary>The hover readout's text color.</summary>
    public string? HoverTextColor { get; init; } = "#e6edf3";

    /// <summary>The waterfall's look and length.</summary>
    public required ScanChartWaterfall Waterfall { get; init; }

    /// <summary>The look of the spans over un-scanned spectrum.</summary>
    public required ScanChartGap NotScanned { get; init; }

    /// <summary>The open pill's label color.</summary>
    public string? OpenLabelColor { get; init; } = "#e6edf3";

    /// <summary>The open pill's background color.</summary>
    public string? OpenLabelBackgroundColor { get; init; } = "#1f4a2a";

    /// <summary>The highlighted time span's color.</summary>
    public string? HighlightColor { get; init; } = "#fff176";

    /// <summary>The highlighted span's fill opacity.</summary>
    public double HighlightFillOpacity { get; init; } = 0.12;

    /// <summary>The envelope's curve color.</summary>
    public string? EnvelopeColor { get; init; } = "#4caf50";

    /// <summary>The current spectrum's color.</summary>
    public string? SpectrumColor { get; init; } = "#fff8e1";

    /// <summary>The spectrum's legend name.</summary>
    public required string SpectrumName { get; init; }

    /// <summary>The level mark's line color.</summary>
    public string? LevelMarkColor { get; init; } = "#ffffff";

    /// <summary>The level mark's legend name.</summary>
    public required string LevelMarkName { get; init; }

    /// <summary>The color of a frequency that is not being watched.</summary>
    public string? NotWatchedColor { get; init; } = "#37424d";

    /// <summary>Its name.</summary>
    public required string NotWatchedName { get; init; }

    /// <summary>
    /// The cap on frames per second, so a chatty scanner cannot repaint at whatever rate its
    /// radio happens to deliver.
    /// </summary>
    public int MaxFramesPerSecond { get; init; } = 30;

    /// <summary>
    /// The constructor is public and empty so callers can build options with an object initializer.
    /// The compiler still requires every required member to be set there, and Create sets all of
    /// them.
    /// </summary>
    public ScanChartOptions()
    {
    }

    /// <summary>
    /// Builds the default options, with captions and state names from the localized texts.
    /// </summary>
    public static ScanChartOptions Create(IStringLocalizer<UiText> text)
    {
        // This check runs first, so a null localizer fails here with its parameter name rather
        // than at the first caption lookup.
        ArgumentNullException.ThrowIfNull(text);

        // The palette spans -5 to 45 dB, the same as the MinDb and MaxDb defaults. A copy made
        // with other bounds keeps this palette, so also pass a matching Waterfall.
        return new()
        {
            Labels = new(
                text["Chart_Squelch"],
                text["Chart_Disconnected"],
                text["Chart_Hover_Level"],
                text["Chart_Waterfall_Now"],
                text["Chart_Waterfall_Ago"],
                text["Chart_Axis_Unit"],
                text["Chart_Hover_NotWatched"]),
            NotWatchedName = text["Chart_State_NotWatched"],
            DefaultName = text["Chart_State_Other"],
            SpectrumName = text["Chart_State_Spectrum"],
            LevelMarkName = text["Chart_State_Level"],
            Waterfall = new(1, ScanFrameEncoder.RowInterval.TotalSeconds,
                WaterfallPalette.Create(-5f, 45f)),
            NotScanned = new(
                "#171f28",
                "#2b3743",
                6,
                text["Chart_State_NotScanned"]),
            States =
            [
                new(0x04, "#4caf50", new ScanChartCue([], 3, 2, null),
                    text["Chart_State_Open"], null),
                new(0x20, "#ff8a65", new ScanChartCue([4, 4], 0, 0, null),
                    text["Chart_State_LockedUntilRestart"], "lock"),
                new(0x01, "#e53935", new ScanChartCue([2, 2], 0, 0, null),
                    text["Chart_State_Locked"], "lock"),
                new(0x80, "#c9a227", new ScanChartCue([3, 5], 0, 0, null),
                    text["Chart_State_SetAside"], "setaside"),
                new(0x10, "#8e6bbf", new ScanChartCue([6, 3], 0, 0, null),
                    text["Chart_State_AutoSkipped"], "autoskip"),
                new(0x08, "#90a4ae", new ScanChartCue([2, 6], 0, 0, null),
                    text["Chart_State_Muted"], "mute"),
                new(0x02, "#42a5f5", new ScanChartCue([], 3, 0, "#e6edf3"),
                    text["Chart_State_Named"], "channel"),
            ],
            Heard = new(0x00, "#4caf50", new ScanChartCue([], 3, 2, "#fff176"),
                text["Chart_State_Heard"], null),
        };
    }
}
