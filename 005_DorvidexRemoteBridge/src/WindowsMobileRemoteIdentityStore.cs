using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.DataProtection;

namespace Dorvidex.RemoteBridge;

/// <summary>
/// Keeps the bridge's self-signed certificate and remote token in identity.bin in the given
/// folder. Where the Windows original protected it with a Windows-only API, this uses ASP.NET Core
/// Data Protection, the cross-platform one .NET has, with its key ring in the folder's keys
/// subfolder (on Windows the key ring itself is still protected by DPAPI).
/// </summary>
internal sealed class WindowsMobileRemoteIdentityStore(string directory) : IMobileRemoteIdentityStore
{
    string FilePath => Path.Combine(directory, "identity.bin");
    IDataProtector Protector => DataProtectionProvider.Create(new DirectoryInfo(Path.Combine(directory, "keys")))
        .CreateProtector("Dorvidex.RemoteBridge.Identity");

    /// <summary>
    /// A stored identity that can no longer be opened is an InvalidDataException: it is not
    /// replaced here, since only a rotation revokes the old pairing.
    /// </summary>
    public async Task<MobileRemoteIdentity> GetOrCreateAsync(IPAddress? address, CancellationToken cancellationToken)
    {
        if (!File.Exists(FilePath)) return await RotateAsync(address, cancellationToken);
        var data = await File.ReadAllBytesAsync(FilePath, cancellationToken);
        try
        {
            var stored = JsonSerializer.Deserialize<Stored>(Protector.Unprotect(data))!;
            return new(X509CertificateLoader.LoadPkcs12(Convert.FromBase64String(stored.Certificate), null), stored.Token);
        }
        catch (Exception exception) when (exception is CryptographicException or JsonException or FormatException or NullReferenceException or ArgumentException)
        {
            throw new InvalidDataException("The stored mobile remote identity cannot be opened.", exception);
        }
    }

    public async Task<MobileRemoteIdentity> RotateAsync(IPAddress? address, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(directory);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var request = new CertificateRequest("CN=dorviDex Remote", key, HashAlgorithmName.SHA256);
        var names = new SubjectAlternativeNameBuilder();
        names.AddDnsName(Environment.MachineName);
        if (address is not null) names.AddIpAddress(address);
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new("1.3.6.1.5.5.7.3.1")], false));
        var now = DateTimeOffset.UtcNow;
        using var created = request.CreateSelfSigned(now.AddDays(-1), now.AddYears(2));
        var pfx = created.Export(X509ContentType.Pfx);
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        // Written beside the target and moved over it, so a reader never sees half an identity.
        var temporary = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, Protector.Protect(JsonSerializer.SerializeToUtf8Bytes(new Stored(Convert.ToBase64String(pfx), token))), cancellationToken);
            File.Move(temporary, FilePath, true);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        return new(X509CertificateLoader.LoadPkcs12(pfx, null), token);
    }

    sealed record Stored(string Certificate, string Token);
}
