// Moves the keyboard focus for KeyboardFocus (Components/KeyboardFocus.cs): to the element,
// else to the fallback, else, when the fallback has left the page too, to the gone id. A
// focus a pointer put somewhere is taken back first, so the move shows as a keyboard focus.

const focusable = "a[href], button, input, select, textarea, summary, [tabindex]";

// The element itself when it takes focus, else the first control inside it (a component
// often puts its id on a wrapper).
function target(id) {
    const element = id ? document.getElementById(id) : null;
    if (!element) return null;
    if (element.matches(focusable) && !element.disabled) return element;
    return element.querySelector(`${focusable}:not([disabled])`) ?? element;
}

export function moveTo(elementId, fallbackId, goneId) {
    const element = target(elementId) ?? target(fallbackId) ?? target(goneId);
    if (!element) return;
    const active = document.activeElement;
    if (active && active !== document.body && active.matches(":focus") && !active.matches(":focus-visible")) {
        active.blur();
    }
    element.focus({ focusVisible: true });
}
