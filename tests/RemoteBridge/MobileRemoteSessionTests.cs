/*
 * Starts a real MobileRemoteSession on loopback for each test and disposes of it with its folder
 * afterwards. Every forwarded request ends upstream at a closed port, so 502 shows a request
 * passed, while the bridge's own refusals keep their status. The static helpers read the pairing
 * JSON, build a client that pins the pairing's certificate, and send sized JSON bodies;
 * RemoteBridgeJobTests reuses them.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Dorvidex.RemoteBridge;

namespace Dorvidex.Tests.RemoteBridge;

/// <summary>
/// Rules of the bridge that need no local server: its connection file points at a closed port,
/// so a request that passes the bridge's checks ends as 502 there.
/// </summary>
public sealed class MobileRemoteSessionTests : IAsyncLifetime
{
    /// <summary>
    /// A 32-character hex id, the form the forwarder accepts in hud-web paths.
    /// </summary>
    const string Id = "0123456789abcdef0123456789abcdef";
    readonly string folder = Directory.CreateTempSubdirectory().FullName;
    MobileRemoteSession session = null!;
    int port;
    string Connection => Path.Combine(folder, "connection.json");

    public async Task InitializeAsync()
    {
        // The upstream port comes from FreePort and is released at once, so nothing is listening
        // there when requests are forwarded.
        File.WriteAllText(Connection, JsonSerializer.Serialize(new { version = 1, baseUrl = $"http://127.0.0.1:{FreePort()}", token = new string('a', 64) }));
        session = new MobileRemoteSession(Path.Combine(folder, "identity"));
        port = FreePort();
        Assert.Equal(MobileRemoteStartStatus.Started, (await session.StartAsync("127.0.0.1", Connection, port)).Status);
    }

    public async Task DisposeAsync()
    {
        await session.DisposeAsync();
        Directory.Delete(folder, true);
    }

    /// <summary>
    /// Binding port 0 lets the OS choose a free port. The listener stops immediately, so the port
    /// is likely, not certain, to stay free.
    /// </summary>
    internal static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
        finally { listener.Stop(); }
    }

    /// <summary>
    /// The fallback JSON holds the token, port and certificateSha256 fields that the tests read.
    /// </summary>
    internal static JsonElement Pairing(MobileRemoteSession session) => JsonDocument.Parse(session.Pairing!.FallbackJson!).RootElement;

    /// <summary>Trusts only the certificate that the pairing pins, as the app does.</summary>
    internal static HttpClient Client(MobileRemoteSession session, string? token)
    {
        // Convert.ToHexString gives uppercase hex, and the comparison is exact, so the pin must
        // match that form.
        var pin = Pairing(session).GetProperty("certificateSha256").GetString();
        var client = new HttpClient(new HttpClientHandler
        {
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) =>
                Convert.ToHexString(certificate!.GetCertHash(System.Security.Cryptography.HashAlgorithmName.SHA256)) == pin
        }) { BaseAddress = session.BaseUrl };
        // TryAddWithoutValidation lets header values such as a lower-case "bearer" reach the
        // bridge unchanged.
        if (token is not null) client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", token);
        return client;
    }

    /// <summary>
    /// A bodyBytes of -1 sends no content at all.
    /// </summary>
    internal static async Task<HttpStatusCode> Send(HttpClient client, string method, string path, int bodyBytes = -1, string type = "application/json")
    {
        using var request = new HttpRequestMessage(new HttpMethod(method), path);
        // The wrapper {"a":""} takes 8 bytes, so from 8 upward the body is exactly bodyBytes long.
        // For example, 16*1024+1 gives 16385 bytes. Smaller sizes, 0 included, still send the
        // 8-byte wrapper.
        if (bodyBytes >= 0) request.Content = new ByteArrayContent(Encoding.ASCII.GetBytes("{\"a\":\"" + new string('x', Math.Max(0, bodyBytes - 8)) + "\"}"))
        { Headers = { ContentType = new(type) } };
        using var response = await client.SendAsync(request);
        return response.StatusCode;
    }

    /// <summary>
    /// Only the exact Bearer scheme with the exact token reaches upstream and gets 502. A missing
    /// header, an extra character, a lower-case scheme or Basic all stop at 401.
    /// </summary>
    [Theory]
    [InlineData("Bearer {0}", HttpStatusCode.BadGateway)]
    [InlineData(null, HttpStatusCode.Unauthorized)]
    [InlineData("Bearer {0}0", HttpStatusCode.Unauthorized)]
    [InlineData("bearer {0}", HttpStatusCode.Unauthorized)]
    [InlineData("Basic {0}", HttpStatusCode.Unauthorized)]
    public async Task OnlyTheRemoteTokenPasses(string? header, HttpStatusCode expected)
    {
        var token = Pairing(session).GetProperty("token").GetString();
        using var client = Client(session, header is null ? null : string.Format(header, token));
        Assert.Equal(expected, await Send(client, "GET", "/integrations/streamdeck/state"));
    }

    [Fact]
    public async Task RotationRevokesTheOldTokenAndStopRevokesAll()
    {
        var old = session.Pairing!;
        var oldToken = "Bearer " + Pairing(session).GetProperty("token").GetString();
        // Rotation invalidates the old pairing object and clears its fallback JSON.
        Assert.Equal(MobileRemoteStartStatus.PairingRotated, (await session.RotatePairingAsync()).Status);
        Assert.False(old.IsValid);
        Assert.Null(old.FallbackJson);
        using var before = Client(session, oldToken);
        using var after = Client(session, "Bearer " + Pairing(session).GetProperty("token").GetString());
        Assert.Equal(HttpStatusCode.Unauthorized, await Send(before, "GET", "/integrations/streamdeck/state"));
        Assert.Equal(HttpStatusCode.BadGateway, await Send(after, "GET", "/integrations/streamdeck/state"));
        var current = session.Pairing!;
        // After Stop the listener is gone, so even the current token gets a connection failure
        // rather than a status code.
        await session.StopAsync();
        Assert.False(current.IsValid);
        await Assert.ThrowsAsync<HttpRequestException>(() => Send(after, "GET", "/integrations/streamdeck/state"));
    }

    /// <summary>
    /// Allowed are png media names and hud-web content under hud-live/v3 for a well-formed id.
    /// Refused with 404 are svg media, an unknown map, a malformed preview id, other hud-web
    /// content, an access_token query, the observer-map prefix with HUD content, and paths outside
    /// the integration. A POST to state gets 405.
    /// </summary>
    [Theory]
    [InlineData("GET", "/integrations/streamdeck/media/logo_1.png", -1, HttpStatusCode.BadGateway)]
    [InlineData("GET", "/integrations/streamdeck/media/logo.svg", -1, HttpStatusCode.NotFound)]
    [InlineData("GET", "/integrations/streamdeck/map-art/de_unknown/logo", -1, HttpStatusCode.NotFound)]
    [InlineData("GET", "/integrations/streamdeck/hud-preview/ABC/frame", -1, HttpStatusCode.NotFound)]
    [InlineData("GET", "/integrations/streamdeck/hud-web/" + Id + "/content/hud-live/v3", -1, HttpStatusCode.BadGateway)]
    [InlineData("GET", "/integrations/streamdeck/hud-web/" + Id + "/content/health", -1, HttpStatusCode.NotFound)]
    [InlineData("GET", "/integrations/streamdeck/hud-web/" + Id + "/content/hud-live/v3?access_token=x", -1, HttpStatusCode.NotFound)]
    [InlineData("GET", "/integrations/streamdeck/observer-map/" + Id + "/content/hud-live/v3", -1, HttpStatusCode.NotFound)]
    [InlineData("GET", "/health", -1, HttpStatusCode.NotFound)]
    [InlineData("POST", "/integrations/streamdeck/state", 0, HttpStatusCode.MethodNotAllowed)]
    public async Task ForwarderAllowsOnlyItsPaths(string method, string path, int body, HttpStatusCode expected)
    {
        using var client = Client(session, "Bearer " + Pairing(session).GetProperty("token").GetString());
        Assert.Equal(expected, await Send(client, method, path, body));
    }

    /// <summary>
    /// One byte over 16 KiB to hud-preview/open and one byte over 64 KiB to hud-web content are too
    /// large, while exactly 64 KiB passes. A heartbeat refuses even the 8-byte minimum, and a
    /// command sent as text/plain gets 415.
    /// </summary>
    [Theory]
    [InlineData("/integrations/streamdeck/hud-preview/open", 16 * 1024 + 1, "application/json", HttpStatusCode.RequestEntityTooLarge)]
    [InlineData("/integrations/streamdeck/hud-web/" + Id + "/content/hud-live/v3", 64 * 1024 + 1, "application/json", HttpStatusCode.RequestEntityTooLarge)]
    [InlineData("/integrations/streamdeck/hud-web/" + Id + "/content/hud-live/v3", 64 * 1024, "application/json", HttpStatusCode.BadGateway)]
    [InlineData("/integrations/streamdeck/hud-web/" + Id + "/heartbeat", 1, "application/json", HttpStatusCode.RequestEntityTooLarge)]
    [InlineData("/integrations/streamdeck/command", 10, "text/plain", HttpStatusCode.UnsupportedMediaType)]
    public async Task ForwarderHoldsBodiesToTheirLimits(string path, int body, string type, HttpStatusCode expected)
    {
        using var client = Client(session, "Bearer " + Pairing(session).GetProperty("token").GetString());
        Assert.Equal(expected, await Send(client, "POST", path, body, type));
    }

    /// <summary>
    /// Non-loopback IPv4 and the IPv6 loopback are refused as addresses. Ports -1 and 65536 are
    /// invalid, and the port held by the running session is unavailable.
    /// </summary>
    [Theory]
    [InlineData("not-an-address", 0, MobileRemoteStartStatus.InvalidAddress)]
    [InlineData("8.8.8.8", 0, MobileRemoteStartStatus.InvalidAddress)]
    [InlineData("::1", 0, MobileRemoteStartStatus.InvalidAddress)]
    [InlineData("127.0.0.1", -1, MobileRemoteStartStatus.InvalidPort)]
    [InlineData("127.0.0.1", 65536, MobileRemoteStartStatus.InvalidPort)]
    [InlineData("127.0.0.1", 1, MobileRemoteStartStatus.ListenUnavailable)]
    public async Task StartRefusesABadAddressOrPort(string address, int requested, MobileRemoteStartStatus expected)
    {
        // Shares the identity folder with the running session, but must fail before listening and
        // stay Stopped.
        await using var other = new MobileRemoteSession(Path.Combine(folder, "identity"));
        // 0 asks for a free port, 1 for the one the running session holds.
        var result = await other.StartAsync(address, Connection, requested switch { 0 => FreePort(), 1 => port, _ => requested });
        Assert.Equal(expected, result.Status);
        Assert.Equal(MobileRemoteSessionStatus.Stopped, other.Status);
    }

    [Fact]
    public async Task StoredIdentityIsReusedAndAnUnreadableOneNeedsARotation()
    {
        var token = Pairing(session).GetProperty("token").GetString();
        // Restarting from the stored identity must give back the same token.
        await session.StopAsync();
        Assert.Equal(MobileRemoteStartStatus.Started, (await session.StartAsync("127.0.0.1", Connection, port)).Status);
        Assert.Equal(token, Pairing(session).GetProperty("token").GetString());
        await session.StopAsync();
        // Text written over identity.bin makes it unreadable, so start refuses. A rotation then
        // creates a new identity, and the next start reports PairingRotated with a new token.
        File.WriteAllText(Path.Combine(folder, "identity", "identity.bin"), "broken");
        Assert.Equal(MobileRemoteStartStatus.PersistedSecretUnreadable, (await session.StartAsync("127.0.0.1", Connection, port)).Status);
        Assert.True((await session.RotatePairingAsync()).Success);
        Assert.Equal(MobileRemoteStartStatus.PairingRotated, (await session.StartAsync("127.0.0.1", Connection, port)).Status);
        Assert.NotEqual(token, Pairing(session).GetProperty("token").GetString());
    }
}
