// Stands in for the camera director's cloud (ralrolia): starts the in-memory account and device
// link (Account.cs), the bundle and key routes (Bundles.cs) and the live director socket
// (Regie.cs) over HTTPS/WSS on 127.0.0.1 with a certificate made at each start.
using System.Net;

await RalroliaCloudStubHost.Build(args).RunAsync();

public static class RalroliaCloudStubHost
{
    /// <summary>
    /// Settings: RalroliaCloudStub:Port (0 picks a free port), RalroliaCloudStub:Directory
    /// (receives ralrolia-cloud-stub.pem, the certificate a client trusts), RalroliaCloudStub:Maps
    /// (comma-separated maps the bundles cover).
    /// </summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateSlimBuilder(args);
        var settings = builder.Configuration.GetSection("RalroliaCloudStub");
        var certificate = StubCertificate.Make("RalroliaCloudStub");
        builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, settings.GetValue("Port", 7445), l => l.UseHttps(certificate)));
        var app = builder.Build();
        if (settings["Directory"] is { } directory)
        {
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, "ralrolia-cloud-stub.pem"), certificate.ExportCertificatePem() + "\n");
        }
        var account = new Account();
        var maps = (settings["Maps"] ?? "de_ancient,de_anubis,de_dust2,de_inferno,de_mirage,de_nuke,de_overpass,de_train,de_vertigo")
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var bundles = new Bundles(maps);
        app.UseWebSockets();
        account.Map(app);
        bundles.Map(app, account);
        Regie.Map(app, account, bundles);
        app.Lifetime.ApplicationStarted.Register(() => Console.WriteLine("Ralrolia cloud stand-in: " + string.Join(" ", app.Urls)));
        return app;
    }
}
