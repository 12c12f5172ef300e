using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using DORVIDEX.Contracts;
using DORVIDEX.Local;
using DORVIDEX.Maui;
using CloudStub;
using DORVIDEX.Maui.Cloud;
using Microsoft.AspNetCore.Builder;

namespace Dorvidex.Tests.Cloud;

/// <summary>
/// The cloud stand-in started in-process on a free 127.0.0.1 port, with the program pointed at it
/// as a run is: DORVIDEX_CLOUD_ISSUER/API, DORVIDEX_PLAYERCAM_HOST, the update feed and key, and its certificate trusted
/// for this user (the client's checks stay as they are).
/// </summary>
internal sealed class CloudStand : IAsyncDisposable
{
    public readonly string Data = Directory.CreateTempSubdirectory("dorvidex-cloud-").FullName;
    public WebApplication Stub = null!;
    public HttpClient Http = null!;
    private static bool trusted;

    static CloudStand()
    {
        // The user's browser during sign-in: it follows the redirects to the loopback callback.
        var folder = Directory.CreateTempSubdirectory("dorvidex-browser-").FullName;
        var browser = Path.Combine(folder, "xdg-open");
        File.WriteAllText(browser, "#!/bin/sh\nexec curl -sfL --cacert \"$DORVIDEX_STUB_CERT\" -o /dev/null \"$1\"\n");
        File.SetUnixFileMode(browser, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
    }

    public static async Task<CloudStand> StartAsync(string updateVersion = "99.0.0")
    {
        var stand = new CloudStand();
        stand.Stub = CloudStubHost.Build(["--CloudStub:Port=0", "--CloudStub:Directory=" + stand.Data, "--CloudStub:UpdateVersion=" + updateVersion, "--Logging:LogLevel:Default=Warning"]);
        await stand.Stub.StartAsync();
        var address = stand.Stub.Urls.Single();
        var pem = Path.Combine(stand.Data, "cloud-stub.pem");
        await TrustAsync(X509Certificate2.CreateFromPem(File.ReadAllText(pem)), address);
        Environment.SetEnvironmentVariable("DORVIDEX_STUB_CERT", pem);
        Environment.SetEnvironmentVariable("DORVIDEX_CLOUD_ISSUER", address);
        Environment.SetEnvironmentVariable("DORVIDEX_CLOUD_API", address + "/");
        Environment.SetEnvironmentVariable("DORVIDEX_PLAYERCAM_HOST", "127.0.0.1");
        Environment.SetEnvironmentVariable("DORVIDEX_UPDATE_FEED", address + "/api/v1/updates/");
        Environment.SetEnvironmentVariable("DORVIDEX_UPDATE_KEY", File.ReadAllText(Path.Combine(stand.Data, "update-key.pem")));
        stand.Http = new HttpClient { BaseAddress = new Uri(address + "/") };
        return stand;
    }

    public async Task<CloudSession> SignInAsync()
    {
        var session = new CloudSession();
        await session.Login(CancellationToken.None);
        return session;
    }

    /// <summary>One computer's cloud services, built as MauiProgram registers them, on its own data folder.</summary>
    public async Task<Desk> DeskAsync(string computer = "desk", IPlayercamBrowserTransport? cameras = null)
    {
        var data = Path.Combine(Data, computer);
        var session = await SignInAsync();
        var library = new CastLibraryStore(data);
        var runtime = new LocalRuntime([$"--DorvidexLocal:DataDirectory={data}", $"--DorvidexLocal:Port={FreePort()}"], library, browserCameraTransport: cameras);
        var overlay = new DesktopOverlay(runtime);
        var huds = new CloudHudAccess(session, runtime, overlay, data);
        var preferences = new UserPreferenceSync(session, runtime, data);
        return new(data, session, library, runtime, huds, preferences,
            new WorkspaceSync(session, library, new StartupConfigStore(data), runtime, overlay, huds, preferences, data, periodic: false));
    }

    /// <summary>
    /// Trusts the stand-in's certificate (one per process) for this user until the run ends, and
    /// waits until the system sees it: it rereads the store some seconds after any change to it.
    /// </summary>
    private static async Task TrustAsync(X509Certificate2 certificate, string address)
    {
        if (!trusted)
        {
            trusted = true;
            using (var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser)) { root.Open(OpenFlags.ReadWrite); root.Add(certificate); }
            AppDomain.CurrentDomain.ProcessExit += (_, _) =>
            {
                using var root = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
                root.Open(OpenFlags.ReadWrite);
                root.Remove(certificate);
            };
        }
        using var probe = new HttpClient();
        for (var attempt = 0; ; attempt++)
            try { (await probe.GetAsync(address + "/.well-known/jwks")).EnsureSuccessStatusCode(); return; }
            catch (HttpRequestException) when (attempt < 60) { await Task.Delay(250); }
    }

    private static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    public ValueTask DisposeAsync() => Stub.DisposeAsync();
}

internal sealed record Desk(string Data, CloudSession Session, CastLibraryStore Library, LocalRuntime Runtime, CloudHudAccess Huds,
    UserPreferenceSync Preferences, WorkspaceSync Sync) : IAsyncDisposable
{
    public CloudWorkspace Workspace(bool personal) => Session.Workspaces.Single(w => w.Personal == personal);
    public ValueTask DisposeAsync() { Sync.Dispose(); return Runtime.DisposeAsync(); }
}

/// <summary>Keeps every report at once, where Progress would post them later.</summary>
internal sealed class Reports<T> : IProgress<T>
{
    public readonly List<T> Items = [];
    public void Report(T value) { lock (Items) Items.Add(value); }
}
