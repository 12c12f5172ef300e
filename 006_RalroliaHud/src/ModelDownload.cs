using System.Security.Cryptography;

namespace Ralrolia.Hud;

/// <summary>
/// Fetches an encrypted artifact bundle named by the account's release metadata, keeps the
/// ciphertext in the cache, and opens it with the content key unwrapped by the device identity.
/// </summary>
public sealed class ModelDownload(RalroliaAccount account, DeviceIdentity identity, HttpClient http, EncryptedBundleCache cache)
{
    const long MaximumBundleBytes = 1L << 30;

    public async Task<ArtifactBundle> DownloadAsync(string bundle, IProgress<DownloadProgress>? progress = null, CancellationToken ct = default)
    {
        var release = await account.GetAuthorizedAsync("/api/v3/bundles/" + Uri.EscapeDataString(bundle) + "/download", ct);
        // A new version or hash gets its own cache entry, so an outdated ciphertext is never reused.
        var cacheId = bundle + "@" + (string?)release["version"] + "@" + (string?)release["sha256"];
        var encrypted = await cache.ReadAsync(cacheId, MaximumBundleBytes, ct);
        var cached = encrypted is not null;
        if (encrypted is null)
        {
            encrypted = await FetchAsync(bundle, RalroliaAccount.Required(release, "url"), progress, ct);
            await cache.WriteAsync(cacheId, encrypted, ct);
        }
        var keyId = (string?)release["encryption"]?["keyId"] ?? throw new InvalidDataException("Missing model key id.");
        var lease = await account.GetAuthorizedAsync("/api/v3/model-keys/" + Uri.EscapeDataString(keyId), ct);
        var key = identity.UnwrapModelKey(RalroliaAccount.Required(lease, "wrappedCek"));
        try
        {
            var opened = ArtifactBundle.Open(encrypted, release, key);
            opened.ExpiresAt = DateTimeOffset.TryParse((string?)lease["expiresAt"], out var expiry) ? expiry : null;
            return opened;
        }
        // A damaged cached copy is dropped so the next attempt downloads it again.
        catch { if (cached) cache.Remove(cacheId); throw; }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    async Task<byte[]> FetchAsync(string bundle, string url, IProgress<DownloadProgress>? progress, CancellationToken ct)
    {
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength;
        using var source = await response.Content.ReadAsStreamAsync(ct);
        using var memory = new MemoryStream();
        var buffer = new byte[81920];
        for (int n; (n = await source.ReadAsync(buffer, ct)) > 0;)
        {
            if (memory.Length + n > MaximumBundleBytes) throw new InvalidDataException("Bundle exceeds size limit.");
            memory.Write(buffer, 0, n);
            progress?.Report(new(bundle, memory.Length, total));
        }
        return memory.ToArray();
    }
}
