/*
 * Validates network camera addresses and credentials, limits capture failures to a fixed set of
 * reasons, and persists each camera's connection as one encrypted blob. Create serializes the
 * address, user name and password as JSON. It protects that JSON with DPAPI for the current user
 * on Windows, and elsewhere with ASP.NET Core data protection keyed in the settings directory.
 * Both schemes use a string built from the settings directory and the camera id, so a blob opens
 * only with the same directory and id. Open reverses this and passes the values back through the
 * NetworkCameraConnection constructor, so stored data is validated again.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.DataProtection;

namespace DORVIDEX.Local;

// Non-secret projection of a stored network camera.
public sealed record NetworkCameraSource(string Id, string Name)
{ public Guid SourceId => Guid.ParseExact(Id, "N"); }

// Parsed endpoint and credentials. URI user-info is rejected.
public sealed class NetworkCameraConnection
{
    /// <summary>
    /// JsonIgnore keeps the endpoint and credentials out of any JSON serialization of this object.
    /// </summary>
    [JsonIgnore] public Uri Endpoint { get; }
    [JsonIgnore] public string Username { get; }
    [JsonIgnore] public string Password { get; }
    internal bool HasSameEndpoint(NetworkCameraConnection other)
        => Endpoint.Scheme == other.Endpoint.Scheme && Endpoint.IdnHost.Equals(other.Endpoint.IdnHost, StringComparison.OrdinalIgnoreCase)
           && EffectivePort(Endpoint) == EffectivePort(other.Endpoint) && Endpoint.PathAndQuery == other.Endpoint.PathAndQuery;
    private static int EffectivePort(Uri endpoint) => endpoint.Port >= 0 ? endpoint.Port : endpoint.Scheme switch
    { "rtsp" => 554, "rtsps" => 322, "rtmp" => 1935, "rtmps" => 443, _ => -1 };
    public NetworkCameraConnection(string address, string username, string password)
    {
        if (address is not { Length: > 0 and <= 4096 } || address.Any(c => char.IsControl(c) || char.IsWhiteSpace(c))
            || address.Contains("%0D", StringComparison.OrdinalIgnoreCase) || address.Contains("%0A", StringComparison.OrdinalIgnoreCase)
            || address.Contains("%00", StringComparison.Ordinal) || address.Contains('\\')
            || !Uri.TryCreate(address, UriKind.Absolute, out var endpoint)
            || endpoint.Scheme is not ("rtsp" or "rtsps" or "rtmp" or "rtmps")
            || !address.StartsWith(endpoint.Scheme + "://", StringComparison.OrdinalIgnoreCase)
            || endpoint.HostNameType is not (UriHostNameType.Dns or UriHostNameType.IPv4 or UriHostNameType.IPv6)
            || endpoint.Port == 0 || endpoint.UserInfo.Length != 0 || endpoint.Fragment.Length != 0
            || endpoint.AbsoluteUri.Length > 4096) throw new LocalCameraConfigurationException("network-invalid-address");
        var authority = address.AsSpan(endpoint.Scheme.Length + 3);
        var used = authority.IndexOfAny(['/', '?', '#']);
        if ((used < 0 ? authority : authority[..used]).Contains('@')) throw new LocalCameraConfigurationException("network-invalid-address");
        // Both credentials may be empty, but a password without a user name is rejected, as is a
        // ':' in the user name.
        if (username is null || password is null || username.Length > 256 || password.Length > 1024
            || username.Any(char.IsControl) || password.Any(char.IsControl) || username.Contains(':')
            || (username.Length == 0 && password.Length != 0)) throw new LocalCameraConfigurationException("network-invalid-credentials");
        Endpoint = endpoint; Username = username; Password = password;
    }
}

public sealed class NetworkCameraCaptureException : Exception
{
    /// <summary>
    /// Any reason outside the four listed ones becomes network-connect-failed, so callers see only
    /// a fixed set.
    /// </summary>
    public NetworkCameraCaptureException(string reason) : base("Network camera unavailable.")
        => Reason = reason is "network-runtime-missing" or "network-format-unsupported" or "network-auth-failed" or "encoder-unavailable" ? reason : "network-connect-failed";
    public string Reason { get; }
}

// User-scope DPAPI persistence. Address/user/password are one Windows-protected secret envelope; process
// zeroing is best-effort, while DPAPI provides the protection at rest. Where DPAPI is missing (not Windows),
// ASP.NET Core data protection with its keys in the settings directory stands in, the entropy as its purpose.
internal sealed record StoredNetworkCamera(string Id, string Name, string ProtectedConnection)
{
    private sealed class Secret
    {
        public required string Address { get; init; }
        public required string Username { get; init; }
        public required string Password { get; init; }
    }
    /// <summary>
    /// The trimmed, upper-cased full path makes "C:\Data\" and "c:\data" yield the same entropy,
    /// and the id ties each blob to its own camera.
    /// </summary>
    private static byte[] Entropy(string directory, string id)
        => Encoding.UTF8.GetBytes("dorviDex network camera v1:" + Path.TrimEndingDirectorySeparator(Path.GetFullPath(directory)).ToUpperInvariant() + ":" + id);
    // One provider per key folder: separate providers could each make a key the other hasn't read.
    private static readonly System.Collections.Concurrent.ConcurrentDictionary<string, IDataProtectionProvider> Providers = new();
    /// <summary>
    /// On non-Windows systems, the entropy text is used as the protector's purpose.
    /// </summary>
    private static IDataProtector Protector(string directory, string id)
        => Providers.GetOrAdd(Path.Combine(directory, "keys"), keys => DataProtectionProvider.Create(new DirectoryInfo(keys))).CreateProtector(Encoding.UTF8.GetString(Entropy(directory, id)));
    /// <summary>
    /// Only the canonical lowercase 32-hex form of a non-empty GUID passes; upper-case hex fails
    /// the round-trip comparison.
    /// </summary>
    public static bool ValidId(string id) => Guid.TryParseExact(id, "N", out var guid) && guid != Guid.Empty && guid.ToString("N") == id;
    public static bool ValidName(string name) => !string.IsNullOrWhiteSpace(name) && name.Length <= 128 && !name.Any(char.IsControl) && !name.Contains("://", StringComparison.Ordinal);
    public static StoredNetworkCamera Create(string directory, string name, NetworkCameraConnection connection)
    {
        // The id is created first because the encryption entropy depends on it.
        var id = Guid.NewGuid().ToString("N");
        var plaintext = JsonSerializer.SerializeToUtf8Bytes(new Secret
            { Address = connection.Endpoint.AbsoluteUri, Username = connection.Username, Password = connection.Password });
        try
        {
            // The normalized AbsoluteUri is stored, not the text the user typed.
            var encrypted = OperatingSystem.IsWindows() ? ProtectedData.Protect(plaintext, Entropy(directory, id), DataProtectionScope.CurrentUser) : Protector(directory, id).Protect(plaintext);
            return new StoredNetworkCamera(id, name, Convert.ToBase64String(encrypted));
        }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
    }
    public NetworkCameraConnection Open(string directory)
    {
        var encrypted = Convert.FromBase64String(ProtectedConnection);
        // A corrupt blob, or one moved to another directory or user, fails here while decoding or
        // unprotecting, before any JSON is parsed.
        var plaintext = OperatingSystem.IsWindows() ? ProtectedData.Unprotect(encrypted, Entropy(directory, Id), DataProtectionScope.CurrentUser) : Protector(directory, Id).Unprotect(encrypted);
        try
        {
            var secret = JsonSerializer.Deserialize<Secret>(plaintext) ?? throw new InvalidDataException("Invalid local camera settings.");
            // Decrypted values go through the full address and credential checks again.
            return new NetworkCameraConnection(secret.Address, secret.Username, secret.Password);
        }
        finally { CryptographicOperations.ZeroMemory(plaintext); }
    }
}
