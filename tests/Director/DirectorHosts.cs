/*
 * Test doubles for the director flow. DirectorCloud starts the cloud stub host on a loopback port,
 * trusts the stub's certificate and points the RALROLIA_* environment variables at it.
 * DirectorGame posts a fixed four-player game state to a Server. HlaeScript reads the address and
 * secret from a generated script, connects over a WebSocket, and acknowledges each command while
 * queueing it for assertions. Disposing the cloud removes the certificate it added before stopping
 * the host.
 */
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Threading.Channels;
using Dorvidex.Tests.LocalServer;
using Microsoft.AspNetCore.Builder;

namespace Dorvidex.Tests.Director;

/// <summary>
/// The director's cloud stand-in on a free loopback port; its certificate is trusted through the
/// user's root store for the test's lifetime, and the RALROLIA_* settings point the code at it.
/// </summary>
internal sealed class DirectorCloud : IAsyncDisposable
{
    private readonly WebApplication app;
    /// <summary>
    /// Assigned in StartAsync at the moment it is added to the root store, so DisposeAsync removes
    /// exactly that certificate.
    /// </summary>
    private X509Certificate2 certificate = null!;
    /// <summary>
    /// Created before the constructor body runs, so the stub's Directory argument already names an
    /// existing folder. StartAsync reads the stub's PEM file from here, and DisposeAsync deletes
    /// the folder with everything in it.
    /// </summary>
    private readonly string folder = Directory.CreateTempSubdirectory("ralrolia-cloud-").FullName;

    private DirectorCloud()
    {
        // Port 0 lets the OS pick a free port, so the real address is only known once the app has
        // started, which is why StartAsync reads it from app.Urls.
        app = RalroliaCloudStubHost.Build(["--RalroliaCloudStub:Port=0", "--RalroliaCloudStub:Directory=" + folder, "--RalroliaCloudStub:Maps=de_inferno"]);
    }

    public static async Task<DirectorCloud> StartAsync()
    {
        var cloud = new DirectorCloud();
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser))
        {
            store.Open(OpenFlags.ReadWrite);
            // The PEM file is read after Build and before StartAsync, so Build must already have
            // written it. It is trusted before the host starts so that HTTPS calls to the stub can
            // validate.
            store.Add(cloud.certificate = X509Certificate2.CreateFromPem(File.ReadAllText(Path.Combine(cloud.folder, "ralrolia-cloud-stub.pem"))));
        }
        await cloud.app.StartAsync();
        var authority = new Uri(cloud.app.Urls.First()).Authority;
        Environment.SetEnvironmentVariable("RALROLIA_CLOUD_API", $"https://{authority}/");
        Environment.SetEnvironmentVariable("RALROLIA_REGIE_URL", $"wss://{authority}/v1/regie");
        Environment.SetEnvironmentVariable("RALROLIA_FILES_HOST", authority);
        // .NET rereads a root store it has already cached every few seconds, so the test waits
        // until the certificate is trusted.
        using var http = new HttpClient();
        // Failed attempts 0 through 39 wait 250 ms and retry, about 10 s in all, and the exception
        // from attempt 40 escapes. Any response counts as trusted whatever its status code,
        // because GetAsync only throws on transport or TLS failures.
        for (var i = 0; ; i++)
            try { await http.GetAsync($"https://{authority}/"); return cloud; }
            catch (HttpRequestException) when (i < 40) { await Task.Delay(250); }
    }

    public async ValueTask DisposeAsync()
    {
        // Removes the certificate StartAsync added, then stops the host and deletes the folder.
        using (var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser)) { store.Open(OpenFlags.ReadWrite); store.Remove(certificate); }
        await app.DisposeAsync();
        Directory.Delete(folder, true);
    }
}

