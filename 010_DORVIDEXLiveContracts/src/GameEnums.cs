/*
 * Declares the value sets for game state: bomb, rounds, countdowns, maps, grenades, weapons, teams
 * and feed status. Each enum names HudEnumConverter for itself in a JsonConverter attribute, so
 * System.Text.Json reads and writes it through that converter rather than its built-in enum
 * handling.
 */
using System.Text.Json.Serialization;

namespace DORVIDEX.Live.Contracts;

/// <summary>
/// Every enum here declares Unknown first, so Unknown has the value 0 and is what
/// default(BombStatus), a new array element or an unassigned field holds.
/// </summary>
[JsonConverter(typeof(HudEnumConverter<BombStatus>))]
public enum BombStatus { Unknown, Carried, Dropped, Planting, Planted, Defusing, Defused, Exploded }

[JsonConverter(typeof(HudEnumConverter<CompetitionSectionKind>))]
public enum CompetitionSectionKind { Unknown, Region, Division, Phase, Group, Round, Other }

[JsonConverter(typeof(HudEnumConverter<CountdownPhase>))]
public enum CountdownPhase { Unknown, Warmup, FreezeTime, Live, Over, Bomb, Defuse, TimeoutCounterTerrorists, TimeoutTerrorists, Paused, GameOver }

[JsonConverter(typeof(HudEnumConverter<DataFreshness>))]
public enum DataFreshness { Unknown, Waiting, Live, Stale, Disconnected }

[JsonConverter(typeof(HudEnumConverter<DraftStatus>))]
public enum DraftStatus { Unknown, Live }

[JsonConverter(typeof(HudEnumConverter<FeedConnectionStatus>))]
public enum FeedConnectionStatus { Unknown, Connecting, Connected, Disconnected }

[JsonConverter(typeof(HudEnumConverter<GameMode>))]
public enum GameMode { Unknown, Competitive, Casual, Deathmatch, Wingman, ArmsRace, Demolition, Custom, Cooperative, Skirmish, Training, ScrimCompetitive5v5 }

[JsonConverter(typeof(HudEnumConverter<GrenadeKind>))]
public enum GrenadeKind { Unknown, Smoke, Flashbang, HighExplosive, Molotov, Incendiary, Decoy, Inferno, Firebomb }

[JsonConverter(typeof(HudEnumConverter<GsiSection>))]
public enum GsiSection { Unknown, Provider, Map, Round, Player, AllPlayers, PhaseCountdowns, Bomb, Grenades, TournamentDraft }

[JsonConverter(typeof(HudEnumConverter<MapDecisionKind>))]
public enum MapDecisionKind { Unknown, Pick, Ban, Decider }

[JsonConverter(typeof(HudEnumConverter<MapKind>))]
public enum MapKind
{
    /// <summary>
    /// These three lines form one list: Dust2 is 1 and Dizzy, the last member, is 30.
    /// </summary>
    Unknown, Dust2, Mirage, Inferno, Nuke, Overpass, Ancient, Anubis, Vertigo, Train, Cache,
    Office, Italy, Assault, Aztec, Cobblestone, Tuscan, Canals, Agency, Baggage, Shoots,
    Lake, Safehouse, ShortDust, ShortNuke, Rialto, StMarc, Bank, Sugarcane, Monastery, Dizzy
}

[JsonConverter(typeof(HudEnumConverter<MapResultStatus>))]
public enum MapResultStatus { Unknown, Pending, Live, Completed }

[JsonConverter(typeof(HudEnumConverter<MatchPhase>))]
public enum MatchPhase { Unknown, Warmup, Live, Intermission, GameOver }

[JsonConverter(typeof(HudEnumConverter<PlayerActivity>))]
public enum PlayerActivity { Unknown, Menu, Playing, TextInput }

[JsonConverter(typeof(HudEnumConverter<RoundPhase>))]
public enum RoundPhase { Unknown, FreezeTime, Live, Over }

[JsonConverter(typeof(HudEnumConverter<RoundWinReason>))]
public enum RoundWinReason { Unknown, Elimination, BombExploded, BombDefused, TimeExpired, HostageRescued }

[JsonConverter(typeof(HudEnumConverter<TeamRecognitionStatus>))]
public enum TeamRecognitionStatus { Unknown, NoMatch, Tied, Conflicting, Recognized, Inferred, Manual }

[JsonConverter(typeof(HudEnumConverter<TeamSide>))]
public enum TeamSide { Unknown, CounterTerrorists, Terrorists, Spectator }

[JsonConverter(typeof(HudEnumConverter<WeaponCategory>))]
public enum WeaponCategory
{
    Unknown, Knife, Pistol, SubmachineGun, Rifle, SniperRifle, Shotgun, MachineGun,
    Grenade, Bomb, Equipment, StackableItem, Tablet, Fists, BreachCharge, Melee
}
