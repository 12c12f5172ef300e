// package-use.js: ties a served HUD document to its package use. The use is closed when the page goes
// away; a top-level page reopens the HUD's current address once the host restarted, a newer version
// was installed or the use is no longer known.
(() => {
  const { dorvidexUse: use, dorvidexHud: id, dorvidexRoute: route, dorvidexVersion: version, dorvidexEpoch: epoch } = document.currentScript.dataset;
  let closed = false;
  const close = () => {
    if (closed) return;
    closed = true;
    navigator.sendBeacon('/hud-browser/package-use/' + use + '/close');
  };
  addEventListener('pagehide', close);
  // A framed document leaves this to the shell that frames it.
  if (parent !== window) return;
  const timer = setInterval(async () => {
    try {
      const response = await fetch('/hud-browser/package-state/' + encodeURIComponent(id) + '/' + use,
        { headers: { 'X-DORVIDEX-HUD': '1' }, cache: 'no-store' });
      if (!response.ok) return;
      const state = await response.json();
      if (state.compatibility === epoch && state.version === version && state.known) return;
      clearInterval(timer);
      close();
      location.replace('/huds/' + encodeURIComponent(id) + '/' + (state.routes.includes(route) ? route : '') + location.search);
    } catch { /* The host may be restarting; the next check tries again. */ }
  }, 5000);
})();
