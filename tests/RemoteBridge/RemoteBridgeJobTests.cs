/*
 * Runs LocalRuntime with its real local server and starts the mobile remote beside it on loopback.
 * Tests then talk to the bridge as the app would, using the pinned certificate and the pairing
 * token from the shared helpers. One test follows the pairing through rotation and stop. Another
 * checks that authenticated requests reach the local server's state, command, media, map-art, HUD
 * and observer-map routes. The last checks exporting the fallback pairing file.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using DORVIDEX.Local;
using DORVIDEX.Maui;
using Dorvidex.RemoteBridge;
using static Dorvidex.Tests.RemoteBridge.MobileRemoteSessionTests;

namespace Dorvidex.Tests.RemoteBridge;

/// <summary>
/// The mobile remote as LocalRuntime starts it beside its local server, on loopback
/// (DORVIDEX_REMOTE_LOOPBACK=1).
/// </summary>
public sealed class RemoteBridgeJobTests : IAsyncLifetime
{
    readonly string data = Directory.CreateTempSubdirectory("dorvidex-remote-").FullName;
    CastLibraryStore library = null!;
    LocalRuntime runtime = null!;
    int port;
    MobileRemoteSession Session => runtime.MobileRemote!;
    string Token => "Bearer " + Pairing(Session).GetProperty("token").GetString();

    public async Task InitializeAsync()
    {
        // Set before the runtime is built, since the summary above ties loopback mode to this
        // variable.
        Environment.SetEnvironmentVariable("DORVIDEX_REMOTE_LOOPBACK", "1");
        library = new CastLibraryStore(data);
        runtime = new LocalRuntime([$"--DorvidexLocal:DataDirectory={data}", $"--DorvidexLocal:Port={FreePort()}"], library);
        await runtime.StartAsync();
        // The remote gets its own free port, kept in port for the URL and pairing checks.
        Assert.True(await runtime.StartMobileRemoteAsync("127.0.0.1", port: port = FreePort()));
    }

    public async Task DisposeAsync()
    {
        await runtime.DisposeAsync();
        Directory.Delete(data, true);
    }

    [Fact]
    public async Task StartsWithAFreshIdentityRotatesAndStops()
    {
        var first = runtime.CurrentMobilePairing!;
        // The bridge serves HTTPS on the requested port, and the pairing advertises that same
        // port.
        Assert.Equal($"https://127.0.0.1:{port}/", Session.BaseUrl!.ToString());
        Assert.Equal(port, Pairing(Session).GetProperty("port").GetInt32());
        // Starting leaves identity files under mobile-remote and saves the chosen address as a
        // preference.
        Assert.NotEmpty(Directory.GetFiles(Path.Combine(data, "mobile-remote")));
        Assert.Equal("127.0.0.1", MobileRemotePreferencesStore.Load(data).Address);

        // Restarting from the saved preferences with rotatePairing replaces the pairing and
        // invalidates the earlier one.
        Assert.True(await runtime.StartMobileRemoteAsync(runtime.MobileRemotePreferences, rotatePairing: true));
        Assert.False(first.IsValid);
        Assert.True(runtime.CurrentMobilePairing!.IsValid);

        await runtime.StopMobileRemoteAsync();
        // Stopping clears the current pairing and leaves the session Stopped.
        Assert.Null(runtime.CurrentMobilePairing);
        Assert.Equal(MobileRemoteSessionStatus.Stopped, Session.Status);
    }

    [Fact]
    public async Task RemoteTokenReachesTheLocalServerThroughTheBridge()
    {
        // A 64-character media name and a map-art file give the local server files to serve; only
        // the png content type is checked.
        var media = new string('a', 64) + ".png";
        Directory.CreateDirectory(Path.Combine(library.DataDirectory, "cast-media"));
        File.WriteAllBytes(Path.Combine(library.DataDirectory, "cast-media", media), [0x89, 0x50, 0x4E, 0x47]);
        var art = Path.Combine(AppContext.BaseDirectory, "wwwroot", "map-art", "de_train.png");
        Directory.CreateDirectory(Path.GetDirectoryName(art)!);
        File.WriteAllBytes(art, [0x89, 0x50, 0x4E, 0x47]);
        using var remote = Client(Session, Token);

        var state = JsonDocument.Parse(await remote.GetStringAsync("integrations/streamdeck/state")).RootElement;
        // The instance and workspace from the state response identify the local instance in each
        // later request.
        var context = new { instanceId = state.GetProperty("instance").GetString(), workspaceId = state.GetProperty("workspace").GetString() };
        using var command = await remote.PostAsJsonAsync("integrations/streamdeck/command", new { id = Guid.NewGuid(), type = "ralrolia.stop", context.instanceId, context.workspaceId });
        Assert.True((await command.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("ok").GetBoolean());
        Assert.Equal("image/png", (await remote.GetAsync("integrations/streamdeck/media/" + media)).Content.Headers.ContentType!.MediaType);
        Assert.Equal("image/png", (await remote.GetAsync("integrations/streamdeck/map-art/de_train/background")).Content.Headers.ContentType!.MediaType);
        // The local server's own refusal of a HUD that is not installed comes back through the bridge.
        var hud = new { context.instanceId, context.workspaceId, hudId = "missing", version = "1.0.0", route = "" };
        Assert.Equal(HttpStatusCode.Conflict, (await remote.PostAsJsonAsync("integrations/streamdeck/hud-preview/open", hud)).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await remote.PostAsJsonAsync("integrations/streamdeck/hud-web/open", hud)).StatusCode);
        // Opening an observer map returns an id whose heartbeat and content paths the bridge
        // forwards.
        using var observer = await remote.PostAsJsonAsync("integrations/streamdeck/observer-map/open", context);
        var id = (await observer.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>()).GetProperty("id").GetString();
        Assert.Equal(HttpStatusCode.NoContent, (await remote.PostAsync($"integrations/streamdeck/observer-map/{id}/heartbeat", null)).StatusCode);
        var page = await remote.GetStringAsync($"integrations/streamdeck/observer-map/{id}/content/observer-map/");
        // The first src attribute in the page is fetched under the same content prefix, so the
        // asset the page refers to must also pass the bridge.
        Assert.Equal(HttpStatusCode.OK, await Send(remote, "GET", $"/integrations/streamdeck/observer-map/{id}/content" + page.Split("src=\"")[1].Split('"')[0]));

        using var anonymous = Client(Session, null);
        Assert.Equal(HttpStatusCode.Unauthorized, await Send(anonymous, "GET", "/integrations/streamdeck/state"));
        var old = Token;
        // After a rotation the old token gets 401 even though the bridge keeps running.
        Assert.True(await runtime.StartMobileRemoteAsync(runtime.MobileRemotePreferences, rotatePairing: true));
        using var revoked = Client(Session, old);
        Assert.Equal(HttpStatusCode.Unauthorized, await Send(revoked, "GET", "/integrations/streamdeck/state"));
    }

    [Fact]
    public async Task ExportsTheFallbackPairingFile()
    {
        var file = Path.Combine(data, "pairing.json");
        // Export writes the fallback JSON of the given pairing, and its token must equal the live
        // pairing's token.
        Assert.Equal(MobileRemoteExportStatus.Saved, await Session.ExportFallbackAsync(file, runtime.CurrentMobilePairing!));
        Assert.Equal(Pairing(Session).GetProperty("token").GetString(), JsonDocument.Parse(File.ReadAllText(file)).RootElement.GetProperty("token").GetString());
        // A path over the streamdeck connection file and a path containing a NUL character are
        // both refused as invalid.
        Assert.Equal(MobileRemoteExportStatus.InvalidPath, await Session.ExportFallbackAsync(Path.Combine(data, "streamdeck", "connection.json")));
        Assert.Equal(MobileRemoteExportStatus.InvalidPath, await Session.ExportFallbackAsync("bad\0path"));

        await runtime.StopMobileRemoteAsync();
        // Stopping the remote deletes the exported pairing file.
        Assert.False(File.Exists(file));
    }
}
