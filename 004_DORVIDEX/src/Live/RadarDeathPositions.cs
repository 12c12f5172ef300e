/*
 * Rewrites a game state so that dead players stay pinned where they were last seen alive, in the
 * player list and as radar markers. The dictionaries carry state between calls for one session,
 * map and round, and are cleared when that key changes or freeze time begins. Deaths and respawns
 * are found by comparing with the previous call.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Live;

public sealed class RadarDeathPositions
{
    private readonly Dictionary<string, Vector3State> lastAlive = [];
    private readonly Dictionary<string, Vector3State> deaths = [];
    private readonly Dictionary<string, int?> health = [];
    private (Guid Session, string? Map, int? Round) key;
    private bool freeze;

    public GameState Apply(GameState game, Guid session, DateTimeOffset now)
    {
        var current = (session, game.Map, game.RoundNumber);
        var frozen = game.RoundPhase == RoundPhase.FreezeTime;
        if (key != current || (frozen && !freeze))
        {
            lastAlive.Clear();
            deaths.Clear();
            health.Clear();
        }
        key = current;
        freeze = frozen;
        // Radar data older than 750 ms gives no poses; received 800 ms before now, only the player
        // list's health and position count.
        var fresh = game.Radar is not null && now - game.Radar.ReceivedAt < TimeSpan.FromMilliseconds(750);
        var poses = fresh ? game.Radar!.Players.ToDictionary(p => p.SteamId) : [];
        var players = game.Players.Select(p =>
        {
            var steam = p.SteamId;
            if (steam is null)
                return p;
            poses.TryGetValue(steam, out var pose);
            // In warmup or deathmatch, health 0 on the previous call and positive now means a
            // respawn, so the pin is dropped.
            if ((game.Phase == MatchPhase.Warmup || game.Mode == GameMode.Deathmatch)
                && health.GetValueOrDefault(steam) == 0 && p.Health is > 0)
            {
                deaths.Remove(steam);
                lastAlive.Remove(steam);
            }
            health[steam] = p.Health;
            if (!deaths.ContainsKey(steam))
            {
                // The death spot prefers the last alive position, then the radar pose, then the
                // player's own position.
                if (p.Health == 0 || pose?.Health == 0)
                    deaths[steam] = lastAlive.GetValueOrDefault(steam) ?? pose?.Position ?? p.Position;
                else if ((pose?.Health ?? p.Health) > 0 && (pose?.Position ?? p.Position) is { } position)
                    lastAlive[steam] = position;
            }
            return deaths.TryGetValue(steam, out var death) ? p with { Position = death } : p;
        }).ToImmutableArray();
        var radar = game.Radar;
        if (radar is not null)
        {
            // Dead players' live radar entries are replaced by a marker at the death spot, with
            // zero for its other numeric fields.
            var markers = radar.Players.Where(p => !deaths.ContainsKey(p.SteamId)).ToList();
            foreach (var player in players)
                if (player.SteamId is { } steam && deaths.TryGetValue(steam, out var death) && death is not null)
                    markers.Add(new(steam, 0, death, player.Forward ?? new(0, 0, 0), 0));
            radar = radar with { Players = ImmutableCollectionsMarshal.AsImmutableArray(markers.ToArray()) };
        }
        return game with { Players = players, Radar = radar };
    }
}
