using System.Security.Cryptography;
using System.Text;

namespace DORVIDEX.Local;

// Exact NDI source as discovered by name.
public sealed record NdiCameraSource(string Id, string Name)
{
    public Guid SourceId => NdiCameraIdentity.SourceId(Id);
}

public static class NdiCameraIdentity
{
    // Domain-separated hash of the source name, so every caller derives the same ID.
    public static Guid SourceId(string sourceName)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes("dorvidex-local-ndi-v1:" + sourceName));
        // The first 16 bytes of the SHA-256 digest become the GUID, read big-endian so the byte
        // order does not depend on the platform.
        return new Guid(bytes.AsSpan(0, 16), bigEndian: true);
    }
}

public sealed class NdiCameraCaptureException : Exception
{
    /// <summary>
    /// Reasons outside the fixed set collapse to "ndi-receive-failed", so callers only ever see the
    /// listed codes.
    /// </summary>
    public NdiCameraCaptureException(string reason) : base("Local NDI reception unavailable.")
        => Reason = reason is "ndi-runtime-missing" or "encoder-unavailable" or "ndi-runtime-incompatible"
            or "ndi-source-not-found" or "ndi-source-ambiguous" or "ndi-receive-failed" or "ndi-format-unsupported" ? reason : "ndi-receive-failed";
    public string Reason { get; }
}
