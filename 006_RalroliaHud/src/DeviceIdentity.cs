/*
 * Keeps one device identity, a GUID plus an RSA private key stored as a single secret-store record
 * that is loaded, or created with 2048 bits on first use. The public key is exported as PEM, and
 * the private key unwraps base64 keys sent with OAEP-SHA256.
 */
using System.Security.Cryptography;

namespace Ralrolia.Hud;

public sealed class DeviceIdentity : IDisposable
{
    private readonly RSA rsa;
    public string DeviceId { get; }
    public string PublicKey => rsa.ExportSubjectPublicKeyInfoPem();

    private DeviceIdentity(string deviceId, RSA rsa)
    {
        DeviceId = deviceId;
        this.rsa = rsa;
    }

    public static async Task<DeviceIdentity> LoadOrCreateAsync(ISecretStore store, CancellationToken ct = default)
    {
        var stored = await store.ReadAsync("device-identity", ct);
        var rsa = RSA.Create();
        try
        {
            if (stored is not null)
            {
                try
                {
                    // The record is 16 GUID bytes followed by PKCS#8 key bytes, so at least one
                    // key byte is required.
                    if (stored.Length < 17) throw new InvalidDataException("Invalid device identity.");
                    var id = new Guid(stored.AsSpan(0, 16)).ToString();
                    rsa.ImportPkcs8PrivateKey(stored.AsSpan(16), out var bytes);
                    // Bytes after the key are rejected rather than ignored.
                    if (bytes != stored.Length - 16) throw new InvalidDataException("Trailing key data.");
                    return new(id, rsa);
                }
                finally { CryptographicOperations.ZeroMemory(stored); }
            }
            rsa.KeySize = 2048;
            var guid = Guid.NewGuid();
            var key = rsa.ExportPkcs8PrivateKey();
            var record = new byte[16 + key.Length];
            try
            {
                guid.TryWriteBytes(record);
                key.CopyTo(record, 16);
                await store.WriteAsync("device-identity", record, ct);
            }
            finally { CryptographicOperations.ZeroMemory(key); CryptographicOperations.ZeroMemory(record); }
            return new(guid.ToString(), rsa);
        }
        catch { rsa.Dispose(); throw; }
    }

    public byte[] UnwrapModelKey(string wrappedCek) =>
        rsa.Decrypt(Convert.FromBase64String(wrappedCek), RSAEncryptionPadding.OaepSHA256);

    public void Dispose() => rsa.Dispose();
}
