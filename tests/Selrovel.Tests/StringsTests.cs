using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Selrovel.Licensing;
using Selrovel.Ui;
using Selrovel.Ui.Resources;
using Selrovel.Ui.State;

namespace Selrovel.Tests;

/// <summary>
/// The Ui's strings as the pages get them: through the localizer that AddSelrovelUi registers, from the
/// embedded Selrovel.Ui.Resources.UiText resource.
/// </summary>
public class StringsTests
{
    [Fact]
    public void TheLocalizerSpeaksEnglishForStaticBuiltAndFormattedKeys()
    {
        using ServiceProvider services = new ServiceCollection().AddLogging().AddSelrovelUi().BuildServiceProvider();
        var text = services.GetRequiredService<IStringLocalizer<UiText>>();

        // A key written out in the code.
        Assert.Equal("Start listening", text["Guide_Start"].Value);

        // Keys built at run time from the lists the pages draw, and keys the host sets into the view.
        List<string> built =
        [
            .. Presets.Ids.Select(id => "Preset_" + id),
            .. Entitlements.FullOnly.Prepend(Feature.SeveralReceivers).Select(feature => $"Feature_{feature}"),
            .. Entitlements.FullOnly.Prepend(Feature.SeveralReceivers).Select(feature => $"NeedsFull_{feature}"),
            .. SettingsPages.All.Select(page => page.TitleKey),
            .. Help.Devices.Select(device => device.NameKey),
            .. MorseAbbreviations.Terms.Select(MorseAbbreviations.MeaningKey),
            "Report_Error_Refused", "Report_Error_Unreachable",
        ];
        Assert.All(built, key => Assert.False(text[key].ResourceNotFound, key));
        Assert.Equal("Walkie-talkies", text["Preset_walkie"].Value);
        Assert.Equal("Europe", text["Region_" + "europe"].Value);

        // A formatted key, its placeholders filled.
        Assert.Equal("Open (3)", text["Tab_Open_Count", 3].Value);
        Assert.Equal("Receiver 2", ReceiverNames.Of(text, [], 1));
    }
}
