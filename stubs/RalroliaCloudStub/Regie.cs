// Stands in for ralrolia's live director socket (ralrolia-regie-v1): answers each posted state with
// a focus decision by a plain rule: stay on the player in focus (at first the one the game
// observes) until another living player has more kills this round, then more round damage; a bomb
// plant starts the objective flight of the nearer site once per round, when the client offered it.
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Nodes;

internal static class Regie
{
    public const string Protocol = "ralrolia-regie-v1";

    public static void Map(WebApplication app, Account account, Bundles bundles)
    {
        app.Map("/v1/regie", async (HttpContext c) =>
        {
            if (!c.WebSockets.IsWebSocketRequest || !c.WebSockets.WebSocketRequestedProtocols.Contains(Protocol)) { c.Response.StatusCode = 426; return; }
            if (account.Device(c) is null) { c.Response.StatusCode = 401; return; }
            using var socket = await c.WebSockets.AcceptWebSocketAsync(Protocol);
            var token = c.Request.Headers.Authorization.ToString()[7..];
            JsonObject offered = [];
            string focus = "", playedRound = "";
            try
            {
                while (await Receive(socket, c.RequestAborted) is { } message)
                {
                    switch ((string?)message["type"])
                    {
                        case "hello":
                            offered = (bool?)message["live_cinematics"] == true ? message["camera_paths"] as JsonObject ?? [] : [];
                            break;
                        case "auth":
                            token = (string?)message["access_token"] ?? "";
                            break;
                        case "state":
                            // A token revoked or run out ends the session as the cloud does.
                            if (account.Device(token) is null) { await Send(socket, new JsonObject { ["type"] = "bye", ["code"] = 4401 }); await socket.CloseAsync((WebSocketCloseStatus)4401, "unauthorized", CancellationToken.None); return; }
                            if (message["seq"] is not JsonValue seq || message["captured_at"] is not JsonValue captured || message["state"] is not JsonObject state)
                            { await Send(socket, new JsonObject { ["type"] = "error", ["seq"] = message["seq"]?.DeepClone() }); break; }
                            var decision = Decide(state, ref focus, ref playedRound, offered, bundles);
                            decision["type"] = "decision"; decision["seq"] = seq.DeepClone(); decision["captured_at"] = captured.DeepClone();
                            await Send(socket, decision);
                            break;
                    }
                }
            }
            catch (Exception e) when (e is WebSocketException or OperationCanceledException or JsonException) { }
        });
    }

    private static JsonObject Decide(JsonObject state, ref string focus, ref string playedRound, JsonObject offered, Bundles bundles)
    {
        static double N(JsonNode? n) => n is JsonValue v && double.TryParse(v.ToString(), System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
        var alive = (state["allplayers"] as JsonObject ?? []).Where(p => N(p.Value?["state"]?["health"]) > 0)
            .ToDictionary(p => p.Key, p => (Kills: N(p.Value!["state"]!["round_kills"]), Damage: N(p.Value!["state"]!["round_totaldmg"])));
        if (alive.Count == 0) { focus = ""; return new() { ["changed"] = false, ["focus"] = new JsonObject { ["kind"] = "none" } }; }
        var observed = (string?)state["player"]?["steamid"] ?? "";
        var current = alive.ContainsKey(focus) ? focus : alive.ContainsKey(observed) ? observed : "";
        var best = alive.OrderByDescending(p => p.Value.Kills).ThenByDescending(p => p.Value.Damage).ThenBy(p => p.Key, StringComparer.Ordinal).First().Key;
        var next = current.Length == 0 || alive[best].CompareTo(alive[current]) > 0 ? best : current;
        var changed = next != focus;
        focus = next;
        var player = new JsonObject { ["kind"] = "player", ["steamid"] = next };
        string map = (string?)state["map"]?["name"] ?? "", round = $"{map}:{state["map"]?["round"]}";
        if ((string?)state["bomb"]?["state"] == "planted" && playedRound != round)
        {
            // The game sends the bomb position as "x, y, z".
            var path = N(JsonValue.Create(state["bomb"]?["position"]?.ToString().Split(',')[0])) >= 0 ? "objective_a" : "objective_b";
            var paths = (offered[map] as JsonArray)?.Select(p => (string?)p) ?? [];
            if (paths.Contains(path) && bundles.Camera["manifestJson"]!["maps"]![map]?["paths"]?[path] is { } seconds)
            {
                playedRound = round;
                return new() { ["changed"] = true, ["focus"] = new JsonObject { ["kind"] = "cinematic", ["path_id"] = path, ["duration_s"] = seconds.DeepClone(), ["start_delay_s"] = 0, ["return_to"] = player } };
            }
        }
        return new() { ["changed"] = changed, ["focus"] = player };
    }

    private static async Task<JsonObject?> Receive(WebSocket socket, CancellationToken ct)
    {
        using var message = new MemoryStream();
        var buffer = new byte[16 * 1024];
        while (true)
        {
            var r = await socket.ReceiveAsync(buffer, ct);
            if (r.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, r.Count);
            if (r.EndOfMessage) return JsonNode.Parse(message.ToArray()) as JsonObject ?? [];
        }
    }

    private static Task Send(WebSocket socket, JsonObject message) =>
        socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(message), WebSocketMessageType.Text, true, CancellationToken.None);
}
