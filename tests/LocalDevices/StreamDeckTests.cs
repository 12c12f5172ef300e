/*
 * Exercises the local server's Stream Deck integration over HTTP. The deck token gates every
 * integrations/streamdeck route, commands come back as JSON replies carrying ok and error, and
 * match, veto, panel and session changes are read back through the state route. Most tests go
 * through the nested Deck helper, which seeds a library with two teams and an active match,
 * installs a zipped HUD and binds a preview renderer before any request is sent. Commands are
 * built from freshly read state so they carry the current instance, workspace and match revision,
 * and an injected clock drives session expiry.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Dorvidex.Tests.HudPackages;
using Dorvidex.Tests.LocalServer;
using DORVIDEX.Local;
using DORVIDEX.Localization;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Dorvidex.Tests.LocalDevices;

public sealed class StreamDeckTests
{
    /// <summary>
    /// Builds a request with a relative path, which the server's client resolves against its base
    /// address. A null token sends no Authorization header at all, which is how the tests probe
    /// unauthenticated access. A body is sent as UTF-8 application/json.
    /// </summary>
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
        await using var server = await Server.StartAsync();
        // The two replacements move the existing player's observer slot from 0 to 8 and add a
        // second CT player at slot 1 right after the marker text. The assertions below check that
        // the original CT player is still listed and that the left telemetry side is still
        // reported as ct.
        await server.PostAsync(Server.Game().Replace("\"observer_slot\": 0", "\"observer_slot\": 8")
            .Replace("1500} }", "1500} }, \"76561198000000003\": {\"name\": \"CtTwo\", \"observer_slot\": 1, \"team\": \"CT\"}"));
        using var state = await server.Http.SendAsync(Request(HttpMethod.Get, "integrations/streamdeck/state", server.DeckToken));
        Assert.Equal(HttpStatusCode.OK, state.StatusCode);
        var root = JsonDocument.Parse(await state.Content.ReadAsStringAsync()).RootElement;
        Assert.False(string.IsNullOrEmpty(root.GetProperty("instance").GetString()));
        Assert.False(string.IsNullOrEmpty(root.GetProperty("workspace").GetString()));
        Assert.Contains(root.GetProperty("players").EnumerateArray(), p => p.GetProperty("steamId").GetString() == Server.CtPlayer);
        Assert.Equal("ct", root.GetProperty("telemetry").GetProperty("left").GetProperty("side").GetString());

        // No token, the general server token, and a lower-cased copy of the deck token must all be
        // refused, so only the exact deck token opens this route.
        foreach (var token in new[] { null, server.Token, server.DeckToken.ToLowerInvariant() })
            Assert.Equal(HttpStatusCode.Unauthorized, (await server.Http.SendAsync(Request(HttpMethod.Get, "integrations/streamdeck/state", token))).StatusCode);
        // Even the correct deck token is refused once the request carries a Sec-Fetch-Site header,
        // so a request that looks as if it came from a browser page cannot reach the media route.
        using var browser = Request(HttpMethod.Get, "integrations/streamdeck/media/x.png", server.DeckToken);
        browser.Headers.Add("Sec-Fetch-Site", "same-origin");
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Http.SendAsync(browser)).StatusCode);
        // This id names no open session, so a 401 rather than a 409 on the session routes below
        // shows that authorization is checked before any session lookup.
        var id = new string('a', 32);
        foreach (var path in new[] { "POST command", "GET media/x.png", "GET map-art/de_dust2/logo", "POST hud-web/open", $"POST hud-web/{id}/heartbeat",
            $"POST hud-web/{id}/close", $"GET hud-web/{id}/content/huds/x", "POST hud-preview/open", $"GET hud-preview/{id}/frame", $"POST hud-preview/{id}/close",
            "POST observer-map/open", $"POST observer-map/{id}/heartbeat", $"POST observer-map/{id}/close", $"GET observer-map/{id}/content/observer-map/" })
            Assert.Equal(HttpStatusCode.Unauthorized, (await server.Http.SendAsync(Request(new(path.Split(' ')[0]), "integrations/streamdeck/" + path.Split(' ')[1], null))).StatusCode);
        // The top-level observer-map/ path, outside the deck prefix, is refused without a token as
        // well.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Http.GetAsync("observer-map/")).StatusCode);
    }

    [Theory]
    [InlineData("unknown.action", true, HttpStatusCode.BadRequest)]
    [InlineData("hud.view", false, HttpStatusCode.Conflict)]
    [InlineData(null, true, HttpStatusCode.BadRequest)]
    public async Task CommandsAreAnsweredAsDeckReplies(string? type, bool currentContext, HttpStatusCode expected)
    {
        await using var server = await Server.StartAsync();
        using var stateResponse = await server.Http.SendAsync(Request(HttpMethod.Get, "integrations/streamdeck/state", server.DeckToken));
        var state = JsonDocument.Parse(await stateResponse.Content.ReadAsStringAsync()).RootElement;
        // When type is null the body is the truncated fragment {"id":, so that case tests
        // unparseable JSON rather than a missing type. These bodies carry no matchId or
        // matchRevision, unlike those built by Deck.Body.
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
        await using var server = await Server.StartAsync();
        // The four paths are a 64-character media name that was never stored, an encoded ../ that
        // tries to leave the media folder, a map that does not exist, and an art kind that does
        // not exist for a real map. Each one must answer 404, not an error or a file.
        foreach (var path in new[] { "media/" + new string('a', 64) + ".png", "media/..%2Fconnection.json", "map-art/de_unknown/logo", "map-art/de_dust2/banner" })
            Assert.Equal(HttpStatusCode.NotFound, (await server.Http.SendAsync(Request(HttpMethod.Get, "integrations/streamdeck/" + path, server.DeckToken))).StatusCode);
    }

    /// <summary>The deck's state, commands, media and map art, then HUD web, HUD preview and observer map sessions.</summary>
    [Fact]
    public async Task DeckDrivesTheActiveMatchHudAndMobileSessions()
    {
        await using var deck = await Deck.StartAsync();
        // score-delta with value 1 raises team a's wins from 0 to 1. Team a is the first entry in
        // match.teams because the seeded match sets TeamA = "a".
        var state = await deck.RunAsync("match.series", new { operation = "score-delta", teamId = "a", value = 1 });
        Assert.Equal(1, state.GetProperty("match").GetProperty("teams")[0].GetProperty("wins").GetInt32());
        await deck.RunAsync("match.veto", new { operation = "pick", teamId = "a", mapId = "default-de_dust2" });
        state = await deck.RunAsync("match.veto", new { operation = "ban", teamId = "b", mapId = "default-de_nuke" });
        Assert.Equal("default-de_dust2 default-de_nuke", Maps(state, "vetos"));
        // Undo names the map to take back: removing the dust2 pick leaves only the nuke ban.
        state = await deck.RunAsync("match.veto", new { operation = "undo", mapId = "default-de_dust2" });
        Assert.Equal("default-de_nuke", Maps(state, "vetos"));
        // The toggle switches the checkbox declared in panel.json, so the flag reads true after a
        // single toggle.
        state = await deck.RunAsync("panel.set", new { hudId = "score", section = "main", field = "live", operation = "toggle" });
        Assert.True(state.GetProperty("packages")[0].GetProperty("state").GetProperty("values").GetProperty("main").GetProperty("live").GetBoolean());
        // hud.view is sent with the current context and still fails, because no native desktop
        // output is connected. The expected text goes through UiText.T, so it matches whatever
        // interface language is active.
        using (var desktop = await deck.SendAsync(HttpMethod.Post, "command", deck.Body(state, "hud.view", new { hudId = "score", route = "" }).ToJsonString()))
            Assert.Equal(UiText.T("Die native Desktop-Ausgabe ist nicht verbunden."), JsonDocument.Parse(await desktop.Content.ReadAsStringAsync()).RootElement.GetProperty("error").GetString());

        var logo = state.GetProperty("library").GetProperty("teams").EnumerateArray().Single(t => t.GetProperty("id").GetString() == "a").GetProperty("logo").GetString()!;
        // The logo URL taken from state must return exactly the bytes that StartAsync imported for
        // team a.
        Assert.Equal(Png(16, 9), await (await deck.SendAsync(HttpMethod.Get, logo)).Content.ReadAsByteArrayAsync());
        var dust2 = state.GetProperty("match").GetProperty("maps").EnumerateArray().Single(m => m.GetProperty("gameName").GetString() == "de_dust2");
        // Map art paths come straight from state; SendAsync uses them as given when they begin
        // with a slash. The dust2 logo is served as SVG and the background as PNG.
        Assert.Equal("image/svg+xml", (await deck.SendAsync(HttpMethod.Get, dust2.GetProperty("logo").GetString()!)).Content.Headers.ContentType!.MediaType);
        Assert.Equal("image/png", (await deck.SendAsync(HttpMethod.Get, dust2.GetProperty("background").GetString()!)).Content.Headers.ContentType!.MediaType);

        // The entry path is appended to the session's content root, and the HUD's index.html is
        // served through it. Once the session is closed, the same URL answers 409.
        var (web, page) = await deck.OpenAsync("hud-web", true);
        Assert.Contains("Score HUD", await (await deck.SendAsync(HttpMethod.Get, $"hud-web/{web}/content{page}")).Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NoContent, (await deck.SendAsync(HttpMethod.Post, $"hud-web/{web}/heartbeat")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await deck.SendAsync(HttpMethod.Post, $"hud-web/{web}/close")).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await deck.SendAsync(HttpMethod.Get, $"hud-web/{web}/content{page}")).StatusCode);

        var (preview, _) = await deck.OpenAsync("hud-preview", true);
        // Rendered is filled by the page loader that StartAsync binds, so this text shows that
        // opening the preview made the renderer fetch the HUD page.
        Assert.Contains("Score HUD", deck.Rendered);
        var frame = JsonDocument.Parse(await (await deck.SendAsync(HttpMethod.Get, $"hud-preview/{preview}/frame")).Content.ReadAsStringAsync()).RootElement;
        // The first frame has sequence 1, and its png field is the base64 of exactly the 1920×1080
        // bytes returned by the bound capture delegate.
        Assert.Equal((1, Convert.ToBase64String(Png(1920, 1080))), (frame.GetProperty("sequence").GetInt32(), frame.GetProperty("png").GetString()));
        Assert.Equal(HttpStatusCode.NoContent, (await deck.SendAsync(HttpMethod.Post, $"hud-preview/{preview}/close")).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await deck.SendAsync(HttpMethod.Get, $"hud-preview/{preview}/frame")).StatusCode);

        // An observer map is opened without HUD fields.
        var (map, view) = await deck.OpenAsync("observer-map", false);
        var mapPage = await (await deck.SendAsync(HttpMethod.Get, $"observer-map/{map}/content{view}")).Content.ReadAsStringAsync();
        Assert.Contains("map.js", mapPage);
        // The script that writes the page is admitted in the session.
        Assert.Equal(HttpStatusCode.OK, (await deck.SendAsync(HttpMethod.Get, $"observer-map/{map}/content" + mapPage.Split("src=\"")[1].Split('"')[0])).StatusCode);
        Assert.Contains("'Watch'", await (await deck.SendAsync(HttpMethod.Get, $"observer-map/{map}/content{view}map.js")).Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.NoContent, (await deck.SendAsync(HttpMethod.Post, $"observer-map/{map}/heartbeat")).StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, (await deck.SendAsync(HttpMethod.Post, $"observer-map/{map}/close")).StatusCode);
        Assert.Equal(HttpStatusCode.Conflict, (await deck.SendAsync(HttpMethod.Get, $"observer-map/{map}/content{view}")).StatusCode);
    }

    /// <summary>A retry of one of the last 128 commands gets its reply again and does not run the command twice.</summary>
    [Fact]
    public async Task RetriesOfRecentCommandsDoNotRunThemAgain()
    {
        await using var deck = await Deck.StartAsync();
        var state = await deck.StateAsync();
        // Each Body call draws a fresh Guid, so these are 131 distinct commands, all built from
        // the one initial state.
        var toggles = Enumerable.Range(0, 131).Select(_ => deck.Body(state, "panel.set", new { hudId = "score", section = "main", field = "live", operation = "toggle" }).ToJsonString()).ToArray();
        // The extra send repeats index 129. After 131 commands the last 128 are indices 3 to 130,
        // so index 129 is still remembered. An odd number of toggles leaves live true; if the
        // retry ran again, 132 toggles would leave it false.
        foreach (var toggle in toggles.Append(toggles[^2]))
            (await deck.SendAsync(HttpMethod.Post, "command", toggle)).EnsureSuccessStatusCode();
        Assert.True((await deck.StateAsync()).GetProperty("packages")[0].GetProperty("state").GetProperty("values").GetProperty("main").GetProperty("live").GetBoolean());
    }

    /// <summary>Picks and deciders join the play order, bans only the decisions; both orders move one step within their ends.</summary>
    [Theory]
    [InlineData("pick a de_dust2|ban b de_nuke|decider de_mirage", "de_dust2 de_mirage", "de_dust2 de_nuke de_mirage", false)]
    [InlineData("pick a de_dust2|pick b de_mirage|play de_dust2 1", "de_mirage de_dust2", "de_dust2 de_mirage", false)]
    [InlineData("ban a de_dust2|ban b de_nuke|veto de_nuke -1", "", "de_nuke de_dust2", false)]
    [InlineData("pick a de_dust2|undo de_dust2", "", "", false)]
    [InlineData("ban a de_dust2|pick b de_dust2", "", "de_dust2", true)]
    [InlineData("pick a de_train", "", "", true)]
    [InlineData("pick c de_dust2", "", "", true)]
    [InlineData("pick a de_dust2|play de_dust2 1", "de_dust2", "de_dust2", true)]
    [InlineData("undo de_dust2", "", "", true)]
    public async Task VetoCommandsKeepPlayAndDecisionOrder(string commands, string played, string decisions, bool lastRefused)
    {
        await using var deck = await Deck.StartAsync();
        var steps = commands.Split('|');
        foreach (var (step, index) in steps.Select((s, i) => (s.Split(' '), i)))
        {
            // The map is the last word, except for play and veto, where the last word is the move.
            // For example, "play de_dust2 1" splits into [play, de_dust2, 1], so step[^2] is
            // de_dust2, which becomes default-de_dust2.
            var map = "default-" + step[^(step[0] is "play" or "veto" ? 2 : 1)];
            // pick and ban carry the team; play and veto carry the signed move; undo and decider
            // carry only the map.
            object command = step[0] switch
            {
                "pick" or "ban" => new { operation = step[0], teamId = step[1], mapId = map },
                "play" or "veto" => new { operation = step[0], mapId = map, value = int.Parse(step[2]) },
                _ => new { operation = step[0], mapId = map }
            };
            // play and veto reorder through match.order; the rest go to match.veto. Only the last
            // step may be refused. Refused cases: picking a banned map, a map outside the pool
            // (de_train), a team not in the match (c), moving the only played map, and undo with
            // nothing to undo.
            await deck.RunAsync(step[0] is "play" or "veto" ? "match.order" : "match.veto", command, !(lastRefused && index == steps.Length - 1));
        }
        var state = await deck.StateAsync();
        // [8..] strips the eight-character "default-" prefix from each played map id.
        Assert.Equal(played, string.Join(' ', state.GetProperty("match").GetProperty("playedMapIds").EnumerateArray().Select(m => m.GetString()![8..])));
        Assert.Equal(decisions, Maps(state, "vetos").Replace("default-", ""));
    }

    /// <summary>A command id runs once: the same command again gets the stored reply, another command under it is refused, as is one built from an old match revision or without an id.</summary>
    [Fact]
    public async Task CommandIdsAndMatchRevisionsGuardAgainstRepeats()
    {
        await using var deck = await Deck.StartAsync();
        var state = await deck.StateAsync();
        var body = deck.Body(state, "match.veto", new { operation = "pick", teamId = "a", mapId = "default-de_dust2" });
        Assert.Equal(HttpStatusCode.OK, (await deck.SendAsync(HttpMethod.Post, "command", body.ToJsonString())).StatusCode);
        // The identical body is sent a second time and gets 200 again, yet only one veto is
        // stored.
        Assert.Equal(HttpStatusCode.OK, (await deck.SendAsync(HttpMethod.Post, "command", body.ToJsonString())).StatusCode);
        Assert.Equal("default-de_dust2", Maps(await deck.StateAsync(), "vetos"));
        // Keeps the used id but changes the map, so a different command arrives under an id
        // already seen and gets 400.
        body["mapId"] = "default-de_nuke";
        Assert.Equal(HttpStatusCode.BadRequest, (await deck.SendAsync(HttpMethod.Post, "command", body.ToJsonString())).StatusCode);
        // A fresh id still carries the match revision read before the pick, so the command is
        // stale and gets 400.
        body["id"] = Guid.NewGuid();
        Assert.Equal(HttpStatusCode.BadRequest, (await deck.SendAsync(HttpMethod.Post, "command", body.ToJsonString())).StatusCode);
        // An empty Guid with a current revision is treated as having no id and gets 400. The vetos
        // read afterwards show that none of the three refused commands changed anything.
        body["id"] = Guid.Empty;
        body["matchRevision"] = (await deck.StateAsync()).GetProperty("matchRevision").GetString();
        Assert.Equal(HttpStatusCode.BadRequest, (await deck.SendAsync(HttpMethod.Post, "command", body.ToJsonString())).StatusCode);
        Assert.Equal("default-de_dust2", Maps(await deck.StateAsync(), "vetos"));
    }

    /// <summary>HUD web and observer map leases end 30 s after their last heartbeat (or when the clock runs back), a preview 20 s after its last frame.</summary>
    [Theory]
    [InlineData("hud-web", 29, HttpStatusCode.NoContent)]
    [InlineData("hud-web", 30, HttpStatusCode.Conflict)]
    [InlineData("hud-preview", 19, HttpStatusCode.OK)]
    [InlineData("hud-preview", 20, HttpStatusCode.Conflict)]
    [InlineData("observer-map", 29, HttpStatusCode.NoContent)]
    [InlineData("observer-map", 30, HttpStatusCode.Conflict)]
    [InlineData("observer-map", -1, HttpStatusCode.Conflict)]
    public async Task SessionsExpireWhenIdle(string kind, int seconds, HttpStatusCode expected)
    {
        var clock = new Clock();
        await using var deck = await Deck.StartAsync(clock);
        // HUD fields are sent for every kind except observer-map.
        var (id, _) = await deck.OpenAsync(kind, kind != "observer-map");
        // Expiry takes effect at exactly 30 s and 20 s, not after them, and a clock moved back one
        // second also ends an observer map session.
        clock.Now += TimeSpan.FromSeconds(seconds);
        // A preview is checked by fetching a frame, because its lease follows frames; the other
        // kinds are checked by sending a heartbeat.
        using var response = kind == "hud-preview"
            ? await deck.SendAsync(HttpMethod.Get, $"{kind}/{id}/frame")
            : await deck.SendAsync(HttpMethod.Post, $"{kind}/{id}/heartbeat");
        Assert.Equal(expected, response.StatusCode);
    }

    /// <summary>
    /// Joins the mapId of each entry of match.&lt;list&gt; with single spaces; an empty list gives
    /// "".
    /// </summary>
    private static string Maps(JsonElement state, string list) =>
        string.Join(' ', state.GetProperty("match").GetProperty(list).EnumerateArray().Select(v => v.GetProperty("mapId").GetString()));

    /// <summary>The PNG signature and IHDR header of an image of the given size: what the library import and the preview check.</summary>
    private static byte[] Png(int width, int height)
    {
        // Width and height are written big-endian at offsets 16 and 20, right after the 16-byte
        // prefix. The last nine bytes, offsets 24 to 32, stay zero.
        var png = new byte[33];
        new byte[] { 137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13, 73, 72, 68, 82 }.CopyTo(png, 0);
        BinaryPrimitives.WriteUInt32BigEndian(png.AsSpan(16), (uint)width);
        BinaryPrimitives.WriteUInt32BigEndian(png.AsSpan(20), (uint)height);
        return png;
    }

    /// <summary>
    /// Time moves only when a test assigns Now, so expiry boundaries can be hit to the second.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now = new(2026, 1, 2, 3, 4, 5, TimeSpan.Zero);
        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>
    /// A started server with teams a (with a logo) and b in the active match on the Premier pool, a HUD with a
    /// checkbox, and a preview renderer that loads the page it is given and captures a 1920×1080 frame.
    /// </summary>
    private sealed class Deck(Server server) : IAsyncDisposable
    {
        public readonly Server Server = server;
        /// <summary>
        /// The text of the last page the preview renderer fetched; it stays "" until a preview is
        /// opened.
        /// </summary>
        public string Rendered = "";

        public static async Task<Deck> StartAsync(TimeProvider? clock = null)
        {
            // A clock, when given, goes to StartWithClockAsync, so session leases follow that
            // clock instead of the real time.
            var deck = new Deck(clock is null ? await Server.StartAsync() : await Server.StartWithClockAsync(clock));
            var services = deck.Server.App.Services;
            var library = services.GetRequiredService<CastLibraryStore>();
            // Loads the library, adds teams a and b and match m on the default-premier pool, makes
            // m active and saves. Commands later refer to the match by matchId "m".
            var data = library.Load();
            // Only team a gets a logo, imported from a 16×9 PNG header; the logo URL test fetches
            // these bytes back.
            data.Teams.AddRange([new() { Id = "a", Name = "Alpha", Logo = library.ImportImage(Png(16, 9)) }, new() { Id = "b", Name = "Beta" }]);
            data.Matches.Add(new() { Id = "m", Name = "Final", TeamA = "a", TeamB = "b", MapPoolId = "default-premier" });
            data.ActiveMatchId = "m";
            library.Save(data);
            // Writes hud.zip into the server's data directory with a manifest, an index.html whose
            // text the session tests look for, and a panel with a main section holding a live
            // checkbox, which is the field that panel.set toggles.
            var hud = Path.Combine(deck.Server.Data, "hud.zip");
            using (var zip = ZipFile.Open(hud, ZipArchiveMode.Create))
                foreach (var (name, text) in new[] { ("hud.json", Archives.Manifest()), ("wwwroot/index.html", "<!doctype html><html><body>Score HUD</body></html>"),
                    ("wwwroot/panel.json", """[{"name":"main","label":"Main","inputs":[{"name":"live","label":"Live","type":"checkbox"}]}]""") })
                    using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(text);
            services.GetRequiredService<HudPackageStore>().Install(hud);
            // The loader fetches the given URI through the server's own client and keeps the text
            // in Rendered. The capture delegate ignores its argument and always returns a
            // 1920×1080 PNG header. The third delegate completes at once.
            services.GetRequiredService<MobileHudPreview>().Bind(async (uri, token) => deck.Rendered = await deck.Server.Http.GetStringAsync(uri, token),
                _ => Task.FromResult(Png(1920, 1080)), () => Task.CompletedTask);
            return deck;
        }

        /// <summary>
        /// A leading slash marks a server-relative path: the slash is dropped and the prefix is
        /// skipped. Every other path is placed under integrations/streamdeck/. The deck token is
        /// always attached.
        /// </summary>
        public Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, string? body = null) =>
            Server.Http.SendAsync(Request(method, path.StartsWith('/') ? path[1..] : "integrations/streamdeck/" + path, Server.DeckToken, body));

        public async Task<JsonElement> StateAsync() =>
            JsonDocument.Parse(await (await SendAsync(HttpMethod.Get, "state")).EnsureSuccessStatusCode().Content.ReadAsStringAsync()).RootElement.Clone();

        public JsonObject Body(JsonElement state, string type, object fields)
        {
            // The given fields are serialized first and the context keys are written over them.
            // Each call therefore gets a new id, and a repeat must resend the same JsonObject or
            // string.
            var body = JsonSerializer.SerializeToNode(fields)!.AsObject();
            body["id"] = Guid.NewGuid();
            body["type"] = type;
            body["instanceId"] = state.GetProperty("instance").GetString();
            body["workspaceId"] = state.GetProperty("workspace").GetString();
            body["matchId"] = "m";
            body["matchRevision"] = state.GetProperty("matchRevision").GetString();
            return body;
        }

        /// <summary>Runs one command built from the current state; returns the state read back after it.</summary>
        public async Task<JsonElement> RunAsync(string type, object fields, bool ok = true)
        {
            // State is read immediately before the command, so the match revision is current even
            // after earlier commands.
            using var response = await SendAsync(HttpMethod.Post, "command", Body(await StateAsync(), type, fields).ToJsonString());
            var reply = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
            // Status and ok are checked together: an accepted command must give 200 with ok true,
            // and a refused one 400 with ok false.
            Assert.Equal((ok ? HttpStatusCode.OK : HttpStatusCode.BadRequest, ok), (response.StatusCode, reply.GetProperty("ok").GetBoolean()));
            return await StateAsync();
        }

        /// <summary>Opens a session for the current context (and the HUD's main view); returns its id and entry path (a preview has none).</summary>
        public async Task<(string Id, string Entry)> OpenAsync(string kind, bool hud)
        {
            var state = await StateAsync();
            var body = new Dictionary<string, string> { ["instanceId"] = state.GetProperty("instance").GetString()!, ["workspaceId"] = state.GetProperty("workspace").GetString()! };
            // HUD sessions name the score HUD at version 1.0.0 with an empty route, matching the
            // installed package.
            if (hud) { body["hudId"] = "score"; body["version"] = "1.0.0"; body["route"] = ""; }
            using var response = await SendAsync(HttpMethod.Post, kind + "/open", JsonSerializer.Serialize(body));
            var target = JsonDocument.Parse(await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync()).RootElement;
            // A preview reply has no entryPath, so "" is returned in its place.
            return (target.GetProperty("id").GetString()!, target.TryGetProperty("entryPath", out var entry) ? entry.GetString()! : "");
        }

        public ValueTask DisposeAsync() => Server.DisposeAsync();
    }
}
