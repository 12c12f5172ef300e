// The self-signed certificate the cloud stand-ins (CloudStub, and RalroliaCloudStub, which links
// this file) serve HTTPS with on 127.0.0.1.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

internal static class StubCertificate
{
    /// <summary>A certificate for 127.0.0.1 and localhost; the organization goes into its subject.</summary>
    public static X509Certificate2 Make(string organization)
    {
        using var key = RSA.Create(2048);
        // A subject of its own per certificate, so a client looking up the issuer by name finds this one.
        var request = new CertificateRequest($"CN=127.0.0.1, O={organization} {Guid.NewGuid():N}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, false));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(30));
        return X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null);
    }
}
