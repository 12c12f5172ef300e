/*
 * Turns one game-state-integration JSON payload into an immutable GsiState, and rejects it unless
 * the root is an object whose provider.appid equals 730. Parse reads the map, round, player,
 * allplayers, bomb, grenades, countdown and draft sections through small section readers, which in
 * turn use the field helpers Child, Text, Number, SignedNumber, Decimal, Boolean, Vector and
 * EnumValue. Those helpers share one rule: an absent or JSON-null field becomes null, and a field
 * of the wrong kind throws FormatException, so one bad value fails the whole parse. Collections
 * have fixed size caps. A filtered copy of each raw section is also kept alongside the typed
 * state.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using DORVIDEX.Live.Contracts;
using System.Text.Json;

namespace DORVIDEX.Live;

public static class GsiParser
{
    /// <summary>
    /// Every one of these player state fields must be a present, non-negative integer before
    /// ReadDefuseKit will infer a missing defuse kit as false. If any of them is present but
    /// invalid, Number throws from inside that check.
    /// </summary>
    private static readonly string[] CompletePlayerStateNumbers =
        ["health", "armor", "flashed", "smoked", "burning", "money", "round_kills", "round_killhs", "round_totaldmg", "equip_value"];

    public static GsiState Parse(JsonElement root)
    {
        // Child returns an Undefined element for a missing provider, so Number yields null, and
        // null != 730 is true. A missing appid is therefore rejected just like a wrong one.
        if (root.ValueKind != JsonValueKind.Object || Number(Child(root, "provider"), "appid") != 730)
        {
            throw new FormatException("CS2 provider.appid 730 required.");
        }

        var map = Child(root, "map");
        var player = Child(root, "player");
        var players = Child(root, "allplayers");
        var builder = ImmutableArray.CreateBuilder<PlayerState>();

        // The allplayers object is keyed by player id, and each key is passed on as the fallback
        // id for a player entry that has no steamid.
        if (players.ValueKind == JsonValueKind.Object)
        {
            foreach (var p in players.EnumerateObject())
            {
                // The count is checked before each add, so 128 players are accepted and the 129th
                // throws.
                if (builder.Count >= 128)
                {
                    throw new FormatException("Too many players.");
                }

                if (p.Value.ValueKind != JsonValueKind.Object)
                {
                    throw new FormatException("Invalid player.");
                }

                builder.Add(ReadPlayer(p.Value, p.Name));
            }
        }
        else if (players.ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null)
        {
            throw new FormatException("Invalid allplayers.");
        }

        // The top-level player section has no enclosing key, so it gets no fallback id.
        var currentPlayer = player.ValueKind == JsonValueKind.Object ? ReadPlayer(player, null) : null;
        // Only a current player whose activity parses as Playing becomes the spectator camera; an
        // unknown or missing activity yields null.
        var activeSpectatorCamera = currentPlayer is { Activity: PlayerActivity.Playing } ? currentPlayer : null;
        var provider = Child(root, "provider");
        double providerTimestamp;
        // Unlike Decimal, a non-numeric or non-finite timestamp is silently dropped to null
        // instead of throwing. The same value is passed both to ProviderState and to the GsiState
        // constructor.
        var timestamp = Child(provider, "timestamp").ValueKind == JsonValueKind.Number &&
                        Child(provider, "timestamp").TryGetDouble(out providerTimestamp) &&
                        double.IsFinite(providerTimestamp)
            ? (double?)providerTimestamp
            : null;
        var gameState = new GameState(
            Text(map, "name"),
            EnumValue<MatchPhase>(map, "phase"),
            GsiRoundNumber.FromSource(
                Number(map, "round"),
                EnumValue<MatchPhase>(map, "phase"),
                EnumValue<RoundPhase>(Child(root, "round"), "phase")),
            EnumValue<RoundPhase>(Child(root, "round"), "phase"),
            ReadSide(Child(map, "team_ct")),
            ReadSide(Child(map, "team_t")),
            activeSpectatorCamera,
            builder.ToImmutable());

        var state = new GsiState(gameState with
        {
            MapKind = GsiContent.Map(Text(map, "name")),
            Provider = new ProviderState(Text(provider, "name"), 730, Number(provider, "version"), Text(provider, "steamid"), timestamp),
            TournamentDraft = ReadDraft(Child(root, "tournamentdraft")),
            CurrentPlayer = currentPlayer,
            MatchesToWinSeries = Number(map, "num_matches_to_win_series"),
            CurrentSpectators = Number(map, "current_spectators"),
            SouvenirsTotal = Number(map, "souvenirs_total"),
            RoundWinReason = EnumValue<RoundWinReason>(Child(root, "round"), "win_type"),
            AvailableSections = Sections.Where(s => Child(root, s.Key).ValueKind is not JsonValueKind.Undefined and not JsonValueKind.Null).Select(s => s.Value).ToImmutableArray(),
            Mode = EnumValue<GameMode>(map, "mode"),
            RoundWinner = EnumValue<TeamSide>(Child(root, "round"), "win_team"),
            RoundBomb = EnumValue<BombStatus>(Child(root, "round"), "bomb"),
            RoundWins = ReadRoundWins(Child(map, "round_wins")),
            Countdown = Object(Child(root, "phase_countdowns"))
                ? new CountdownState(EnumValue<CountdownPhase>(Child(root, "phase_countdowns"), "phase"), Decimal(Child(root, "phase_countdowns"), "phase_ends_in"))
                : null,
            Bomb = ReadBomb(Child(root, "bomb")),
            Grenades = ReadGrenades(Child(root, "grenades")),
            SourceBlocks = ReadBlocks(root),
        }, timestamp);
        // This stores the raw map.round value as sent, separate from the round number that
        // GsiRoundNumber derives.
        state.SourceRoundIndex = Number(map, "round");
        return state;
    }

    /// <summary>
    /// The side is null when absent, and Object throws if it is present but not an object.
    /// </summary>
    private static SideState? ReadSide(JsonElement side) => Object(side) ? new SideState(Text(side, "name"), Number(side, "score"))
    {
        Flag = Text(side, "flag"),
        ConsecutiveRoundLosses = Number(side, "consecutive_round_losses"),
        TimeoutsRemaining = Number(side, "timeouts_remaining"),
        MatchesWon = Number(side, "matches_won_this_series")
    } : null;

    /// <summary>
    /// A steamid field inside the entry wins over the allplayers key. observer_slot is kept twice:
    /// raw and signed as SourceObserverSlot, and remapped through ObserverKey as ObserverSlot.
    /// </summary>
    private static PlayerState ReadPlayer(JsonElement p, string? id)
    {
        var state = Child(p, "state");
        var stats = Child(p, "match_stats");
        return new PlayerState(
            Text(p, "steamid") ?? id,
            Text(p, "name"),
            EnumValue<TeamSide>(p, "team"),
            EnumValue<PlayerActivity>(p, "activity"),
            Number(state, "health"))
        {
            XpOverloadLevel = Number(p, "xpoverload"),
            SpectationTargetSteamId = Text(p, "spectarget"),
            SourceObserverSlot = SignedNumber(p, "observer_slot"),
            Clan = Text(p, "clan"),
            ObserverSlot = ObserverKey(SignedNumber(p, "observer_slot")),
            Armor = Number(state, "armor"),
            Helmet = Boolean(state, "helmet"),
            DefuseKit = ReadDefuseKit(p, state),
            Money = Number(state, "money"),
            EquipmentValue = Number(state, "equip_value"),
            Flashed = Number(state, "flashed"),
            Smoked = Number(state, "smoked"),
            Burning = Number(state, "burning"),
            RoundKills = Number(state, "round_kills"),
            RoundHeadshotKills = Number(state, "round_killhs"),
            RoundDamage = Number(state, "round_totaldmg"),
            Position = Vector(p, "position"),
            Forward = Vector(p, "forward"),
            Stats = Object(stats) ? new MatchStats(Number(stats, "kills"), Number(stats, "assists"), Number(stats, "deaths"), Number(stats, "mvps"), SignedNumber(stats, "score")) : null,
            Weapons = ReadWeapons(Child(p, "weapons")),
        };
    }

    /// <summary>
    /// An explicit defusekit field always wins, and a JSON null there yields null because its kind
    /// is Null, not Undefined. Without the field, false is inferred only for a counter-terrorist
    /// who is not in the menu and whose state block has a helmet value and all
    /// CompletePlayerStateNumbers. Anything else yields null, meaning unknown.
    /// </summary>
    private static bool? ReadDefuseKit(JsonElement player, JsonElement state)
    {
        if (Child(state, "defusekit").ValueKind is not JsonValueKind.Undefined)
        {
            return Boolean(state, "defusekit");
        }

        return EnumValue<TeamSide>(player, "team") == TeamSide.CounterTerrorists
               && EnumValue<PlayerActivity>(player, "activity") != PlayerActivity.Menu
               && Boolean(state, "helmet") is not null
               && Array.TrueForAll(CompletePlayerStateNumbers, name => Number(state, name) is not null)
            ? false
            : null;
    }

    /// <summary>
    /// Strips underscores, spaces and hyphens, lowercases the value, applies aliases per enum type,
    /// then matches member names case-insensitively. For example "scrim_comp_2v2" becomes
    /// "scrimcomp2v2" and then "wingman", and "CT" becomes "ct" and then "counterterrorists". A
    /// present but unmatched value returns default(T), not null; null only means the field was
    /// absent.
    /// </summary>
    private static T? EnumValue<T>(JsonElement element, string field) where T : struct, Enum
    {
        var value = Text(element, field);
        if (value is null)
        {
            return null;
        }

        var key = value.Replace("_", "").Replace(" ", "").Replace("-", "").ToLowerInvariant();
        // Aliases are keyed on the enum's type name as a string, so renaming one of these enums
        // silently disables its aliases.
        key = (typeof(T).Name, key) switch
        {
            ("GameMode", "scrimcomp5v5") => "scrimcompetitive5v5",
            ("GameMode", "scrimcomp2v2") => "wingman",
            ("GameMode", "gungameprogressive") => "armsrace",
            ("GameMode", "gungametrbomb") => "demolition",
            ("WeaponCategory", "c4") => "bomb",
            ("WeaponCategory", "smg") => "submachinegun",
            ("GrenadeKind", "hegrenade" or "frag") => "highexplosive",
            ("GrenadeKind", "incgrenade") => "incendiary",
            ("TeamSide", "ct") => "counterterrorists",
            ("TeamSide", "t") => "terrorists",
            ("CountdownPhase", "timeoutct") => "timeoutcounterterrorists",
            ("CountdownPhase", "timeoutt") => "timeoutterrorists",
            _ => key
        };

        foreach (var candidate in Enum.GetValues<T>())
        {
            if (candidate.ToString().Equals(key, StringComparison.OrdinalIgnoreCase))
            {
                return candidate;
            }
        }

        return default(T);
    }

    /// <summary>
    /// Maps slots 0–8 to 1–9 and slot 9 to 0 ((9 + 1) % 10). Negative slots, slots above 9 and null
    /// give null.
    /// </summary>
    private static int? ObserverKey(int? index) => index is >= 0 and <= 9 ? (index.Value + 1) % 10 : null;
    /// <summary>
    /// Returns false for absent or null, true for an object, and throws for any other kind. Some
    /// callers use it purely for that check and ignore the result.
    /// </summary>
    private static bool Object(JsonElement e) => e.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? false : e.ValueKind == JsonValueKind.Object ? true : throw new FormatException("Expected object.");
    private static bool? Boolean(JsonElement e, string name)
    {
        var v = Child(e, name);
        return v.ValueKind switch
        {
            JsonValueKind.Undefined or JsonValueKind.Null => null,
            JsonValueKind.True => true,
            JsonValueKind.False => false,
            _ => throw new FormatException("Invalid boolean.")
        };
    }

    /// <summary>
    /// Accepts a JSON number or a numeric string in invariant culture, so "12.5" gives 12.5. "1,5",
    /// NaN or infinity throw.
    /// </summary>
    private static double? Decimal(JsonElement e, string name)
    {
        var v = Child(e, name);
        if (v.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return null;
        }

        if (v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out var n) && double.IsFinite(n))
        {
            return n;
        }

        if (v.ValueKind == JsonValueKind.String && double.TryParse(v.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out n) && double.IsFinite(n))
        {
            return n;
        }

        throw new FormatException("Invalid decimal.");
    }

    /// <summary>
    /// Expects exactly three comma-separated parts; NumberStyles.Float permits surrounding
    /// whitespace, so "1.5, -2, 64" parses to (1.5, -2, 64), while "1,2" or "1,2,3,4" throw.
    /// </summary>
    private static Vector3State? Vector(JsonElement e, string name)
    {
        var s = Text(e, name);
        if (s is null)
        {
            return null;
        }

        var parts = s.Split(',');
        if (parts.Length != 3)
        {
            throw new FormatException("Invalid vector.");
        }

        var n = parts.Select(p =>
        {
            if (!double.TryParse(p, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || !double.IsFinite(value))
            {
                throw new FormatException("Invalid coordinate.");
            }

            return value;
        }).ToArray();
        return new Vector3State(n[0], n[1], n[2]);
    }

    /// <summary>
    /// Each property name becomes the weapon's key, and more than 64 entries throw.
    /// </summary>
    private static ImmutableArray<WeaponState>? ReadWeapons(JsonElement e)
    {
        if (!Object(e))
        {
            return null;
        }

        var builder = ImmutableArray.CreateBuilder<WeaponState>();
        foreach (var p in e.EnumerateObject())
        {
            if (builder.Count >= 64)
            {
                throw new FormatException("Too many weapons.");
            }

            var w = p.Value;
            // This call only enforces the object check. A JSON-null entry passes it as false and
            // yields a WeaponState whose fields are all null.
            Object(w);
            builder.Add(new WeaponState(p.Name, Text(w, "name"), EnumValue<WeaponCategory>(w, "type"), EnumValue<WeaponStatus>(w, "state"), Text(w, "paintkit"), Number(w, "ammo_clip"), Number(w, "ammo_clip_max"), Number(w, "ammo_reserve")) { Kind = GsiContent.Weapon(Text(w, "name")) });
        }

        return builder.ToImmutable();
    }

    private static ImmutableArray<RoundResult>? ReadRoundWins(JsonElement e)
    {
        if (!Object(e))
        {
            return null;
        }

        // Keys must parse as integers of 1 or more. A non-string value throws inside Text, and a
        // null value becomes "", giving Unknown for both winner and reason. Results are sorted by
        // round number, so key order in the payload does not matter.
        return e.EnumerateObject().Select(p =>
        {
            if (!int.TryParse(p.Name, out var round) || round < 1)
            {
                throw new FormatException("Invalid round number.");
            }
            var value = Text(e, p.Name) ?? "";
            // The winner comes from the prefix alone and the reason from the full string.
            // "ct_win_defuse" gives CounterTerrorists with BombDefused, while any unlisted suffix
            // keeps its winner with reason Unknown.
            var winner = value.StartsWith("ct_", StringComparison.Ordinal) ? TeamSide.CounterTerrorists : value.StartsWith("t_", StringComparison.Ordinal) ? TeamSide.Terrorists : TeamSide.Unknown;
            var reason = value switch
            {
                "ct_win_elimination" or "t_win_elimination" => RoundWinReason.Elimination,
                "t_win_bomb" => RoundWinReason.BombExploded,
                "ct_win_defuse" => RoundWinReason.BombDefused,
                "t_win_time" or "ct_win_time" => RoundWinReason.TimeExpired,
                "ct_win_rescue" => RoundWinReason.HostageRescued,
                _ => RoundWinReason.Unknown
            };
            return new RoundResult(round, winner, reason);
        }).OrderBy(r => r.RoundNumber).ToImmutableArray();
    }

    private static BombState? ReadBomb(JsonElement e) => Object(e) ? new BombState(EnumValue<BombStatus>(e, "state"), Text(e, "player"), Vector(e, "position"), Decimal(e, "countdown")) : null;
    /// <summary>
    /// Grenades are keyed by id and capped at 1024. As with weapons, a null entry passes the Object
    /// call and produces all-null fields.
    /// </summary>
    private static ImmutableArray<GrenadeState>? ReadGrenades(JsonElement e)
    {
        if (!Object(e))
        {
            return null;
        }

        var builder = ImmutableArray.CreateBuilder<GrenadeState>();
        foreach (var p in e.EnumerateObject())
        {
            if (builder.Count >= 1024)
            {
                throw new FormatException("Too many grenades.");
            }

            var g = p.Value;
            Object(g);
            builder.Add(new GrenadeState(p.Name, EnumValue<GrenadeKind>(g, "type"), Text(g, "owner"), Vector(g, "position"), Vector(g, "velocity"), Decimal(g, "lifetime"), Decimal(g, "effecttime")) { Flames = ReadFlames(Child(g, "flames")) });
        }

        return builder.ToImmutable();
    }

    /// <summary>
    /// Only Undefined is skipped, so a section sent as null is stored as a null element. Each kept
    /// section is rewritten through Clean and then reparsed.
    /// </summary>
    private static ImmutableDictionary<string, JsonElement> ReadBlocks(JsonElement root)
    {
        var builder = ImmutableDictionary.CreateBuilder<string, JsonElement>();
        foreach (var name in new[] { "provider", "map", "round", "player", "allplayers", "phase_countdowns", "bomb", "grenades", "tournamentdraft" })
        {
            var v = Child(root, name);
            if (v.ValueKind is not JsonValueKind.Undefined)
            {
                using var ms = new MemoryStream();
                // The inner using disposes the writer, which flushes it, before ms.ToArray() reads
                // the bytes; reading before that could return incomplete JSON.
                using (var w = new Utf8JsonWriter(ms))
                {
                    Clean(w, v);
                }
                // Clone is required because the document is disposed at the end of the block, and
                // a stored uncloned element would point into freed memory.
                using var d = JsonDocument.Parse(ms.ToArray());
                builder.Add(name, d.RootElement.Clone());
            }
        }

        return builder.ToImmutable();
    }

    private static TournamentDraftState? ReadDraft(JsonElement d) => Object(d) ? new TournamentDraftState(EnumValue<DraftStatus>(d, "state"), Number(d, "eventid"), Text(d, "event"), Number(d, "stageid"), Text(d, "stage"), new DraftTeam(Number(d, "teamid1"), Text(d, "team1")), new DraftTeam(Number(d, "teamid2"), Text(d, "team2"))) : null;

    /// <summary>
    /// Each property is a flame id whose value is a position string read through Vector; a null or
    /// absent position throws. More than 2048 points throw.
    /// </summary>
    private static ImmutableArray<FlamePoint>? ReadFlames(JsonElement f)
    {
        if (!Object(f))
        {
            return null;
        }

        var builder = ImmutableArray.CreateBuilder<FlamePoint>();
        foreach (var p in f.EnumerateObject())
        {
            if (builder.Count >= 2048)
            {
                throw new FormatException("Too many flame points.");
            }

            builder.Add(new FlamePoint(p.Name, Vector(f, p.Name) ?? throw new FormatException("Missing flame position.")));
        }

        return builder.ToImmutable();
    }

    /// <summary>
    /// Copies the element recursively, dropping the filtered property names at every depth,
    /// including inside objects nested in arrays. Scalars are copied unchanged.
    /// </summary>
    private static void Clean(Utf8JsonWriter writer, JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            writer.WriteStartObject();
            foreach (var p in value.EnumerateObject())
            {
                // auth and token are matched case-insensitively, while previously and added are
                // matched only in exact lower case.
                var sensitive = p.Name.Equals("auth", StringComparison.OrdinalIgnoreCase) || p.Name.Equals("token", StringComparison.OrdinalIgnoreCase) || p.Name is "previously" or "added";
                if (!sensitive)
                {
                    writer.WritePropertyName(p.Name);
                    Clean(writer, p.Value);
                }
            }

            writer.WriteEndObject();
            return;
        }

        if (value.ValueKind == JsonValueKind.Array)
        {
            writer.WriteStartArray();
            foreach (var item in value.EnumerateArray())
            {
                Clean(writer, item);
            }

            writer.WriteEndArray();
            return;
        }

        value.WriteTo(writer);
    }
    /// <summary>
    /// Unlike Number, negative integers are allowed, since observer slots and match scores are read
    /// through it. Fractional values and values outside Int32 throw.
    /// </summary>
    private static int? SignedNumber(JsonElement e, string name)
    {
        var v = Child(e, name);
        if (v.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return null;
        }

        if (v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out var n))
        {
            throw new FormatException("Invalid integer.");
        }

        return n;
    }

    /// <summary>
    /// Returns a default element, whose kind is Undefined, when e is not an object or lacks the
    /// property. Callers can therefore chain lookups through missing sections without null checks.
    /// </summary>
    public static JsonElement Child(JsonElement e, string name) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(name, out var v) ? v : default;
    /// <summary>
    /// Returns null for absent or null, and throws for non-strings and for strings longer than 256
    /// characters.
    /// </summary>
    public static string? Text(JsonElement e, string name)
    {
        var v = Child(e, name);
        if (v.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return null;
        }

        if (v.ValueKind != JsonValueKind.String)
        {
            throw new FormatException("Invalid text field.");
        }

        var s = v.GetString();
        return s?.Length > 256 ? throw new FormatException("Text field too long.") : s;
    }
    /// <summary>
    /// Only non-negative Int32 values pass, so 3 is accepted while -1, 2.5 or a quoted "3" throw.
    /// </summary>
    private static int? Number(JsonElement e, string name)
    {
        var v = Child(e, name);
        if (v.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
        {
            return null;
        }

        if (v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out var n) || n < 0)
        {
            throw new FormatException("Invalid numeric field.");
        }

        return n;
    }
    /// <summary>
    /// The order of this array fixes the order of AvailableSections, and its keys match the names
    /// copied by ReadBlocks.
    /// </summary>
    private static readonly KeyValuePair<string, GsiSection>[] Sections =
    {
        new("provider", GsiSection.Provider),
        new("map", GsiSection.Map),
        new("round", GsiSection.Round),
        new("player", GsiSection.Player),
        new("allplayers", GsiSection.AllPlayers),
        new("phase_countdowns", GsiSection.PhaseCountdowns),
        new("bomb", GsiSection.Bomb),
        new("grenades", GsiSection.Grenades),
        new("tournamentdraft", GsiSection.TournamentDraft)
    };
}
