/*
 * Immutable value carrying one encoded video frame with its timing metadata.
 */
namespace DORVIDEX.Local;

public readonly record struct CameraEncodedFrame(
    CameraVideoCodec Codec,
    Guid Epoch,
    bool KeyFrame,
    uint Timestamp90Khz,
    ReadOnlyMemory<byte> Payload);
