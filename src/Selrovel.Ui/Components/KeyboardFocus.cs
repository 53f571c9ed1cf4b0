using Microsoft.JSInterop;

namespace Selrovel.Ui.Components;

/// <summary>Moves the document's caret, for focus with nobody watching it.</summary>
/// <remarks>
/// The locator's keys are rebindable and most show only on hover, so the caret is what
/// leads the keyboard. A browser only shows it where the press came from the keyboard,
/// so a pointer that has brought it somewhere is taken back before it is moved:
/// otherwise the ring would follow the mouse and mean nothing.
/// </remarks>
public sealed class KeyboardFocus(IJSRuntime js) : IAsyncDisposable
{
    /// <summary>The script this moves through.</summary>
    /// <remarks>Lazy, so a host that never asks for it never downloads it.</remarks>
    public const string Module = "./_content/Selrovel.Ui/selrovel-focus.js";

    private IJSObjectReference? _module;

    /// <summary>The one import, shared by moves that start before it has finished.</summary>
    private Task<IJSObjectReference>? _import;

    public async ValueTask MoveToAsync(string elementId, string? fallbackId = null, string? goneId = null)
    {
        // Only a lost circuit is swallowed; any other script failure reaches the caller.
        try
        {
            // The module is imported on the first move and reused by later ones; moves that start
            // together wait on the same import, so they land in the order they were asked for.
            _module ??= await (_import ??= js.InvokeAsync<IJSObjectReference>("import", Module).AsTask());
            await _module.InvokeVoidAsync("moveTo", elementId, fallbackId, goneId);
        }
        catch (JSDisconnectedException)
        {
            // The circuit is gone and there is no document left to move the caret of.
        }
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            // Only an imported module needs releasing; a lost circuit leaves nothing to release,
            // so that failure is ignored.
            if (_module is not null)
                await _module.DisposeAsync();
        }
        catch (JSDisconnectedException)
        {
        }
    }
}
