// The observer map: follows the live feed of this session and draws every player at his game
// position (y grows upwards), CT blue, T orange, the observed player ringed, the dead greyed.
const svg = 'http://www.w3.org/2000/svg';
const hub = location.pathname.replace(/observer-map\/.*$/, 'hud-live/v2');

// Follows the hub's Watch stream over the SignalR JSON protocol, opening it again a second after
// it ends.
function follow() {
  const socket = new WebSocket((location.protocol === 'https:' ? 'wss://' : 'ws://') + location.host + hub);
  const send = value => socket.send(JSON.stringify(value) + '\x1e');
  let buffer = '';
  socket.onopen = () => send({ protocol: 'json', version: 1 });
  socket.onmessage = event => {
    const frames = (buffer + event.data).split('\x1e');
    buffer = frames.pop();
    for (const frame of frames) {
      const message = JSON.parse(frame);
      if (message.type === undefined) message.error ? socket.close() : send({ type: 4, invocationId: '1', target: 'Watch', arguments: [] });
      else if (message.type === 2) draw(message.item);
      else if (message.type === 6) send({ type: 6 });
      else if (message.type === 3 || message.type === 7) socket.close();
    }
  };
  socket.onclose = () => setTimeout(follow, 1000);
}

function draw(snapshot) {
  const game = snapshot.game;
  document.getElementById('map').textContent = game?.map ?? '';
  const layer = document.getElementById('players');
  layer.replaceChildren();
  for (const player of game?.players ?? []) {
    if (!player.position) continue;
    const dot = document.createElementNS(svg, 'circle');
    dot.setAttribute('cx', player.position.x);
    dot.setAttribute('cy', -player.position.y);
    dot.setAttribute('r', 80);
    dot.setAttribute('fill', player.health === 0 ? '#555' : /^c/i.test(player.side) ? '#5b9bd5' : '#e8a33d');
    if (player.steamId && player.steamId === game.observedPlayer?.steamId) dot.setAttribute('stroke', '#fff'), dot.setAttribute('stroke-width', 30);
    const name = document.createElementNS(svg, 'text');
    name.setAttribute('x', player.position.x + 110);
    name.setAttribute('y', -player.position.y + 60);
    name.setAttribute('fill', '#eee');
    name.setAttribute('font-size', 160);
    name.textContent = player.name ?? '';
    layer.append(dot, name);
  }
}

follow();
