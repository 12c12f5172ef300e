// Browser side of HudBrowserRuntime: samples the host clock, reports page visibility through
// ClockChanged and hands the selected view to the page.
const watchers = new Map();
let next = 0;

/** One reading of the host clock (/hud-browser/clock); not ready when the host does not answer. */
export async function sample() {
  try {
    const response = await fetch('/hud-browser/clock', { cache: 'no-store' });
    if (response.ok) return { handle: 0, ready: true, unixMilliseconds: Date.parse((await response.json()).serverTime) };
  } catch { /* Reported as not ready below. */ }
  return { handle: 0, ready: false, unixMilliseconds: 0 };
}

/** Watches page visibility for one runtime and returns its handle with a first sample. */
export async function start(receiver) {
  const handle = ++next;
  // A hidden page stops the render clock; a shown one synchronizes again.
  const changed = async () => receiver.invokeMethodAsync('ClockChanged',
    document.visibilityState === 'visible' ? await sample() : { handle, ready: false, unixMilliseconds: 0 });
  document.addEventListener('visibilitychange', changed);
  watchers.set(handle, changed);
  return { ...await sample(), handle };
}

/** Hands the view dorviDex selected to the page; manager-bridge.js reports it to the framing shell. */
export function applyView(view) {
  dispatchEvent(new CustomEvent('dorvidex-hud-view', { detail: view }));
}

export function dispose(handle) {
  document.removeEventListener('visibilitychange', watchers.get(handle));
  watchers.delete(handle);
}
