/*
 * Posts CS2 game-state rounds to the local server, optionally alongside HLAE radar frames sent
 * over a WebSocket, and checks what the match recording service makes of them: the recording list,
 * per-round status, and the economy and combat analysis built into a snapshot. A HUD then joins
 * the recordings SignalR hub with a browser-session cookie, receives that snapshot, and sees the
 * state advance when another round is posted. A second test checks that the frame which ends the
 * match still counts the last round's kills.
 */
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using DORVIDEX.Hud.Sdk;
using DORVIDEX.Live.Contracts;
using DORVIDEX.Local;
using DORVIDEX.Local.Recordings;
using Dorvidex.Tests.LocalServer;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;

namespace Dorvidex.Tests.Recordings;

/// <summary>Rounds posted to /gsi are recorded, listed, read back with analysis and pushed to a HUD.</summary>
public sealed class RecordingJobTests
{
    /// <summary>A CS2 game-state body of the managed match: source round counter, round phase, CT score, CT money and kills.</summary>
    static string Gsi(long time, int counter, string phase, int ct, int money, int kills = 0) => $$"""
        {"provider": {"name": "Counter-Strike 2", "appid": 730, "steamid": "76561198000000001", "timestamp": {{time}} },
         "map": {"mode": "competitive", "name": "de_dust2", "phase": "live", "round": {{counter}}, "team_ct": {"name": "Alpha", "score": {{ct}}}, "team_t": {"name": "Beta", "score": 0} },
         "round": {"phase": "{{phase}}"},
         "allplayers": {
          "{{Server.CtPlayer}}": {"name": "CtOne", "team": "CT", "state": {"health": 100, "money": {{money}}, "equip_value": {{4800 - money}}, "round_kills": {{kills}}, "round_killhs": {{kills}}, "round_totaldmg": {{100 * kills}} } },
          "{{Server.TPlayer}}": {"name": "TOne", "team": "T", "state": {"health": {{100 - 100 * kills}}, "money": 800, "equip_value": 1000, "round_kills": 0, "round_killhs": 0, "round_totaldmg": 0} } } }
        """;

    /// <summary>An HLAE radar frame with one economy or combat event of the first radar round.</summary>
    static string Radar(long id, string phase, string kind, string steam, string combat = "") => $$$"""
        {"epoch": 0, "sequence": {{{id}}}, "gameTimeSeconds": {{{id}}}, "map": "de_dust2", "players": [],
         "economy": {"version": 1, "streamId": "s", "timeline": 0, "roundToken": 0, "phase": "{{{phase}}}", "started": true, "firstEventId": {{{id}}}, "nextEventId": {{{id + 1}}},
          "droppedEvents": 0, "combatVersion": 1, "weapons": [],
          "events": [{"id": {{{id}}}, "roundToken": 0, "gameTimeSeconds": {{{id}}}, "phase": "{{{phase}}}", "kind": "{{{kind}}}", "steamId": "{{{steam}}}", "item": "weapon_ak47"{{{combat}}}}] } }
        """;

