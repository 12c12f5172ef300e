/*
 * Maps a USB camera's device id to a repeatable GUID and reports capture failures with a reason
 * limited to fixed codes.
 */
using System.Security.Cryptography;
using System.Text;

namespace DORVIDEX.Local;

public sealed record UsbCameraDevice(string Id, string Name)
{
    public Guid SourceId => UsbCameraIdentity.SourceId(Id);
}

public static class UsbCameraIdentity
{
    public static Guid SourceId(string deviceId)
    {
        byte[] bytes = SHA256.HashData(Encoding.UTF8.GetBytes("dorvidex-local-usb-v1:" + deviceId));
        // Keeps the first 16 of the 32 hash bytes, read big-endian, so an id always yields the
        // same GUID.
        return new Guid(bytes.AsSpan(0, 16), bigEndian: true);
    }
}

public sealed class UsbCameraCaptureException(string reason)
    : Exception("Local camera capture unavailable.")
{
    /// <summary>
    /// Unlisted reasons, including null, become capture-unavailable.
    /// </summary>
    public string Reason { get; } =
        reason is "camera-not-found" or "camera-permission-denied" or "camera-busy"
            or "camera-ended" or "encoder-unavailable"
            ? reason
            : "capture-unavailable";
}
