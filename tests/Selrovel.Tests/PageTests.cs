using System.Net;
using System.Text.Encodings.Web;
using Selrovel.App;

namespace Selrovel.Tests;

public sealed class PageTests
{
    /// <summary>
    /// The main page as the browser first gets it, through the token's cookie: prerendered, with
    /// its controls in words rather than keys, and the stylesheet and scripts it loads served.
    /// </summary>
    [Fact]
    public async Task MainPageIsServedWithItsControlsInWords()
    {
        await using var host = await AppTests.Host.StartAsync();

        var page = await host.GetAsync("/");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        var html = await page.Content.ReadAsStringAsync();

        // The controls: start, settings and help, the chart, the listening controls, the tabs,
        // the side panels and the trust line.
        foreach (var id in new[]
        {
            "scan-button", "settings-button", "help-button", "chart-canvas", "chart-legend",
            "listening-volume", "listening-squelch", "listening-move-on", "tab-open", "tab-recent",
            "tab-digital", "tab-conversation", "tab-saved", "tab-blocked", "tab-setaside", "panel-open",
            "settings", "settings-page-scan", "help", "help-contents", "trust",
        })
            Assert.Contains($"id=\"{id}\"", html);

        // Their words come from the strings, not the keys.
        var text = UiTexts.Plain();
        foreach (var key in new[] { "Home_Start", "Home_Settings", "Home_Help", "Tab_Recent", "Listening_Volume", "Settings_Title" })
        {
            Assert.False(text[key].ResourceNotFound, key);
            Assert.Contains(HtmlEncoder.Default.Encode(text[key].Value), html);
        }

        Assert.Contains("_content/Selrovel.Ui/selrovel.css", html);
        foreach (var file in new[] { "selrovel.css", "selrovel-chart.js", "selrovel-focus.js", "selrovel-tooltips.js" })
            Assert.Equal(HttpStatusCode.OK, (await host.GetAsync("/_content/Selrovel.Ui/" + file)).StatusCode);
    }
}
