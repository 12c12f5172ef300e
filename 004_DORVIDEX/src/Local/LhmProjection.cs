/*
 * Turns a live game snapshot and cast library records into JSON-ready shapes. Game builds a
 * JsonObject tree of provider, map, round, players, countdown, bomb and grenades, returning null
 * when required data is missing. Small helpers format sides, vectors and enum names for it, and
 * Player merges radar coordinates into each player's state. Match and StoredMatch build anonymous
 * series objects that order the two teams by observer slots, while Kill, PlayerProfile and
 * TeamProfile map single records to anonymous objects.
 */
using DORVIDEX.Live.Contracts;

using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace DORVIDEX.Local;

public static class LhmProjection
{
	/// <summary>
	/// Only the two team sides map to "CT" and "T"; null or any other value gives null.
	/// </summary>
	public static string? Side(TeamSide? side)
	{
		if (side == null) return null;
		return side switch
		{
			TeamSide.CounterTerrorists => "CT",
			TeamSide.Terrorists => "T",
			_ => null,
		};
	}
	/// <summary>
	/// Formats with the invariant culture so decimals use a period; for example X=1.5, Y=-2, Z=0
	/// gives "1.5, -2, 0".
	/// </summary>
	private static string? Vector(Vector3State? v) =>
		v == null ? null : FormattableString.Invariant($"{v.X}, {v.Y}, {v.Z}");

	/// <summary>
	/// Lowercases the enum member name, so RoundPhase.Live becomes "live"; null stays null.
	/// </summary>
	private static string? Name<T>(T? value) where T : struct, Enum
	{
		if (value == null) return null;
		return value.Value.ToString().ToLowerInvariant();
	}

	/// <summary>
	/// Prefers an integer "round" from the raw "map" source block. Otherwise RoundNumber is used as
	/// is while the round is live or the match is over, and reduced by one in other phases, so
	/// RoundNumber 5 outside a live round gives 4.
	/// </summary>
	private static int? SourceRound(GameState game)
	{
		if (game.SourceBlocks.TryGetValue("map", out var map) &&
		    map.ValueKind == JsonValueKind.Object &&
		    map.TryGetProperty("round", out var round) &&
		    round.ValueKind == JsonValueKind.Number &&
		    round.TryGetInt32(out var sourceRound))
		{
			return sourceRound;
		}

		return game.RoundNumber is int liveRound
			? game.RoundPhase == RoundPhase.Live || game.Phase == MatchPhase.GameOver ? liveRound : liveRound - 1
			: null;
	}

