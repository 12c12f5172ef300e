using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DORVIDEX.Maui.Cloud;

namespace DORVIDEX.Local;

/// <summary>
/// Stores the newest returned MatchMaker playercam URL under the confirmed
/// organization grant, API target and viewer workspace. DPAPI binds it to the
/// Windows user; a capability/scope change makes it inaccessible and unusable.
/// </summary>
public static class PlayercamLinkStore
{
    private sealed record SavedLink(string Url, DateTimeOffset ExpiresAt);

    /// <summary>
    /// Any change in authority, API address, user or workspace yields a different scope string, and
    /// so a different folder and entropy.
    /// </summary>
    public static string WorkspacePlayerScope(CloudSession session, Guid workspaceId) =>
        JsonSerializer.Serialize(new { session.Authority, API = session.ApiAddress, UserId = session.Profile?.Id, WorkspaceId = workspaceId, Kind = "workspace-player-link" });

    /// <summary>
    /// Hashing the scope gives a fixed-length, path-safe folder name for any scope text.
    /// </summary>
    private static string Folder(string directory, string scope) =>
        Path.Combine(directory, "playercam-links", Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scope))));
    /// <summary>
    /// The scope is also DPAPI entropy, so a file copied into another scope's folder fails to
    /// decrypt.
    /// </summary>
    private static byte[] Entropy(string scope) => Encoding.UTF8.GetBytes("dorviDex playercam link v1:" + scope);

    public static void Save(string directory, string scope, Guid id, string url, DateTimeOffset expiresAt)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        var bytes = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(new SavedLink(url, expiresAt)), Entropy(scope), DataProtectionScope.CurrentUser);
        var folder = Folder(directory, scope);
        Directory.CreateDirectory(folder);
        var file = Path.Combine(folder, id.ToString("N") + ".bin");
        // Writing a uniquely named temporary file and then moving it over the target means readers
        // never see a partial file.
        var temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // The finally removes the temporary file only when the write or move failed.
        try { File.WriteAllBytes(temporary, bytes); File.Move(temporary, file, true); }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    /// <summary>Returns a valid remembered URL without changing Match files or overwriting newer link state.</summary>
    public static string? Read(string directory, string scope, Guid id, DateTimeOffset? confirmedExpiry = null)
    {
        if (!OperatingSystem.IsWindows()) return null;
        var file = Path.Combine(Folder(directory, scope), id.ToString("N") + ".bin");
        try
        {
            if (!File.Exists(file)) return null;
            var value = JsonSerializer.Deserialize<SavedLink>(ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy(scope), DataProtectionScope.CurrentUser));
            // A caller-confirmed expiry overrides the stored one; an expired or empty entry falls
            // through and is deleted.
            if (value is not null && (confirmedExpiry ?? value.ExpiresAt) > DateTimeOffset.UtcNow) return value.Url;
            File.Delete(file);
        }
        // The cache must never affect Match export/share. Corrupt or moved
        // local cache state simply degrades to the unavailable link.
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or CryptographicException or JsonException) { }
        return null;
    }

    /// <summary>Keep cache exactly scoped to current workspace Match IDs; unknown cache is removed.</summary>
    public static void Prune(string directory, string scope, IEnumerable<Guid> active)
    {
        var folder = Folder(directory, scope);
        if (!Directory.Exists(folder)) return;
        var keep = active.Select(id => id.ToString("N") + ".bin").ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Only .bin files are enumerated, so leftover .tmp files are not touched here.
        foreach (var file in Directory.EnumerateFiles(folder, "*.bin"))
            if (!keep.Contains(Path.GetFileName(file))) File.Delete(file);
    }

    public static void Remove(string directory, string scope, Guid id)
    {
        var file = Path.Combine(Folder(directory, scope), id.ToString("N") + ".bin");
        if (File.Exists(file)) File.Delete(file);
    }
}
