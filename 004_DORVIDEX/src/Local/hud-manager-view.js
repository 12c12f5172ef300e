// view.js: keeps the HUD framed by /huds/{id}/ on the view dorviDex selects for it. API 3 documents
// report their view through manager-bridge.js; older ones are followed on the panels hub (signalr.js).
(() => {
  const frame = document.querySelector('iframe[data-hud-id]');
  if (!frame) return;
  const { hudId: id, hudVersion: version, hudRoot: root, hudApi: api } = frame.dataset;
  const routes = JSON.parse(frame.dataset.hudRoutes);
  // Only the main view follows the selection; a subview address stays where it is.
  if (frame.dataset.hudControlled !== 'true') return;
  let last = null, documentRevision = 0;
  const show = state => {
    if (!state || !routes.includes(state.route)) return;
    if (last?.instanceId === state.instanceId && state.revision < last.revision) return;
    last = state;
    if (new URL(frame.src).pathname !== root + state.route) frame.src = root + state.route + location.search;
  };
  if (api === '3') {
    addEventListener('message', event => {
      const value = event.data;
      if (event.origin !== location.origin || event.source !== frame.contentWindow || value?.id !== id || value?.version !== version) return;
      if (value.type === 'dorvidex-hud-manager-ready-v3')
        frame.contentWindow.postMessage({ type: 'dorvidex-hud-manager-hello-v3', id, version, documentRevision: ++documentRevision }, location.origin);
      else if (value.type === 'dorvidex-hud-manager-view-v3' && value.documentRevision === documentRevision) show(value.state);
    });
    return;
  }
  fetch('/hud-browser/session', { method: 'POST', headers: { 'X-DORVIDEX-HUD': '1', 'X-DORVIDEX-HUD-Id': id, 'X-DORVIDEX-HUD-Version': version } })
    .then(response => response.ok && dorvidexHub.follow('/hud-live/panels', 'WatchView', [id, version], show));
})();
