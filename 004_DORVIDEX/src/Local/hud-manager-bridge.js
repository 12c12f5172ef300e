// manager-bridge.js: tells the shell that frames an API 3 HUD document which view the HUD follows
// (the HUD tool's dev server serves it too, as /hud-browser/sdk-bootstrap.js).
(() => {
  const { hudId: id, hudVersion: version } = document.currentScript.dataset;
  let documentRevision = null, last = null;
  const report = () => {
    if (documentRevision !== null && last)
      parent.postMessage({ type: 'dorvidex-hud-manager-view-v3', id, version, documentRevision, state: last }, location.origin);
  };
  addEventListener('message', event => {
    const value = event.data;
    if (event.origin !== location.origin || event.source !== parent || value?.type !== 'dorvidex-hud-manager-hello-v3' ||
      value.id !== id || value.version !== version) return;
    documentRevision = value.documentRevision;
    report();
  });
  addEventListener('dorvidex-hud-view', event => { last = event.detail; report(); });
  if (parent !== window) parent.postMessage({ type: 'dorvidex-hud-manager-ready-v3', id, version }, location.origin);
})();
