import { readFrame } from "/playercam-direct/frame-wire.mjs";
import { DelayedCanvas } from "/playercam-direct/delayed-canvas.mjs";

const camera = location.pathname.split("/").pop();
const grant = location.hash.slice(1);
const canvas = new DelayedCanvas(document.getElementById("camera"));
let decoder = null;
let epoch = null;

function restart() {
  if (decoder && decoder.state !== "closed") decoder.close();
  decoder = new VideoDecoder({ output: frame => canvas.paint(frame), error: () => { decoder = null; } });
  decoder.configure({ codec: "vp8" });
}

function connect() {
  const socket = new WebSocket(`ws://${location.host}/playercams/local/watch/${camera}`);
  socket.binaryType = "arraybuffer";
  socket.onopen = () => socket.send(JSON.stringify({ grant }));
  socket.onmessage = event => {
    const frame = readFrame(event.data);
    if (!frame) return;
    // A new stream run or a failed decoder starts again at the next keyframe.
    if (frame.epoch !== epoch || !decoder) {
      if (!frame.keyFrame) return;
      epoch = frame.epoch;
      restart();
    }
    decoder.decode(new EncodedVideoChunk({ type: frame.keyFrame ? "key" : "delta", timestamp: frame.timestamp * 100 / 9, data: frame.payload }));
  };
  // A refused grant (policy violation) ends the view; any other close reconnects.
  socket.onclose = event => {
    canvas.clear();
    epoch = null;
    if (event.code !== 1008) setTimeout(connect, 1000);
  };
}

if (grant) connect();
