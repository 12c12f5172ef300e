/*
 * Declares the value sets for derived HUD data, such as buy classes, combat and economy events,
 * evidence levels, recording state and round checkpoints. Each one starts with Unknown at value 0
 * and names HudEnumConverter as its JSON converter.
 */
using System.Text.Json.Serialization;

namespace DORVIDEX.Live.Contracts;

[JsonConverter(typeof(HudEnumConverter<HudBuyClass>))]
public enum HudBuyClass { Unknown, Eco, Light, Full, Mixed }

[JsonConverter(typeof(HudEnumConverter<HudCombatEventKind>))]
public enum HudCombatEventKind { Unknown, WeaponFire, Hurt, Death }

[JsonConverter(typeof(HudEnumConverter<HudEconomyEventKind>))]
public enum HudEconomyEventKind { Unknown, Purchase, Pickup, Removal }

[JsonConverter(typeof(HudEnumConverter<HudEvidence>))]
public enum HudEvidence { Unknown, Derived, Confirmed }

[JsonConverter(typeof(HudEnumConverter<HudForceBuyKind>))]
public enum HudForceBuyKind { Unknown, ForceLikely, NoForceSignal }

[JsonConverter(typeof(HudEnumConverter<HudRecordedRoundStatus>))]
public enum HudRecordedRoundStatus { Unknown, Recording, Ended, Incomplete }

/// <summary>
/// Members are numbered by position, so WriterOverflow is 3 and AppRestart is 5; reordering the
/// members changes those numbers.
/// </summary>
[JsonConverter(typeof(HudEnumConverter<HudRecordingGapReason>))]
public enum HudRecordingGapReason { Unknown, LateStart, SourceGap, WriterOverflow, RoundsMissing, AppRestart }

[JsonConverter(typeof(HudEnumConverter<HudRoundCheckpointKind>))]
public enum HudRoundCheckpointKind { Unknown, FreezeStart, FreezeLast, LiveStart, RoundEnd }

[JsonConverter(typeof(HudEnumConverter<HudRoundHistoryStatus>))]
public enum HudRoundHistoryStatus { Unknown, Available, NotRecorded, Unavailable }
