// Encodes the raw BGRA frames the host posts as shared buffers, or the frames of the USB camera a
// start names (getUserMedia), to VP8 (WebCodecs) and posts the encoded frames back. Each raw frame
// is acknowledged once copied, so the host may reuse its buffer.
const webview = window.chrome.webview;
const post = value => webview.postMessage(value);
const captures = new Map();
const base64 = bytes => {
  let text = '';
  for (let i = 0; i < bytes.length; i += 32768) text += String.fromCharCode(...bytes.subarray(i, i + 32768));
  return btoa(text);
};
const stop = operation => {
  const capture = captures.get(operation);
  captures.delete(operation);
  capture?.track?.stop();
  if (capture && capture.encoder.state !== 'closed') capture.encoder.close();
};
const fail = (session, operation, reason) => { stop(operation); post({ type: 'failed', session, operation, reason }); };
const encode = (capture, frame, width, height) => {
  if (capture.width !== width || capture.height !== height) {
    capture.encoder.configure({ codec: 'vp8', width, height, bitrate: 2_500_000, framerate: 30, latencyMode: 'realtime' });
    Object.assign(capture, { width, height, frames: 0 });
  }
  // A busy encoder drops the frame instead of queueing it.
  if (capture.encoder.encodeQueueSize > 2) return;
  capture.encoder.encode(frame, { keyFrame: capture.frames++ % 60 === 0 });
};
// The getUserMedia errors as the reasons the host reports.
const reasons = { NotFoundError: 'camera-not-found', OverconstrainedError: 'camera-not-found', NotAllowedError: 'permission-denied', NotReadableError: 'busy' };
const open = async (capture, { session, operation, device }) => {
  let track;
  try {
    post({ type: 'state', session, operation, state: 'connecting' });
    [track] = (await navigator.mediaDevices.getUserMedia({ video: { deviceId: { exact: device } } })).getVideoTracks();
  } catch (error) {
    fail(session, operation, reasons[error?.name] ?? 'capture-unavailable');
    return;
  }
  // A stop that came while the camera opened closes it again.
  if (captures.get(operation) !== capture) return track.stop();
  capture.track = track;
  post({ type: 'state', session, operation, state: 'connected' });
  const reader = new MediaStreamTrackProcessor({ track }).readable.getReader();
  try {
    for (let read; !(read = await reader.read()).done;) {
      try { encode(capture, read.value, read.value.displayWidth, read.value.displayHeight); } finally { read.value.close(); }
    }
    if (captures.get(operation) === capture) fail(session, operation, 'ended');
  } catch {
    if (captures.get(operation) === capture) fail(session, operation);
  }
};
const list = async () => {
  const devices = await navigator.mediaDevices.enumerateDevices().catch(() => null);
  post({ type: 'devices', devices: devices?.filter(device => device.kind === 'videoinput').map(device => ({ id: device.deviceId, name: device.label })) ?? null });
};
navigator.mediaDevices.addEventListener('devicechange', () => post({ type: 'devicechange' }));

webview.addEventListener('message', ({ data }) => {
  if (data.type === 'enumerate') list();
  if (data.type === 'stop') stop(data.operation);
  if (data.type !== 'start') return;
  const { session, operation } = data;
  const capture = { session, sequence: 0, frames: 0, width: 0, height: 0 };
  capture.encoder = new VideoEncoder({
    output: chunk => {
      const bytes = new Uint8Array(chunk.byteLength);
      chunk.copyTo(bytes);
      post({ type: 'frame', session, operation, sequence: ++capture.sequence, key: chunk.type === 'key', timestamp: chunk.timestamp, data: base64(bytes) });
    },
    error: () => fail(session, operation)
  });
  captures.set(operation, capture);
  if (data.device) open(capture, data);
});

webview.addEventListener('sharedbufferreceived', event => {
  const data = event.additionalData, buffer = event.getBuffer();
  const capture = captures.get(data.operation);
  try {
    if (!capture || capture.session !== data.session || data.type !== 'raw') return;
    const frame = new VideoFrame(new Uint8Array(buffer), { format: 'BGRA', codedWidth: data.width, codedHeight: data.height, timestamp: data.timestamp });
    try { encode(capture, frame, data.width, data.height); } finally { frame.close(); }
  } catch {
    fail(data.session, data.operation);
  } finally {
    webview.releaseBuffer(buffer);
    post({ type: 'raw-ack', session: data.session, operation: data.operation, sequence: data.sequence });
  }
});

const support = typeof VideoEncoder === 'function'
  ? await VideoEncoder.isConfigSupported({ codec: 'vp8', width: 1280, height: 720 }).catch(() => ({ supported: false }))
  : { supported: false };
post({ type: support.supported ? 'ready' : 'unavailable' });