	/// <summary>
	/// Returns null when there is no game, no players, no countdown or no map name.
	/// </summary>
	public static JsonObject? Game(LiveSnapshot snapshot)
	{
		var game = snapshot.Game;
		if (game is null || game.Players.IsEmpty || game.Countdown is null || game.Map is null) return null;
		var players = new JsonObject();
		// The whole projection is dropped if any player with a SteamId has neither a radar entry
		// nor both position and forward, so every emitted player has coordinates.
		if (game.Players.Any(p => p.SteamId is not null &&
			game.Radar?.Players.FirstOrDefault(r => r.SteamId == p.SteamId) is null &&
			(p.Position is null || p.Forward is null))) return null;
		// Players without a SteamId are skipped because it is the key; a repeated SteamId
		// overwrites the earlier entry.
		foreach (var p in game.Players.Where(p => p.SteamId is not null))
		{
			var radar = game.Radar?.Players.FirstOrDefault(r => r.SteamId == p.SteamId);
			players[p.SteamId!] = Player(p, radar);
		}

		// round_wins keeps only CT or T wins with one of four reasons, keyed by invariant round
		// number; a Terrorist win by BombDefused in round 3 becomes "3": "t_win_defuse". Null
		// RoundWins gives an empty object.
		var result = new JsonObject
		{
			["provider"] = new JsonObject { ["appid"] = 730, ["timestamp"] = game.Provider?.TimestampUnixSeconds },
			["map"] = new JsonObject
			{
				["name"] = game.Map, ["mode"] = Name(game.Mode), ["phase"] = Name(game.Phase),
				["round"] = SourceRound(game), ["team_ct"] = TeamSideData(game.Ct), ["team_t"] = TeamSideData(game.T),
				["num_matches_to_win_series"] = game.MatchesToWinSeries,
				["round_wins"] = new JsonObject(game.RoundWins?.Where(r => r.Winner is TeamSide.CounterTerrorists or TeamSide.Terrorists && r.Reason is RoundWinReason.Elimination or RoundWinReason.BombExploded or RoundWinReason.BombDefused or RoundWinReason.TimeExpired).Select(r =>
					new KeyValuePair<string, JsonNode?>(r.RoundNumber.ToString(CultureInfo.InvariantCulture),
						JsonValue.Create((r.Winner == TeamSide.CounterTerrorists ? "ct" : "t") + "_win_" + r.Reason switch { RoundWinReason.BombExploded => "bomb", RoundWinReason.BombDefused => "defuse", RoundWinReason.TimeExpired => "time", _ => "elimination" }))) ?? []),
			},
			["round"] = new JsonObject { ["phase"] = Name(game.RoundPhase), ["win_team"] = Side(game.RoundWinner) },
			["allplayers"] = players,
		};
		// The observed player is emitted only when radar knows it or it carries both position and
		// forward.
		if (game.ObservedPlayer is { } observed && (game.Radar?.Players.Any(r => r.SteamId == observed.SteamId) == true || observed.Position is not null && observed.Forward is not null)) result["player"] = Player(observed, game.Radar?.Players.FirstOrDefault(r => r.SteamId == observed.SteamId));
		// Countdown is already non-null from the first guard, so this block always runs.
		if (game.Countdown is { } countdown)
		{
			// Timeout phases get explicit "timeout_ct"/"timeout_t" names; other phases use the
			// lowercased enum name.
			var phases = new JsonObject { ["phase"] = countdown.Phase switch { CountdownPhase.TimeoutCounterTerrorists => "timeout_ct", CountdownPhase.TimeoutTerrorists => "timeout_t", _ => Name(countdown.Phase) },
				["phase_ends_in"] = countdown.SecondsRemaining?.ToString(CultureInfo.InvariantCulture) };
			result["phase_countdowns"] = phases;
		}

		// The bomb is emitted only when its position is known.
		if (game.Bomb is { Position: not null } bomb) result["bomb"] = new JsonObject
		{
			["state"] = Name(bomb.State), ["player"] = bomb.PlayerSteamId, ["position"] = Vector(bomb.Position),
			["countdown"] = bomb.SecondsRemaining?.ToString(CultureInfo.InvariantCulture)
		};
		if (game.Grenades is { } grenades)
		{
			var nades = new JsonObject();
			foreach (var nade in grenades)
			{
				// High-explosive maps to "frag", incendiary and molotov both map to "firebomb",
				// and Unknown yields null so the grenade is skipped.
				var type = nade.Type switch { GrenadeKind.HighExplosive => "frag", GrenadeKind.Incendiary => "firebomb", GrenadeKind.Molotov => "firebomb", GrenadeKind.Unknown => null, _ => Name(nade.Type) };
				// Non-flashbang grenades need both position and velocity; flashbangs are kept
				// without them and then carry null vectors.
				if (type is null || nade.Type != GrenadeKind.Flashbang && (nade.Position is null || nade.Velocity is null)) continue;
				nades[nade.Id] = new JsonObject
				{
					["type"] = type, ["owner"] = nade.OwnerSteamId, ["position"] = Vector(nade.Position),
					["velocity"] = Vector(nade.Velocity), ["lifetime"] = nade.LifetimeSeconds?.ToString(CultureInfo.InvariantCulture),
					["effecttime"] = nade.EffectTimeSeconds?.ToString(CultureInfo.InvariantCulture),
					["flames"] = new JsonObject(nade.Flames?.Select(f => new KeyValuePair<string, JsonNode?>(f.Id, JsonValue.Create(Vector(f.Position)))) ?? [])
				};
			}

			result["grenades"] = nades;
		}

		return result;
	}

