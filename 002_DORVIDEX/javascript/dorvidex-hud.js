// dorviDex HUD SDK: connects a browser HUD to the live feed of the dorviDex host that serves it.
const separator = '\x1e';

/** The HUD's id and version, read from its package address /hud-packages/{id}/{version}/. */
export function identity() {
  const [root, id, version] = location.pathname.split('/').filter(Boolean);
  if (root !== 'hud-packages' || !id || !version) throw new Error('Open the HUD through its dorviDex package address.');
  return { id: decodeURIComponent(id), version: decodeURIComponent(version) };
}

/** Opens the browser session (its cookie admits /hud-live) for this HUD. */
async function openSession(hud) {
  const response = await fetch('/hud-browser/session', {
    method: 'POST', credentials: 'same-origin',
    headers: { 'X-DORVIDEX-HUD': '1', 'X-DORVIDEX-HUD-Id': hud.id, 'X-DORVIDEX-HUD-Version': hud.version }
  });
  if (!response.ok) throw new Error((await response.text()) || response.statusText);
}

/** Streams one hub method over SignalR's JSON protocol on a WebSocket until it ends, fails or is aborted. */
function stream(path, method, args, onItem, signal) {
  return new Promise((resolve, reject) => {
    const socket = new WebSocket((location.protocol === 'https:' ? 'wss://' : 'ws://') + location.host + path);
    const send = value => socket.send(JSON.stringify(value) + separator);
    let buffer = '', ping;
    const finish = error => {
      clearInterval(ping);
      signal.removeEventListener('abort', abort);
      if (socket.readyState < 2) socket.close();
      error ? reject(error) : resolve();
    };
    const abort = () => finish();
    signal.addEventListener('abort', abort);
    socket.onopen = () => {
      send({ protocol: 'json', version: 1 });
      ping = setInterval(() => send({ type: 6 }), 15000);
    };
    socket.onmessage = event => {
      const frames = (buffer + event.data).split(separator);
      buffer = frames.pop();
      for (const frame of frames) {
        const message = JSON.parse(frame);
        if (message.error) return finish(new Error(message.error));
        // The handshake answer is the only message without a type.
        if (message.type === undefined) send({ type: 4, invocationId: '1', target: method, arguments: args });
        else if (message.type === 2) onItem(message.item);
        else if (message.type === 3 || message.type === 7) return finish();
      }
    };
    socket.onclose = () => finish(new Error('Connection closed.'));
  });
}

/** Runs a stream again one second after it ends, until stop() is called. */
function follow(open, onStatus) {
  const controller = new AbortController();
  (async () => {
    while (!controller.signal.aborted) {
      try {
        await open(controller.signal);
      } catch (error) {
        onStatus?.('reconnecting: ' + error.message);
      }
      await new Promise(resolve => setTimeout(resolve, 1000));
    }
  })();
  return () => controller.abort();
}

/** The v3 objects joined into what a HUD shows: game, clock, match and players in roster order. */
function present(objects) {
  const get = (kind, key) => objects.get(kind + ':' + key);
  const player = key => key == null ? null : {
    key, ...get('playerIdentity', key)?.identity, ...get('playerVitals', key)?.vitals,
    equipment: get('playerEquipment', key)?.equipment, weapons: get('playerWeapons', key)?.weapons,
    statistics: get('playerStatistics', key)?.statistics
  };
  const roster = get('roster', 'main')?.roster;
  return {
    game: get('game', 'main')?.game ?? null,
    clock: get('clock', 'main')?.clock ?? null,
    match: (get('managedMatch', 'snapshot') ?? get('managedMatch', 'game'))?.match ?? null,
    players: (roster?.players ?? []).map(player),
    observed: player(roster?.observed),
    objects
  };
}

/**
 * API 3: follows this HUD's session on /hud-live/v3. Handlers (all optional): state(hud), panel(message),
 * view(view), options(options), status(text). Returns stop().
 */
export function connect(handlers = {}) {
  const hud = identity(), objects = new Map();
  return follow(async signal => {
    await openSession(hud);
    handlers.status?.('connected');
    await stream('/hud-live/v3', 'WatchHud', [hud.id, hud.version], message => {
      if (message.game) {
        if (message.game.kind === 'snapshot') objects.clear();
        for (const item of message.game.objects) {
          if (item.removed) objects.delete(item.kind + ':' + item.key);
          else objects.set(item.kind + ':' + item.key, item);
        }
        handlers.state?.(present(objects));
      }
      if (message.panel) handlers.panel?.(message.panel);
      if (message.view) {
        handlers.view?.(message.view);
        dispatchEvent(new CustomEvent('dorvidex-hud-view', { detail: message.view }));
      }
      if (message.options != null) handlers.options?.(message.options);
    }, signal);
  }, handlers.status);
}

/** API 2 (legacy): follows whole game snapshots on /hud-live/v2. Handlers: state(snapshot), status(text). */
export function connectLegacy(handlers = {}) {
  const hud = identity();
  return follow(async signal => {
    await openSession(hud);
    handlers.status?.('connected');
    await stream('/hud-live/v2', 'Watch', [], snapshot => handlers.state?.(snapshot), signal);
  }, handlers.status);
}