internal static class DirectorGame
{
    /// <summary>
    /// A live de_inferno round of two against two; the T player ...04 has the most kills, and a
    /// planted bomb lies on the A side.
    /// </summary>
    public static async Task PostGameAsync(this Server server, long timestamp, bool planted = false, string phase = "live")
    {
        // The tuple is (slot, team, kills), and the Steam ID is the 16-digit prefix plus the slot
        // digit. Slot 4, for example, is ...04 on T with 2 kills, 200 damage and x position 1200.
        var players = new[] { (1, "CT", 0), (2, "CT", 1), (3, "T", 0), (4, "T", 2) }.ToDictionary(p => "7656119800000000" + p.Item1, p => new
        {
            name = "P" + p.Item1, observer_slot = p.Item1, team = p.Item2, position = $"{p.Item1 * 300}, 200, 0", forward = "1, 0, 0",
            state = new { health = 100, armor = 100, round_kills = p.Item3, round_totaldmg = p.Item3 * 100 },
            weapons = new { weapon_0 = new { name = "weapon_ak47", state = "active", ammo_clip = 30 } },
        });
        // The phase argument only sets round.phase, while map.phase stays "live". With planted
        // false, round.bomb serializes as null and the bomb state is "carried". The watching
        // player is ...01, a CT.
        var body = JsonSerializer.Serialize(new
        {
            provider = new { name = "Counter-Strike 2", appid = 730, version = 1, steamid = "76561198000000009", timestamp },
            map = new { mode = "competitive", name = "de_inferno", phase = "live", round = 4, team_ct = new { score = 2 }, team_t = new { score = 2 } },
            round = new { phase, bomb = planted ? "planted" : null },
            bomb = new { state = planted ? "planted" : "carried", position = "1500, 1500, 0" },
            player = new { steamid = "76561198000000001" }, allplayers = players,
        });
        (await server.PostAsync(body)).EnsureSuccessStatusCode();
    }
}

/// <summary>
/// Stands in for HLAE running the script from HlaeSetup.WriteScript: proves the secret, then
/// answers every command as control.js does (outline colours unsupported, the rest done).
/// </summary>
internal sealed class HlaeScript : IAsyncDisposable
{
    private readonly ClientWebSocket socket = new();
    private readonly Task loop;
    /// <summary>
    /// Holds every command after it has been acknowledged. NextAsync reads from it, so commands
    /// rejected by a filter are consumed and gone.
    /// </summary>
    public readonly Channel<JsonElement> Received = Channel.CreateUnbounded<JsonElement>();

    private HlaeScript(string address, string secret)
    {
        // The receive loop starts at construction and runs until the socket closes or is aborted.
        // Its task is awaited only in DisposeAsync, so failures surface there.
        loop = RunAsync(address, secret);
    }

    public static HlaeScript Connect(string script)
    {
        var text = File.ReadAllText(script);
        // Takes the quoted value of const address or const secret. The pattern accepts either a
        // URL ending in /hlae/control or exactly 64 uppercase hex characters, so a secret of 64
        // 'A's matches. A constant that is not found yields an empty string.
        string Constant(string name) => System.Text.RegularExpressions.Regex.Match(text, $"const {name} = '([^']+/hlae/control|[A-F0-9]{{64}})'").Groups[1].Value;
        return new(Constant("address"), Constant("secret"));
    }

    private async Task RunAsync(string address, string secret)
    {
        await socket.ConnectAsync(new Uri(address), CancellationToken.None);
        // The secret goes out with observe set before anything is read.
        await Send(new { type = "hello", secret, observe = true });
        // Each command must arrive in a single receive of at most 64 KiB, because only
        // result.Count bytes of one receive are parsed as a whole JSON document.
        var buffer = new byte[64 * 1024];
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close) break;
            // Clone detaches the element from its JsonDocument so it stays valid after being
            // queued.
            var message = JsonDocument.Parse(buffer.AsMemory(0, result.Count)).RootElement.Clone();
            var type = message.GetProperty("type").GetString();
            // Every command gets done with its own id, and ok is true only for the types exec and
            // observe, so any other type reports failure. The answer is sent before the command is
            // queued.
            await Send(new { type = "done", id = message.GetProperty("id").GetInt64(), ok = type is "exec" or "observe" });
            await Received.Writer.WriteAsync(message);
        }
    }

    private Task Send(object message) => socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>The next command matching the filter, within the time given.</summary>
    public async Task<JsonElement> NextAsync(Func<JsonElement, bool> match, Func<Task>? meanwhile = null)
    {
        // The 20 s budget covers the whole call, including commands the filter skips; when it runs
        // out, ReadAsync throws OperationCanceledException.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        while (true)
        {
            var next = Received.Reader.ReadAsync(timeout.Token).AsTask();
            // While no command has arrived, meanwhile runs and then the loop waits up to 250 ms
            // before checking again. Without meanwhile, the loop simply awaits the read.
            while (!next.IsCompleted && meanwhile is not null) { await meanwhile(); await Task.WhenAny(next, Task.Delay(250)); }
            if (match(await next)) return await next;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Abort makes the pending ReceiveAsync throw, and that exception is swallowed below so
        // disposal completes.
        socket.Abort();
        try { await loop; } catch (Exception e) when (e is WebSocketException or OperationCanceledException) { }
        socket.Dispose();
    }
}
