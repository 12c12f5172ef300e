using System.Text.Json;

namespace Dorvidex.RemoteBridge;

/// <summary>
/// The pairing of one running session, as QR payload and as the fallback text for pasting. Once
/// invalidated (stop, rotation) both read as null, so no stale code is shown.
/// </summary>
public sealed class MobilePairingSecrets
{
    static readonly JsonSerializerOptions Compact = new(JsonSerializerDefaults.Web);
    static readonly JsonSerializerOptions Indented = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    readonly string qrPayload, fallbackJson;
    int invalidated;
    internal MobilePairingSecrets(Pairing pairing)
    {
        qrPayload = JsonSerializer.Serialize(pairing, Compact);
        fallbackJson = JsonSerializer.Serialize(pairing, Indented);
    }
    public bool IsValid => Volatile.Read(ref invalidated) == 0;
    public string? QrPayload => IsValid ? qrPayload : null;
    public string? FallbackJson => IsValid ? fallbackJson : null;
    internal void Invalidate() => Volatile.Write(ref invalidated, 1);
}
