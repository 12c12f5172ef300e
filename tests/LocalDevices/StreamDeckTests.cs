using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Xunit;

namespace Dorvidex.Tests.LocalDevices;

public sealed class StreamDeckTests
{
    private static HttpRequestMessage Request(HttpMethod method, string path, string? token, string? body = null)
    {
        var request = new HttpRequestMessage(method, path);
        if (token is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body is not null) request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        return request;
    }

    [Fact]
    public async Task StateAnswersWithTheDeckTokenOnly()
    {
        await using var server = await LocalServer.StartAsync();
        await server.PostGameAsync();
        using var state = await server.Http.SendAsync(Request(HttpMethod.Get, "integrations/streamdeck/state", server.DeckToken));
        Assert.Equal(HttpStatusCode.OK, state.StatusCode);
        var root = JsonDocument.Parse(await state.Content.ReadAsStringAsync()).RootElement;
        Assert.False(string.IsNullOrEmpty(root.GetProperty("instance").GetString()));
        Assert.False(string.IsNullOrEmpty(root.GetProperty("workspace").GetString()));

        foreach (var token in new[] { null, server.HudToken, server.DeckToken.ToLowerInvariant() })
            Assert.Equal(HttpStatusCode.Unauthorized, (await server.Http.SendAsync(Request(HttpMethod.Get, "integrations/streamdeck/state", token))).StatusCode);
        using var browser = Request(HttpMethod.Get, "integrations/streamdeck/media/x.png", server.DeckToken);
        browser.Headers.Add("Sec-Fetch-Site", "same-origin");
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Http.SendAsync(browser)).StatusCode);
    }

    [Theory]
    [InlineData("unknown.action", true, HttpStatusCode.BadRequest)]
    [InlineData("hud.view", false, HttpStatusCode.Conflict)]
    [InlineData(null, true, HttpStatusCode.BadRequest)]
    public async Task CommandsAreAnsweredAsDeckReplies(string? type, bool currentContext, HttpStatusCode expected)
    {
        await using var server = await LocalServer.StartAsync();
        using var stateResponse = await server.Http.SendAsync(Request(HttpMethod.Get, "integrations/streamdeck/state", server.DeckToken));
        var state = JsonDocument.Parse(await stateResponse.Content.ReadAsStringAsync()).RootElement;
        var body = type is null ? "{\"id\":" : JsonSerializer.Serialize(new
        {
            id = Guid.NewGuid(), type,
            instanceId = state.GetProperty("instance").GetString(),
            workspaceId = currentContext ? state.GetProperty("workspace").GetString() : "stale"
        });
        using var response = await server.Http.SendAsync(Request(HttpMethod.Post, "integrations/streamdeck/command", server.DeckToken, body));
        Assert.Equal(expected, response.StatusCode);
        var reply = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        Assert.False(reply.GetProperty("ok").GetBoolean());
        Assert.False(string.IsNullOrEmpty(reply.GetProperty("error").GetString()));
    }

    [Fact]
    public async Task MediaAndMapArtOnlyServeKnownFiles()
    {
        await using var server = await LocalServer.StartAsync();
        foreach (var path in new[] { "media/" + new string('a', 64) + ".png", "media/..%2Fconnection.json", "map-art/de_unknown/logo", "map-art/de_dust2/banner" })
            Assert.Equal(HttpStatusCode.NotFound, (await server.Http.SendAsync(Request(HttpMethod.Get, "integrations/streamdeck/" + path, server.DeckToken))).StatusCode);
    }
}
