// Follows the player in this observer slot: the server sends the view link of that player's
// camera whenever it changes, or null when the slot has none.
const slot = /^\/playercams\/slot\/([0-9])$/.exec(location.pathname)?.[1];
let frame = document.getElementById("camera");

function show(url) {
  const next = document.createElement("iframe");
  if (url) next.src = url;
  else next.hidden = true;
  frame.replaceWith(next);
  frame = next;
}

function connect() {
  const socket = new WebSocket(`ws://${location.host}/playercams/slot/watch/${slot}`);
  socket.onmessage = event => show(JSON.parse(event.data).url);
  socket.onclose = () => setTimeout(connect, 1000);
}

if (slot !== undefined) connect();
