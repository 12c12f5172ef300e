// Stands in for the product's cloud host: the in-memory sign-in service (SignIn.cs) and cloud API
// (CloudApi.cs) over HTTPS on 127.0.0.1 with a certificate made at start.
using System.Net;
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
            File.WriteAllText(Path.Combine(directory, "cloud-stub.pem"), certificate.ExportCertificatePem() + "\n");
            File.WriteAllText(Path.Combine(directory, "update-key.pem"), cloud.UpdateKey.ExportSubjectPublicKeyInfoPem());
        }
        SignIn.Map(app, cloud);
        CloudApi.Map(app, cloud);
        app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("Cloud stand-in: " + string.Join(" ", app.Urls)));
        return app;
    }

    // Made at the first start in a process, so stand-ins started again in it share what a client trusts.
    private static readonly Lazy<X509Certificate2> Made = new(() => StubCertificate.Make("CloudStub"));
}
