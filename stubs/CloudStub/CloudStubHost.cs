// Stands in for the product's cloud host: the in-memory sign-in service (SignIn.cs) and cloud API
// (CloudApi.cs) over HTTPS on 127.0.0.1 with a certificate made at start.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace CloudStub;

public static class CloudStubHost
{
    /// <summary>
    /// Settings: CloudStub:Port (0 picks a free port), CloudStub:Directory (receives
    /// cloud-stub.pem, the certificate a client trusts, and update-key.pem, the update signing
    /// key), CloudStub:Email (the one account), CloudStub:UpdateVersion (the version offered).
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        var settings = builder.Configuration.GetSection("CloudStub");
        var certificate = Made.Value;
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, settings.GetValue("Port", 7443), l => l.UseHttps(certificate)));
        var app = builder.Build();
        var cloud = new Cloud(settings["Email"] ?? "caster@example.test", settings["UpdateVersion"] ?? "99.0.0");
        if (settings["Directory"] is { } directory)
        {
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, "cloud-stub.pem"), certificate.ExportCertificatePem());
            File.WriteAllText(Path.Combine(directory, "update-key.pem"), cloud.UpdateKey.ExportSubjectPublicKeyInfoPem());
        }
        SignIn.Map(app, cloud);
        CloudApi.Map(app, cloud);
        app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("Cloud stand-in: " + string.Join(" ", app.Urls)));
        return app;
    }

    // Made at the first start in a process, so stand-ins started again in it share what a client trusts.
    private static readonly Lazy<X509Certificate2> Made = new(Certificate);

    private static X509Certificate2 Certificate()
    {
        using var key = RSA.Create(2048);
        // A subject of its own per certificate, so a client looking up the issuer by name finds this one.
        var request = new CertificateRequest($"CN=127.0.0.1, O=CloudStub {Guid.NewGuid():N}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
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
