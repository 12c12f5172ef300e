// The desktop shell's keyboard shortcuts and workspace focus, imported by Studio.

// Alt + key opens the page that DesktopNavigation shows with that key; F1 the about page.
const pages = { 1: 9, 2: 7, 3: 6, 4: 8, 5: 2, 6: 1, 7: 4, 8: 5, 9: 11, 0: 0, i: 10, k: 12, q: 13, u: 3 };
let detach = null;

function typing(target) {
  return target instanceof Element && target.closest("input, textarea, select, [contenteditable]") !== null;
}

// The first element that matches and is shown and enabled inside the shell.
function shown(shell, selector) {
  return [...shell.querySelectorAll(selector)].find(element => element.getClientRects().length > 0 && !element.disabled);
}

export function attachWorkspaceShortcuts(shell, receiver) {
  detachWorkspaceShortcuts();
  const keydown = event => {
    if (!shell.isConnected) return;
    const key = event.code.replace(/^(Digit|Key)/, "").toLowerCase();
    const control = (event.ctrlKey || event.metaKey) && !event.altKey;
    const alt = event.altKey && !event.ctrlKey && !event.metaKey;
    let action = null;
    // Control + S and Control + F work wherever the focus is; the others skip input fields.
    if (control && key === "s") action = () => shown(shell, "[data-desktop-save]")?.click();
    else if (control && key === "f") {
      action = () => {
        const search = shown(shell, ".list-search input");
        if (search) search.focus(); else shown(shell, ".list-tools-toggle")?.click();
      };
    } else if (typing(event.target)) return;
    else if (alt && key in pages) action = () => receiver.invokeMethodAsync("ShortcutNavigate", pages[key]);
    else if (event.key === "F1") action = () => receiver.invokeMethodAsync("ShortcutNavigate", 3);
    else if (control && key === "k") action = () => receiver.invokeMethodAsync("FocusMatchSearch");
    else if (control && key === "n") action = () => shown(shell, "[data-desktop-new]")?.click();
    if (action) {
      event.preventDefault();
      action();
    }
  };
  document.addEventListener("keydown", keydown);
  detach = () => document.removeEventListener("keydown", keydown);
}

export function detachWorkspaceShortcuts() {
  detach?.();
  detach = null;
}

export function focusWorkspace(main) {
  main?.focus();
}
