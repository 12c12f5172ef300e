/*
 * Tests the HLAE radar WebSocket. Frames sent on hlae/radar after a game has been posted appear
 * under game.radar in the live state, and the endpoint admits only one WebSocket client at a time.
 */
using System.Net;
using System.Text.Json;
using Dorvidex.Tests.LocalServer;
using Xunit;

namespace Dorvidex.Tests.LocalDevices;

public sealed class RadarEndpointTests
{
    /// <summary>
    /// Serialises one radar frame with a single player; the sequence, the player id and the map can
    /// vary.
    /// </summary>
    private static string Frame(long sequence, string steamId = Server.CtPlayer, string map = "de_dust2") => JsonSerializer.Serialize(new
    {
        epoch = 1, sequence, gameTimeSeconds = 12.5, map,
        players = new[] { new { steamId, pawnHandle = 5, position = new { x = 10, y = 20, z = 30 }, forward = new { x = 1, y = 0, z = 0 }, health = 90 } }
    });

    [Fact]
    public async Task RadarFramesReachTheLiveStateOfThePostedGame()
    {
        await using var server = await Server.StartAsync();
        // A game is posted first so the frame has a live game to reach.
        await server.PostAsync(Server.Game());
        using var radar = await server.ConnectAsync("hlae/radar");
        await Server.SendAsync(radar, Frame(1));
        JsonElement players = default;
        // players is assigned inside the lambda, so the array from the successful check can be
        // inspected after the wait.
        await HlaeControlTests.WaitAsync(async () =>
            (await server.StateAsync()).GetProperty("game").GetProperty("radar") is { ValueKind: JsonValueKind.Object } state && (players = state.GetProperty("players")).GetArrayLength() == 1);
        Assert.Equal(Server.CtPlayer, players[0].GetProperty("steamId").GetString());
        Assert.Equal(20, players[0].GetProperty("position").GetProperty("y").GetDouble());
    }

    [Fact]
    public async Task RadarTakesOneWebSocketConnectionAtATime()
    {
        await using var server = await Server.StartAsync();
        // A plain GET without a WebSocket upgrade is rejected with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await server.Http.GetAsync("hlae/radar")).StatusCode);
        using var first = await server.ConnectAsync("hlae/radar");
        // While the first socket is open, a second handshake fails and the 409 status appears in
        // the exception message.
        var second = await Assert.ThrowsAsync<System.Net.WebSockets.WebSocketException>(() => server.ConnectAsync("hlae/radar"));
        Assert.Contains("409", second.Message);
    }
}
