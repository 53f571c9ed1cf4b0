using Microsoft.Extensions.Localization;
using Microsoft.Extensions.Logging;
using MudBlazor;

namespace Selrovel.Ui.Resources;

/// <summary>
/// MudBlazor's <see cref="MudLocalizer"/>, routed through the Selrovel <see cref="UiText"/> resources. Lookups with
/// arguments are forwarded as well.
/// </summary>
internal sealed class SelrovelMudLocalizer : MudLocalizer
{
  private readonly IStringLocalizer<UiText> _text;

  public SelrovelMudLocalizer(IStringLocalizer<UiText> text) => _text = text;

  public override LocalizedString this[string key] => _text[key];

  public override LocalizedString this[string key, params object[] arguments] => _text[key, arguments];
}

/// <summary>
/// Answers from the given <see cref="MudLocalizer"/>. When that localizer has no resource for the key, it falls back
/// to MudBlazor's default handling.
/// </summary>
internal sealed class SelrovelMudLocalizationInterceptor : DefaultLocalizationInterceptor
{
  private readonly MudLocalizer _ours;

  public SelrovelMudLocalizationInterceptor(ILoggerFactory loggerFactory, MudLocalizer localizer)
    : base(loggerFactory, localizer) => _ours = localizer;

  public override LocalizedString Handle(string key, params object[] arguments)
  {
    LocalizedString text = _ours[key, arguments];
    // A key the Selrovel resources lack falls back to MudBlazor's own handling, so its built-in text
    // still appears.
    return text.ResourceNotFound ? base.Handle(key, arguments) : text;
  }
}
