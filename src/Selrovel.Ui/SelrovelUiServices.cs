using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using MudBlazor;
using MudBlazor.Services;
using Selrovel.Ui.Components;
using Selrovel.Ui.Frames;
using Selrovel.Ui.Resources;
using Selrovel.Ui.State;

namespace Selrovel.Ui;

/// <summary>What the pages need from the host's services.</summary>
public static class SelrovelUiServices
{
    /// <summary>
    /// The strings (the resource <c>Selrovel.Ui.Resources.UiText</c>), MudBlazor speaking them, the
    /// scanner's state and scan stream shared by every page, and the per-page guides and focus.
    /// </summary>
    public static IServiceCollection AddSelrovelUi(this IServiceCollection services)
    {
        services.AddLocalization();
        services.AddMudServices();
        services.AddTransient<MudLocalizer, SelrovelMudLocalizer>();
        services.AddLocalizationInterceptor<SelrovelMudLocalizationInterceptor>();

        services.AddSingleton<ScannerState>();
        services.AddSingleton<ShownIn>();
        services.AddSingleton(provider =>
        {
            IStringLocalizer<UiText> text = provider.GetRequiredService<IStringLocalizer<UiText>>();
            return new ScanFrameHub(
                labelOf: channel => ScanChartTexts.HoverLabel(text, channel),
                axisOf: layout => ScanChartTexts.AxisLabels(text, layout),
                openLabelOf: channel => ScanChartTexts.OpenLabel(text, channel));
        });

        // One of each per page: a guide's request must reach only the page it was made on.
        services.AddScoped<KeyboardFocus>();
        services.AddScoped<SettingsGuide>();
        services.AddScoped<GlossaryGuide>();
        return services;
    }
}