    /// <summary>Round n as CS2 reports it: freeze time before and after buying, live, then CT wins with one kill; the radar, if given, sees the buy and the kill.</summary>
    static async Task PostRound(Server server, int n, ClientWebSocket? radar = null)
    {
        // Each round gets its own block of timestamps 10 s apart; round 2, for example, uses
        // 1700000020 to 1700000023.
        long time = 1700000000 + 10 * n;
        async Task Send(string frame, long id)
        {
            // Rounds posted without a radar skip every frame.
            if (radar is null) return;
            await radar.SendAsync(Encoding.UTF8.GetBytes(frame), WebSocketMessageType.Text, true, default);
            // Polls state up to 100 times at 20 ms intervals until game.radar is an object whose
            // sequence equals the frame's id, so the next GSI post happens after the server has
            // taken the frame in. The loop gives up quietly rather than failing.
            for (var i = 0; i < 100 && ((await server.StateAsync()).GetProperty("game").GetProperty("radar") is not { ValueKind: JsonValueKind.Object } seen || seen.GetProperty("sequence").GetInt64() != id); i++)
                await Task.Delay(20);
        }
        (await server.PostAsync(Gsi(time, n - 1, "freezetime", n - 1, 4000))).EnsureSuccessStatusCode();
        await Send(Radar(0, "freeze", "purchase", Server.CtPlayer), 0);
        // CT money falls from 4000 to 1200 while still in freeze time; this 2800 drop is the
        // ObservedCashDecrease checked later.
        await server.PostAsync(Gsi(time + 1, n - 1, "freezetime", n - 1, 1200));
        await server.PostAsync(Gsi(time + 2, n - 1, "live", n - 1, 1200));
        // A headshot death of the T player with the CT player as actor: the source of the duel and
        // headshot counts.
        await Send(Radar(1, "live", "death", Server.TPlayer, $$"""
            , "combat": {"actor": {"entityIndex": 1, "steamId": "{{Server.CtPlayer}}", "name": "CtOne", "side": "counterTerrorists"},
             "victim": {"entityIndex": 2, "steamId": "{{Server.TPlayer}}", "name": "TOne", "side": "terrorists"}, "headshot": true}
            """), 1);
        // The map round counter moves from n-1 to n only in this final frame. kills 1 also sets
        // the T player's health to 0 and the CT player's damage to 100.
        await server.PostAsync(Gsi(time + 3, n, "over", n, 1200, kills: 1));
    }

    /// <summary>The library's active match of the two teams, and one installed HUD package.</summary>
    static void Seed(string data)
    {
        Server.SeedActiveMatch(data);
        // CreateDirectory returns the wwwroot folder; its parent is the version folder that holds
        // hud.json.
        var hud = Directory.CreateDirectory(Path.Combine(data, "hud-packages", "rec-hud", "1.0.0", "wwwroot")).Parent!.FullName;
        // The id and version here are the ones the hub's Watch call names.
        File.WriteAllText(Path.Combine(hud, "hud.json"), """{"id":"rec-hud","version":"1.0.0","name":"Rec","apiVersion":3,"runtime":"web","entryPoint":"index.html"}""");
        File.WriteAllText(Path.Combine(hud, "wwwroot", "index.html"), "<html></html>");
    }

