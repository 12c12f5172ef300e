// clock-bootstrap.js and lhm-clock.js: the served HUD document waits as JSON in its wrapper and is
// written once the host clock has answered, so documents without a clock of their own (all but
// API 3) run on the host's time.
(async () => {
  const source = document.getElementById('dorvidex-hud-document') ?? document.getElementById('dorvidex-lhm-document');
  if (source.dataset.dorvidexHudApi !== '3') {
    try {
      const start = Date.now(), response = await fetch('/hud-browser/clock', { cache: 'no-store' }), end = Date.now();
      if (response.ok) {
        const offset = Date.parse((await response.json()).serverTime) - (start + end) / 2, now = Date.now;
        Date.now = () => now() + offset;
      }
    } catch { /* Without an answer the HUD runs on the browser's clock. */ }
  }
  const html = JSON.parse(source.textContent);
  document.open();
  document.write(html);
  document.close();
})();
