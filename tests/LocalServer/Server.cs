using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using DORVIDEX.Local;
using Microsoft.AspNetCore.Builder;

namespace Dorvidex.Tests.LocalServer;

/// <summary>The local server as Program.cs starts it, on a free loopback port with its own temp data folder.</summary>
internal sealed class Server : IAsyncDisposable
{
    public const string CtPlayer = "76561198000000011", TPlayer = "76561198000000022";
    public readonly string Data = Directory.CreateTempSubdirectory("dorvidex-local-").FullName;
    public readonly int Port;
    public readonly WebApplication App;
    public readonly HttpClient Http;

    private Server(Action<string>? seed, string[] settings, TimeProvider? clock = null, INetworkCameraCapture? networkCamera = null)
    {
        using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); Port = ((IPEndPoint)probe.LocalEndpoint).Port; }
        seed?.Invoke(Data);
        App = LocalHost.Create([$"--DorvidexLocal:DataDirectory={Data}", $"--DorvidexLocal:Port={Port}", .. settings], clock: clock, networkCameraCapture: networkCamera);
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}/") };
    }

    /// <summary>A workspace whose active match has the two players of <see cref="Game"/>.</summary>
    public static void SeedActiveMatch(string data)
    {
        var library = CastLibraryStore.Defaults();
        library.Teams.AddRange([new CastTeam { Id = "a", Name = "Alpha" }, new CastTeam { Id = "b", Name = "Beta" }]);
        library.Players.AddRange([new CastPlayer { SteamId = CtPlayer, Name = "CtOne", TeamId = "a" }, new CastPlayer { SteamId = TPlayer, Name = "TOne", TeamId = "b" }]);
        library.Matches.Add(new CastMatch { Id = "m", Name = "Alpha – Beta", TeamA = "a", TeamB = "b" });
        library.ActiveMatchId = "m";
        new CastLibraryStore(data).Save(library);
    }

    public static Task<Server> StartAsync(Action<string>? seed = null, params string[] settings) => Started(new Server(seed, settings));

    /// <summary>The server with its clock (and the session and freshness timeouts that read it) under the test's control.</summary>
    public static Task<Server> StartWithClockAsync(TimeProvider clock) => Started(new Server(null, [], clock));

    /// <summary>The server with the active match seeded and network cameras opened through the given capture.</summary>
    public static Task<Server> StartWithNetworkCameraAsync(INetworkCameraCapture capture) => Started(new Server(SeedActiveMatch, [], null, capture));

    private static async Task<Server> Started(Server server)
    {
        await server.App.StartAsync();
        return server;
    }

    public string Token => JsonDocument.Parse(File.ReadAllText(Path.Combine(Data, "connection.json"))).RootElement.GetProperty("HudToken").GetString()!;
    public string DeckToken => JsonDocument.Parse(File.ReadAllText(Path.Combine(Data, "streamdeck", "connection.json"))).RootElement.GetProperty("token").GetString()!;

    /// <summary>A CS2 game-state body: one player per side, the given round, source time and team names.</summary>
    public static string Game(int round = 3, long timestamp = 1700000000, string ct = "Alpha", string t = "Beta") => $$"""
        {"provider": {"name": "Counter-Strike 2", "appid": 730, "version": 14000, "steamid": "76561198000000001", "timestamp": {{timestamp}} },
         "map": {"mode": "competitive", "name": "de_dust2", "phase": "live", "round": {{round - 1}}, "team_ct": {"name": "{{ct}}", "score": 2}, "team_t": {"name": "{{t}}", "score": 1} },
         "round": {"phase": "live"},
         "allplayers": {
          "{{CtPlayer}}": {"name": "CtOne", "observer_slot": 0, "team": "CT", "state": {"health": 100, "armor": 50, "money": 800} },
          "{{TPlayer}}": {"name": "TOne", "observer_slot": 5, "team": "T", "state": {"health": 73, "armor": 0, "money": 1500} } } }
        """;

    public Task<HttpResponseMessage> PostAsync(string body) =>
        Http.PostAsync("gsi", new StringContent(body, Encoding.UTF8, "application/json"));

    public Task<HttpResponseMessage> GetAsync(string path, bool token = true)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        if (token) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        return Http.SendAsync(request);
    }

    public async Task<JsonElement> StateAsync() =>
        JsonDocument.Parse(await (await GetAsync("state/v2")).EnsureSuccessStatusCode().Content.ReadAsStringAsync()).RootElement.Clone();

    public async Task<ClientWebSocket> ConnectAsync(string path)
    {
        var socket = new ClientWebSocket();
        await socket.ConnectAsync(new Uri($"ws://127.0.0.1:{Port}/{path}"), CancellationToken.None);
        return socket;
    }

    public static Task SendAsync(WebSocket socket, string text) =>
        socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);

    /// <summary>The next text message, or null when the server closes.</summary>
    public static async Task<string?> ReceiveAsync(WebSocket socket)
    {
        var buffer = new byte[64 * 1024];
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var result = await socket.ReceiveAsync(buffer, timeout.Token);
        return result.MessageType == WebSocketMessageType.Close ? null : Encoding.UTF8.GetString(buffer, 0, result.Count);
    }

    public async ValueTask DisposeAsync()
    {
        Http.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
        try { Directory.Delete(Data, true); } catch (IOException) { }
    }
}