    [Fact]
    public async Task PostedRoundsAreRecordedReadBackAndPushedToAHud()
    {
        await using var server = await Server.StartAsync(Seed);
        using var radar = new ClientWebSocket();
        await radar.ConnectAsync(new Uri($"ws://127.0.0.1:{server.Port}/hlae/radar"), default);
        // Only round 1 has radar frames; round 2 is posted from GSI alone.
        await PostRound(server, 1, radar);
        await PostRound(server, 2);
        var recordings = server.App.Services.GetRequiredService<MatchRecordingService>();
        var workspace = server.App.Services.GetRequiredService<CastLibraryStore>().DataDirectory;
        // Pending recording writes are flushed before the recording is listed and read.
        await recordings.FlushAsync();

        var info = Assert.Single(await recordings.ListAsync(workspace));
        // The match has not ended, so its recording is still in progress.
        Assert.Equal(("m", "de_dust2", "recording"), (info.MatchId, info.Map, info.Status));
        var detail = await recordings.ReadAsync(info.Id, workspace);
        Assert.Equal([(1, "ended"), (2, "ended")], detail.Rounds.Select(r => (r.Number, r.Status)));
        var snapshot = MatchRecordingSnapshot.Build(detail, "m", "de_dust2");
        // The snapshot must pass the HUD SDK's response validation for this match and map.
        HudRecordingSnapshotValidation.Response(snapshot, "m", "de_dust2", 64);
        var economy = snapshot.EconomyHistory.Rounds[0].Players.Single(p => p.SteamId == Server.CtPlayer);
        // One purchase comes from the radar purchase event; 2800 is 4000 minus 1200.
        Assert.Equal((1, 2800L), (economy.ObservedPurchases, economy.ObservedCashDecrease));
        var round = snapshot.MapAnalysis.Rounds[0];
        Assert.Equal(1, round.Players.Single(p => p.SteamId == Server.CtPlayer).Kills);
        Assert.Equal(1, Assert.Single(round.Combat!.Duels).ObservedHeadshotKills);

        // A HUD client of the recordings hub (WebSockets only) gets the snapshot, then the update that round 3 brings.
        using var session = new HttpRequestMessage(HttpMethod.Post, "hud-browser/session") { Headers = { { "X-DORVIDEX-HUD", "1" } } };
        // Keeps only the name=value part of the first Set-Cookie header and sends it as the hub's
        // cookie.
        var cookie = (await server.Http.SendAsync(session)).Headers.GetValues("Set-Cookie").First().Split(';')[0];
        // With SkipNegotiation the client connects straight over WebSockets. The SDK's JSON
        // resolver is placed first so hub messages deserialize into the SDK types.
        await using var hub = new HubConnectionBuilder()
            .WithUrl(server.Http.BaseAddress + "hud-live/recordings", o => { o.Transports = HttpTransportType.WebSockets; o.SkipNegotiation = true; o.Headers["Cookie"] = cookie; })
            .AddJsonProtocol(o => o.PayloadSerializerOptions.TypeInfoResolverChain.Insert(0, HudSdkJson.Default))
            .Build();
        // The 30 s token covers connecting and streaming, so a message that never arrives fails
        // the test instead of leaving it hanging.
        using var stop = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        await hub.StartAsync(stop.Token);
        var reducer = new HudRecordingReducer("m", "de_dust2", HudRecordingSelection.All);
        await using var messages = hub.StreamAsync<HudRecordingMessage>("Watch", "rec-hud", "1.0.0", "m", "de_dust2", HudRecordingSelection.All, stop.Token).GetAsyncEnumerator(stop.Token);
        // Feeds messages to the reducer until it returns a state, skipping messages that produce
        // none.
        async Task<HudRecordingState> Next()
        {
            HudRecordingState? state = null;
            while (state is null && await messages.MoveNextAsync()) state = reducer.Apply(messages.Current);
            return state!;
        }
        // The first state carries the same revision as the snapshot built from the stored
        // recording.
        Assert.Equal(snapshot.Revision, (await Next()).Revision);
        await PostRound(server, 3);
        HudRecordingState next;
        // Reads states until the last round in the history is round 3 with status Ended.
        do next = await Next(); while (next.RoundHistory!.Rounds is not [.., { Number: 3, Status: HudRecordedRoundStatus.Ended }]);
        Assert.Equal(3, next.MapAnalysis!.Rounds.Length);
    }

    /// <summary>The frame that ends the match, with the map's phase gameover, still counts the last round's kills.</summary>
    [Fact]
    public async Task TheFrameThatEndsTheMatchCountsItsLastRound()
    {
        await using var server = await Server.StartAsync(Seed);
        await server.PostAsync(Gsi(1700000000, 0, "freezetime", 0, 4000));
        await server.PostAsync(Gsi(1700000001, 0, "live", 0, 1200));
        // Only the map phase is switched to gameover; the round phase stays over.
        await server.PostAsync(Gsi(1700000002, 1, "over", 1, 1200, kills: 1).Replace("\"phase\": \"live\", \"round\"", "\"phase\": \"gameover\", \"round\""));
        var players = (await server.StateAsync()).GetProperty("game").GetProperty("players").EnumerateArray();
        Assert.Equal(1, players.Single(p => p.GetProperty("steamId").GetString() == Server.CtPlayer).GetProperty("recordedStats").GetProperty("kills").GetInt64());
    }
}
