/*
 * Lays out every page under one fixed dark MudBlazor theme by building the render tree directly.
 * It renders the theme provider first, then the popover, dialog and snackbar providers, then the
 * routed page body. The theme is a single static instance shared by every layout.
 */
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace Selrovel.Ui.Layout;

public class MainLayout : Microsoft.AspNetCore.Components.LayoutComponentBase
{
    private static readonly string[] SystemFonts =
        ["system-ui", "-apple-system", "Segoe UI", "Roboto", "Helvetica Neue", "Arial", "sans-serif"];

    private static readonly MudTheme Theme = new()
    {
        Typography = new Typography { Default = new DefaultTypography { FontFamily = SystemFonts } },
        PaletteDark = new PaletteDark
        {
            Background = "#0d1217",
            Surface = "#151c24",
            AppbarBackground = "#151c24",
            Primary = "#42a5f5"
        }
    };

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers 0 to 6 stay constant, so Blazor's diff can match the same frames on
        // each render.
        builder.OpenComponent<MudThemeProvider>(0);
        builder.AddComponentParameter(1, "Theme", Theme);
        builder.AddComponentParameter(2, "IsDarkMode", true);
        builder.CloseComponent();
        builder.OpenComponent<MudPopoverProvider>(3);
        builder.CloseComponent();
        builder.OpenComponent<MudDialogProvider>(4);
        builder.CloseComponent();
        builder.OpenComponent<MudSnackbarProvider>(5);
        builder.CloseComponent();
        builder.AddContent(6, Body);
    }
}