	/// <summary>
	/// A null side still yields an object, with every field null.
	/// </summary>
	private static JsonObject TeamSideData(SideState? t) => new()
	{
		["name"] = t?.Name, ["score"] = t?.Score, ["flag"] = t?.Flag,
		["consecutive_round_losses"] = t?.ConsecutiveRoundLosses,
		["timeouts_remaining"] = t?.TimeoutsRemaining, ["matches_won_this_series"] = t?.MatchesWon
	};

	/// <summary>
	/// Weapons are keyed by slot, so a repeated slot keeps the last weapon.
	/// </summary>
	private static JsonObject Player(PlayerState p, RadarPlayer? radar)
	{
		var weapons = new JsonObject();
		// Three categories get spaced labels and Bomb becomes "C4"; other categories keep the enum
		// name unchanged, not lowercased.
		foreach (var w in p.Weapons ?? [])
			weapons[w.Slot] = new JsonObject
			{
				["name"] = w.Name, ["type"] = w.Type switch { WeaponCategory.SubmachineGun => "Submachine Gun", WeaponCategory.SniperRifle => "SniperRifle", WeaponCategory.MachineGun => "Machine Gun", WeaponCategory.Bomb => "C4", var x => x?.ToString() },
				["state"] = Name(w.State), ["paintkit"] = w.PaintKit, ["ammo_clip"] = w.AmmoClip,
				["ammo_clip_max"] = w.AmmoClipMax, ["ammo_reserve"] = w.AmmoReserve
			};
		// Radar position and forward take precedence over the player's own values.
		return new JsonObject
		{
			["steamid"] = p.SteamId, ["name"] = p.Name, ["team"] = Side(p.Side), ["activity"] = Name(p.Activity),
			["observer_slot"] = p.ObserverSlot, ["position"] = Vector(radar?.Position ?? p.Position),
			["forward"] = Vector(radar?.Forward ?? p.Forward),
			["state"] = new JsonObject
			{
				["health"] = p.Health, ["armor"] = p.Armor, ["helmet"] = p.Helmet, ["defusekit"] = p.DefuseKit,
				["money"] = p.Money, ["equip_value"] = p.EquipmentValue, ["flashed"] = p.Flashed,
				["smoked"] = p.Smoked, ["burning"] = p.Burning, ["round_kills"] = p.RoundKills,
				["round_killhs"] = p.RoundHeadshotKills, ["round_totaldmg"] = p.RoundDamage
			},
			["match_stats"] = new JsonObject
				{ ["kills"] = p.Stats?.Kills, ["assists"] = p.Stats?.Assists, ["deaths"] = p.Stats?.Deaths, ["mvps"] = p.Stats?.Mvps, ["score"] = p.Stats?.Score },
			["weapons"] = weapons
		};
	}

	/// <summary>
	/// Name text goes through PlainText.Plain, and fields with no source are empty strings; a null
	/// avatar becomes "".
	/// </summary>
	public static object PlayerProfile(CastPlayer p) => new
	{
		id = p.SteamId, steamId = p.SteamId, name = PlayerNameText.Plain(p.Name), firstName = "", lastName = "",
		country = "", avatar = p.Avatar ?? "", active = p.TeamId, codes = new { }
	};

	/// <summary>
	/// A missing killer, victim or assister id becomes "0"; wallbang is 1 for true or null and 0
	/// only for false.
	/// </summary>
	public static object Kill(KillFeedEntry kill) => new
	{
		@event = "player_death",
		data = new
		{
			killer = new { steamid = kill.Killer?.SteamId ?? "0" }, victim = new { steamid = kill.Victim.SteamId ?? "0" },
			assister = new { steamid = kill.Assister?.SteamId ?? "0" }, weapon = kill.Weapon,
			assistedflash = kill.FlashAssist, headshot = kill.Headshot, wallbang = kill.Wallbang != false ? 1 : 0,
			attackerblind = kill.AttackerBlind, throughsmoke = kill.ThroughSmoke, noscope = kill.NoScope
		}
	};

