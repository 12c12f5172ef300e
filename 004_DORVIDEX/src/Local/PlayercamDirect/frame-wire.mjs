// One frame of the playercam wire format: "PCF1", key flag, version 1, two zero bytes, the epoch
// (16 bytes), then frame id, 90 kHz timestamp and payload length (big-endian), then the VP8 payload.
export function readFrame(buffer) {
  const view = new DataView(buffer);
  if (buffer.byteLength < 36 || view.getUint32(0) !== 0x50434631 || view.getUint8(5) !== 1) return null;
  const length = view.getUint32(32);
  if (length !== buffer.byteLength - 36) return null;
  return {
    keyFrame: view.getUint8(4) === 1,
    epoch: Array.from(new Uint8Array(buffer, 8, 16), value => value.toString(16).padStart(2, "0")).join(""),
    frameId: view.getUint32(24),
    timestamp: view.getUint32(28),
    payload: new Uint8Array(buffer, 36, length),
  };
}
