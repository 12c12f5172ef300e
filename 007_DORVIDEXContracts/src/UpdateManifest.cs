using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace DORVIDEX.Contracts;

/// <summary>Öffentliche, RSA-signierte Updateinformation der App-Schnittstelle.</summary>
public sealed record UpdateRelease(string Version, string File, long Size, string Sha256, string Notes)
{
    /// <summary>Signed download address of the setup file.</summary>
    public string AssetUrl { get; init; } = "";
}
public sealed record SignedRelease(string Payload, string Signature);

/// <summary>
/// Gemeinsamer öffentlicher Updatevertrag für Hosting und App.  Keine privaten
/// Signaturschlüssel gehören in dieses Paket.
/// </summary>
public static class UpdateManifest
{
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>Prüft einen auf 64 KiB begrenzten JSON-Envelope aus Base64-Payload und Base64-Signatur.</summary>
    public static UpdateRelease Verify(byte[] envelope, string publicKey)
    {
        // The 64 KiB cap is checked before any JSON parsing or Base64 decoding.
        if (envelope.Length > 64 * 1024) throw new InvalidDataException("Updateinformationen zu groß.");
        var e = JsonSerializer.Deserialize<SignedRelease>(envelope, Json) ?? throw new InvalidDataException();
        if (e.Payload == null || e.Signature == null) throw new InvalidDataException();
        // The signature covers the decoded payload bytes, and only those bytes are deserialized
        // afterwards, so nothing outside the signed data reaches UpdateRelease.
        var payload = Convert.FromBase64String(e.Payload);
        using var rsa = RSA.Create();
        rsa.ImportFromPem(publicKey);
        if (!rsa.VerifyData(payload, Convert.FromBase64String(e.Signature), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new CryptographicException("Update-Signatur ungültig.");
        var r = JsonSerializer.Deserialize<UpdateRelease>(payload, Json) ?? throw new InvalidDataException();
        Version? v;
        // Version must be three or four dot-separated numbers and File must embed exactly that
        // string, so a signed payload cannot pair one version with another setup file; Size is
        // capped at 2 GiB and Sha256 must be 64 hex digits.
        if (r.Version == null || r.Sha256 == null || !System.Text.RegularExpressions.Regex.IsMatch(r.Version, @"^\d+\.\d+\.\d+(\.\d+)?$") || !Version.TryParse(r.Version, out v) || r.File != $"dorviDex-Setup-{r.Version}-win-x64.exe" || r.Size is <= 0 or > 2147483648 || !System.Text.RegularExpressions.Regex.IsMatch(r.Sha256, "^[a-fA-F0-9]{64}$") || r.Notes is null || r.Notes.Length > 8000)
            throw new InvalidDataException("Ungültige Updateinformationen.");
        return r;
    }

    /// <summary>Setups come only over HTTPS on the default port from the product's own web host.</summary>
    public static bool TrustedAssetHost(Uri source) =>
        source.Scheme == Uri.UriSchemeHttps && source.IsDefaultPort && source.UserInfo.Length == 0 && source.Host == "www.service.example";

    /// <summary>The setup file name that Verify requires for a version.</summary>
    public static string SafeFileName(string version) => $"dorviDex-Setup-{Version.Parse(version)}-win-x64.exe";

    /// <summary>Normalisiert Versionen, sodass fehlende Build- und Revisionsteile als 0 gelten.</summary>
    public static Version Normalize(string version)
    {
        var v = Version.Parse(version);
        return new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
    }
}
