/*
 * Video codecs a camera frame can carry, stored as one byte.
 */
namespace DORVIDEX.Local;

public enum CameraVideoCodec : byte
{
    H264 = 1,
    Vp8 = 2,
    Vp9 = 3,
    Av1 = 4,
}
