/*
 * Holds shared constants for the version-3 live HUD protocol and for its map-analysis,
 * round-history and economy-history payloads, plus the enums that tag v3 messages, objects and
 * sessions.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DORVIDEX.Live.Contracts;

public static class HudV3Protocol
{
    public const int SchemaVersion = 3;
    /// <summary>
    /// HubPath has no leading slash, while BrowserHubPath is rooted and has a different first
    /// segment, so one cannot stand in for the other.
    /// </summary>
    public const string HubPath = "live/v3";
    public const string BrowserHubPath = "/hud-live/v3";
    public const string SnapshotPath = "state/v3";
    public const string WatchMethod = "Watch";
    public const string SessionWatchMethod = "WatchHud";
    /// <summary>
    /// 9007199254740991 is 2^53 - 1, the largest integer a JavaScript number holds exactly, and so
    /// the bound for long values that must survive a trip through a browser.
    /// </summary>
    public const long MaximumSafeInteger = 9007199254740991;
}

public static class HudMapAnalysisProtocol
{
    public const int SchemaVersion = 1;
    public const string BuyRuleVersion = "equipment-v1";
    public const int LightBuyMinimum = 2000;
    public const int FullBuyMinimum = 4000;
}

public static class HudRoundHistoryProtocol
{
    public const int SchemaVersion = 1;
}

public static class HudEconomyHistoryProtocol
{
    public const int SchemaVersion = 1;
    public const string ForceRuleVersion = "force-observed-v2";
}

[JsonConverter(typeof(HudEnumConverter<HudMessageKindV3>))]
public enum HudMessageKindV3 { Unknown, Snapshot, Update }

[JsonConverter(typeof(HudEnumConverter<HudObjectKindV3>))]
public enum HudObjectKindV3
{
    Unknown, Game, Clock, ManagedMatch, Roster, PlayerIdentity, PlayerVitals, PlayerEquipment,
    PlayerWeapons, PlayerStatistics, PlayerPose, Radar, RadarPlayer, Grenade, GrenadeOrder, Kill, KillOrder
}

[JsonConverter(typeof(HudEnumConverter<HudSessionKindV3>))]
public enum HudSessionKindV3 { Unknown, Snapshot, Game, Panel, View, Options }
