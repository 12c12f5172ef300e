/*
 * Keeps the version-2 protocol constants. HudPanelFieldType has no Unknown member, so its default
 * value is Text, and it uses its own HudPanelFieldTypeConverter.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DORVIDEX.Live.Contracts;

public static class HudProtocol
{
    public const int SchemaVersion = 2;
    public const string HubPath = "live/v2";
    public const string SnapshotPath = "state/v2";
    public const string WatchMethod = "Watch";
}

[JsonConverter(typeof(HudPanelFieldTypeConverter))]
public enum HudPanelFieldType { Text, Checkbox, Select, Player, Team, Match, Image, Images, Action }
