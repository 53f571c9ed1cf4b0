using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;

namespace Selrovel.Ui.Components;

/// <summary>
/// Shared behaviour for any card that reacts to the keyboard.
///
/// Enter saves and Escape closes. A card can also name where focus should go once
/// it has rendered (<see cref="FocusNext"/>); the move itself happens after the
/// render (<see cref="OnAfterRenderAsync"/>), when the element is on the page.
/// </summary>
public abstract class KeyboardComponent : ComponentBase
{
    /// <summary>Moves the keyboard focus once the page has rendered.</summary>
    [Inject] private KeyboardFocus Focus { get; set; } = null!;

    /// <summary>
    /// The element focus should land on, and the fallback and gone ids for when
    /// that element is absent - null until <see cref="OnAfterRenderAsync"/> spends it.
    /// </summary>
    private (string elementId, string? fallbackId, string? goneId)? _focusNext;

    /// <summary>
    /// Names where focus should land once this render is on the page, so the
    /// operator continues from there rather than from the top of the card.
    ///
    /// <paramref name="fallbackId"/> is used when the element is absent, and
    /// <paramref name="goneId"/> when the fallback itself has left the markup.
    /// </summary>
    protected void FocusNext(string elementId, string? fallbackId = null,
        string? goneId = null)
    {
        // A second call before the next render replaces the first, so only the latest request is
        // acted on.
        _focusNext = (elementId, fallbackId, goneId);
    }

    /// <summary>
    /// Applies an Enter to <paramref name="save"/>: the shared onkeydown handler a
    /// card hangs off its field.
    /// </summary>
    protected static void OnEnter(KeyboardEventArgs key, Action save)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(save);

        // Key is compared exactly and case-sensitively; every other key is ignored.
        if (key.Key == "Enter")
        {
            save();
        }
    }

    /// <summary>
    /// Applies an Escape to <paramref name="close"/>.
    /// </summary>
    protected static void OnEscape(KeyboardEventArgs key, Action close)
    {
        ArgumentNullException.ThrowIfNull(key);
        ArgumentNullException.ThrowIfNull(close);

        if (key.Key == "Escape")
        {
            close();
        }
    }

    /// <inheritdoc />
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // Renders with no pending request leave focus alone, so ordinary re-renders never pull
        // focus back.
        if (_focusNext is var (elementId, fallbackId, goneId))
        {
            // Cleared before the await: a FocusNext call made while the move is pending is kept
            // for the following render rather than wiped.
            _focusNext = null;
            await Focus.MoveToAsync(elementId, fallbackId, goneId);
        }
    }
}