	public static object TeamProfile(CastTeam t) => new { id = t.Id, name = t.Name, shortName = t.ShortName, country = "", logo = t.Logo ?? "", codes = new { } };

	/// <summary>
	/// Resolves teams against a library holding only this match, then pins CT to TeamA and T to
	/// TeamB; current is true when the library's active match is this one. A failed resolution
	/// passes null, which Match turns into null.
	/// </summary>
	public static object? StoredMatch(CastMatch match, CastLibrary library) => Match(TeamRecognition.Resolve(null, new CastLibrary { ActiveMatchId = match.Id, Matches = [match], Teams = library.Teams, Players = library.Players, Maps = library.Maps, Competitions = library.Competitions, Seasons = library.Seasons, CompetitionSections = library.CompetitionSections }) is { } m ? m with { Ct = m.Ct with { TeamId = match.TeamA }, T = m.T with { TeamId = match.TeamB } } : null!, null, library.ActiveMatchId == match.Id);

	public static object? Match(ManagedMatch m, GameState? game = null, bool current = true)
	{
		// Only best-of-1, 3 or 5 series are projected.
		if (m is null || m.BestOf is not (1 or 3 or 5)) return null;
		// Each side's lowest observer slot counts slot 0 as 10; CT slots {0, 3} give 3, and T
		// slots {1, 2} give 1.
		var observedCt = game?.Players.Where(p => p.Side == TeamSide.CounterTerrorists).Min(p => p.ObserverSlot == 0 ? 10 : p.ObserverSlot);
		var observedT = game?.Players.Where(p => p.Side == TeamSide.Terrorists).Min(p => p.ObserverSlot == 0 ? 10 : p.ObserverSlot);
		// CT goes left when its lowest slot is not higher than T's, or when no game is given; in
		// the example above T goes left.
		var ctFirst = observedCt is int a && observedT is int b ? a <= b : true;
		var left = ctFirst ? m.Ct.TeamId : m.T.TeamId;
		var right = ctFirst ? m.T.TeamId : m.Ct.TeamId;
		// Team ids matching neither series team get 0 wins.
		int SeriesWins(string id) => id == m.TeamA.Id ? m.TeamA.SeriesWins : id == m.TeamB.Id ? m.TeamB.SeriesWins : 0;
		// Each veto reports decision "NO", played when its map is Completed, and per-team scores
		// only when both scores exist.
		return new
		{
			id = m.Id, current, startsAt = m.StartsAt, delayedStartsAt = m.DelayedStartsAt,
			leftTeam = new { teamId = left, seriesScore = SeriesWins(left) },
			rightTeam = new { teamId = right, seriesScore = SeriesWins(right) },
			matchFormat = "bo" + m.BestOf,
			vetos = m.Vetos.Select(v => new
			{
				teamId = v.TeamId, mapname = v.GameName, decision = "NO", type = Name<MapDecisionKind>(v.Type),
				played = m.Maps.FirstOrDefault(x => x.Id == v.MapId)?.Status == MapResultStatus.Completed,
				winnerTeamId = m.Maps.FirstOrDefault(x => x.Id == v.MapId)?.WinnerTeamId,
				teamDict = m.Maps.FirstOrDefault(x => x.Id == v.MapId)?.ScoreA is int scoreA && m.Maps.FirstOrDefault(x => x.Id == v.MapId)?.ScoreB is int scoreB ? new Dictionary<string, int> { [m.TeamA.Id] = scoreA, [m.TeamB.Id] = scoreB } : null
			}).ToArray()
		};
	}
}
