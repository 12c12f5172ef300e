using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using DORVIDEX.Local;
using Microsoft.AspNetCore.Builder;

namespace Dorvidex.Tests.LocalDevices;

/// <summary>A local server started as Program.cs starts it, on a free loopback port with its own data folder.</summary>
internal sealed class LocalServer : IAsyncDisposable
{
    public const string PlayerSteamId = "76561198000000002";
    public readonly string Data = Directory.CreateTempSubdirectory("dorvidex-devices-").FullName;
    public readonly int Port;
    public readonly WebApplication App;
    public readonly HttpClient Http;

    private LocalServer()
    {
        using (var probe = new TcpListener(IPAddress.Loopback, 0)) { probe.Start(); Port = ((IPEndPoint)probe.LocalEndpoint).Port; }
        App = LocalHost.Create([$"--DorvidexLocal:DataDirectory={Data}", $"--DorvidexLocal:Port={Port}"]);
        Http = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{Port}/") };
    }

    public static async Task<LocalServer> StartAsync()
    {
        var server = new LocalServer();
        await server.App.StartAsync();
        return server;
    }

    public string HudToken => JsonDocument.Parse(File.ReadAllText(Path.Combine(Data, "connection.json"))).RootElement.GetProperty("HudToken").GetString()!;
    public string DeckToken => JsonDocument.Parse(File.ReadAllText(Path.Combine(Data, "streamdeck", "connection.json"))).RootElement.GetProperty("token").GetString()!;

    public async Task PostGameAsync()
    {
        var body = """
        {"provider":{"name":"Counter-Strike 2","appid":730,"version":1,"steamid":"76561198000000001","timestamp":1700000000},
         "map":{"mode":"competitive","name":"de_dust2","phase":"live","round":3,"team_ct":{"score":2},"team_t":{"score":1}},
         "round":{"phase":"live"},
         "allplayers":{"STEAM":{"name":"One","observer_slot":1,"team":"CT","state":{"health":100,"armor":100,"helmet":true,"flashed":0,"smoked":0,"burning":0,"money":800,"round_kills":0,"round_killhs":0,"round_totaldmg":0,"equip_value":1000},"position":"1.0, 2.0, 3.0","forward":"1.0, 0.0, 0.0"}}}
        """.Replace("STEAM", PlayerSteamId);
        (await Http.PostAsync("gsi", new StringContent(body, Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
    }

    public async Task<JsonElement> StateAsync()
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "state/v2");
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", HudToken);
        using var response = await Http.SendAsync(request);
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement.Clone();
    }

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
