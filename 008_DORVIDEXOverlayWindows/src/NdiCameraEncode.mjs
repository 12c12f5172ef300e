// Encodes the raw BGRA frames the host posts as shared buffers to VP8 (WebCodecs) and posts the
// encoded frames back. Each raw frame is acknowledged once copied, so the host may reuse its buffer.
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
  if (capture && capture.encoder.state !== 'closed') capture.encoder.close();
};
const fail = (session, operation) => { stop(operation); post({ type: 'failed', session, operation }); };

webview.addEventListener('message', ({ data }) => {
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
});

webview.addEventListener('sharedbufferreceived', event => {
  const data = event.additionalData, buffer = event.getBuffer();
  const capture = captures.get(data.operation);
  try {
    if (!capture || capture.session !== data.session || data.type !== 'raw') return;
    if (capture.width !== data.width || capture.height !== data.height) {
      capture.encoder.configure({ codec: 'vp8', width: data.width, height: data.height, bitrate: 2_500_000, framerate: 30, latencyMode: 'realtime' });
      Object.assign(capture, { width: data.width, height: data.height, frames: 0 });
    }
    // A busy encoder drops the frame instead of queueing it.
    if (capture.encoder.encodeQueueSize > 2) return;
    const frame = new VideoFrame(new Uint8Array(buffer), { format: 'BGRA', codedWidth: data.width, codedHeight: data.height, timestamp: data.timestamp });
    try { capture.encoder.encode(frame, { keyFrame: capture.frames++ % 60 === 0 }); } finally { frame.close(); }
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
