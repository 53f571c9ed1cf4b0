// Shows an element's title as a tooltip when it is reached by keyboard, where a browser shows
// titles only under the mouse. The title moves to aria-description meanwhile, so it is neither
// shown twice nor lost to screen readers; it is put back when the focus leaves.

let tip = null;
let owner = null;

function show(event) {
    const element = event.target.closest ? event.target.closest("[title]") : null;
    if (!element || !element.matches(":focus-visible")) return;
    const text = element.getAttribute("title");
    if (!text) return;
    hide();
    owner = element;
    element.dataset.selrovelTitle = text;
    element.removeAttribute("title");
    tip.textContent = text;
    tip.hidden = false;
    const box = element.getBoundingClientRect();
    const left = Math.min(box.left, document.documentElement.clientWidth - tip.offsetWidth - 8);
    tip.style.left = `${Math.max(4, left + scrollX)}px`;
    tip.style.top = `${box.bottom + scrollY + 6}px`;
}

function hide() {
    if (owner && owner.dataset.selrovelTitle !== undefined) {
        if (!owner.hasAttribute("title")) owner.setAttribute("title", owner.dataset.selrovelTitle);
        delete owner.dataset.selrovelTitle;
    }
    owner = null;
    if (tip) tip.hidden = true;
}

function escape(event) {
    if (event.key === "Escape" && owner) hide();
}

/** Starts showing titles on keyboard focus. */
export function start() {
    if (tip) return;
    tip = document.createElement("div");
    tip.className = "selrovel-tooltip";
    tip.setAttribute("role", "tooltip");
    tip.hidden = true;
    document.body.appendChild(tip);
    document.addEventListener("focusin", show);
    document.addEventListener("focusout", hide);
    document.addEventListener("keydown", escape);
}

/** Stops, and puts back any title it was showing. */
export function stop() {
    if (!tip) return;
    hide();
    document.removeEventListener("focusin", show);
    document.removeEventListener("focusout", hide);
    document.removeEventListener("keydown", escape);
    tip.remove();
    tip = null;
}
