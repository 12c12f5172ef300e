#nullable enable
#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable assigned but never used
#pragma warning disable CS8597 // Thrown value may be null.

namespace DORVIDEX.Hud.Sdk
{
    /// <summary>Source-generated serializer metadata for the DORVIDEX HUD SDK wire contracts.</summary>
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptions(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase)]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DORVIDEX.Live.Contracts.LiveSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DORVIDEX.Live.Contracts.HudMessageV3))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DORVIDEX.Live.Contracts.KillFeedEntry))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DORVIDEX.Live.Contracts.HudSessionMessageV3))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DORVIDEX.Live.Contracts.HudRoundHistory))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DORVIDEX.Live.Contracts.HudMapAnalysis))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DORVIDEX.Live.Contracts.HudCombatRound))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DORVIDEX.Live.Contracts.HudEconomyHistory))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DORVIDEX.Live.Contracts.HudRecordingSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DORVIDEX.Live.Contracts.HudRecordingMessage))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DORVIDEX.Live.Contracts.HudRecordingSelection))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DORVIDEX.Live.Contracts.HudRecordingState))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::System.Text.Json.JsonElement))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(global::DORVIDEX.Live.Contracts.HudPanelMessage))]
    [global::System.Text.Json.Serialization.JsonSerializable(typeof(string))]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.2326")]
    public partial class HudSdkJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> _Boolean;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> _NullableBoolean;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double> _Double;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double?> _NullableDouble;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.BombState> _BombState;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.BombStatus> _BombStatus;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.BombStatus?> _NullableBombStatus;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.CompetitionSectionKind> _CompetitionSectionKind;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.CountdownPhase> _CountdownPhase;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.CountdownPhase?> _NullableCountdownPhase;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.CountdownState> _CountdownState;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.DataFreshness> _DataFreshness;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.DraftStatus> _DraftStatus;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.DraftStatus?> _NullableDraftStatus;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.DraftTeam> _DraftTeam;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.FlamePoint> _FlamePoint;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.GameMode> _GameMode;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.GameMode?> _NullableGameMode;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.GameState> _GameState;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.GrenadeKind> _GrenadeKind;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.GrenadeKind?> _NullableGrenadeKind;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.GrenadeState> _GrenadeState;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.GsiSection> _GsiSection;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudAnalyzedPlayer> _HudAnalyzedPlayer;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudAnalyzedRound> _HudAnalyzedRound;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudAnalyzedTeam> _HudAnalyzedTeam;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudBuyClass> _HudBuyClass;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudCarriedWeapon> _HudCarriedWeapon;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudClockV3> _HudClockV3;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudCombatDuel> _HudCombatDuel;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudCombatEvent> _HudCombatEvent;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudCombatEventKind> _HudCombatEventKind;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudCombatHit> _HudCombatHit;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudCombatKill> _HudCombatKill;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudCombatPlayer> _HudCombatPlayer;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudCombatRound> _HudCombatRound;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudCombatTrade> _HudCombatTrade;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudEconomyEvent> _HudEconomyEvent;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudEconomyEventKind> _HudEconomyEventKind;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudEconomyHistory> _HudEconomyHistory;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudEconomyPlayer> _HudEconomyPlayer;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudEconomyRound> _HudEconomyRound;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudEvidence> _HudEvidence;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudForceBuyAssessment> _HudForceBuyAssessment;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudForceBuyKind> _HudForceBuyKind;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudGameV3> _HudGameV3;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudMapAnalysis> _HudMapAnalysis;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudMessageKindV3> _HudMessageKindV3;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudMessageV3> _HudMessageV3;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudObjectKindV3> _HudObjectKindV3;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudObjectV3> _HudObjectV3;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudObservedCashFlow> _HudObservedCashFlow;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudOrderV3> _HudOrderV3;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPanelAction> _HudPanelAction;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPanelMessage> _HudPanelMessage;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPanelReference> _HudPanelReference;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPanelState> _HudPanelState;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPlayerEquipmentV3> _HudPlayerEquipmentV3;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPlayerIdentityV3> _HudPlayerIdentityV3;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPlayerPoseV3> _HudPlayerPoseV3;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPlayerSideStatistics> _HudPlayerSideStatistics;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPlayerStatisticsV3> _HudPlayerStatisticsV3;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPlayerVitalsV3> _HudPlayerVitalsV3;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPlayerWeaponsV3> _HudPlayerWeaponsV3;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRadarV3> _HudRadarV3;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRecordedRound> _HudRecordedRound;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRecordedRoundStatus> _HudRecordedRoundStatus;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRecordingGap> _HudRecordingGap;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRecordingGapReason> _HudRecordingGapReason;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRecordingMessage> _HudRecordingMessage;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRecordingSelection> _HudRecordingSelection;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRecordingSnapshot> _HudRecordingSnapshot;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRecordingState> _HudRecordingState;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRosterV3> _HudRosterV3;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRoundCheckpoint> _HudRoundCheckpoint;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRoundCheckpointKind> _HudRoundCheckpointKind;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRoundHistory> _HudRoundHistory;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRoundHistoryStatus> _HudRoundHistoryStatus;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRoundPlayer> _HudRoundPlayer;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudSessionKindV3> _HudSessionKindV3;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudSessionMessageV3> _HudSessionMessageV3;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudViewStateV3> _HudViewStateV3;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3> _HudWeaponDefinitionV3;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudWeaponRuntimeV3> _HudWeaponRuntimeV3;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.KillFeedEntry> _KillFeedEntry;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.KillParticipant> _KillParticipant;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.LiveSnapshot> _LiveSnapshot;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.ManagedCompetition> _ManagedCompetition;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.ManagedCompetitionSeason> _ManagedCompetitionSeason;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.ManagedCompetitionSection> _ManagedCompetitionSection;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.ManagedCompetitionSponsor> _ManagedCompetitionSponsor;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.ManagedCompetitionStructure> _ManagedCompetitionStructure;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.ManagedCompetitionStructureSection> _ManagedCompetitionStructureSection;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.ManagedMatch> _ManagedMatch;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.ManagedMatchMap> _ManagedMatchMap;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.ManagedTeam> _ManagedTeam;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.ManagedVeto> _ManagedVeto;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.MapDecisionKind> _MapDecisionKind;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.MapKind> _MapKind;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.MapKind?> _NullableMapKind;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.MapResultStatus> _MapResultStatus;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.MapResultStatus?> _NullableMapResultStatus;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.MatchPhase> _MatchPhase;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.MatchPhase?> _NullableMatchPhase;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.MatchStats> _MatchStats;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.PlayerActivity> _PlayerActivity;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.PlayerActivity?> _NullablePlayerActivity;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.PlayerState> _PlayerState;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.ProviderState> _ProviderState;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.RadarPlayer> _RadarPlayer;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.RadarState> _RadarState;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.RecordedPlayerStats> _RecordedPlayerStats;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.RoundPhase> _RoundPhase;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.RoundPhase?> _NullableRoundPhase;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.RoundResult> _RoundResult;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.RoundWinReason> _RoundWinReason;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.RoundWinReason?> _NullableRoundWinReason;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.SideState> _SideState;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.TeamRecognitionStatus> _TeamRecognitionStatus;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.TeamSide> _TeamSide;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.TeamSide?> _NullableTeamSide;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.TeamSideResolution> _TeamSideResolution;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.TournamentDraftState> _TournamentDraftState;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.Vector3State> _Vector3State;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.WeaponCategory> _WeaponCategory;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.WeaponCategory?> _NullableWeaponCategory;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.WeaponKind> _WeaponKind;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.WeaponKind?> _NullableWeaponKind;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.WeaponState> _WeaponState;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.WeaponStatus> _WeaponStatus;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.WeaponStatus?> _NullableWeaponStatus;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::DORVIDEX.Live.Contracts.HudPanelReference>> _DictionaryStringHudPanelReference;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.Dictionary<string, global::DORVIDEX.Live.Contracts.HudPanelReference>>> _DictionaryStringDictionaryStringHudPanelReference;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>>> _DictionaryStringDictionaryStringJsonElement;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>> _DictionaryStringJsonElement;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::DORVIDEX.Live.Contracts.ManagedCompetitionSeason>> _IReadOnlyListManagedCompetitionSeason;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::DORVIDEX.Live.Contracts.ManagedCompetitionSection>> _IReadOnlyListManagedCompetitionSection;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::DORVIDEX.Live.Contracts.ManagedCompetitionSponsor>> _IReadOnlyListManagedCompetitionSponsor;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::DORVIDEX.Live.Contracts.ManagedCompetitionStructureSection>> _IReadOnlyListManagedCompetitionStructureSection;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::DORVIDEX.Live.Contracts.ManagedMatchMap>> _IReadOnlyListManagedMatchMap;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::DORVIDEX.Live.Contracts.ManagedVeto>> _IReadOnlyListManagedVeto;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.FlamePoint>> _ImmutableArrayFlamePoint;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.FlamePoint>?> _NullableImmutableArrayFlamePoint;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GrenadeState>> _ImmutableArrayGrenadeState;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GrenadeState>?> _NullableImmutableArrayGrenadeState;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GsiSection>> _ImmutableArrayGsiSection;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedPlayer>> _ImmutableArrayHudAnalyzedPlayer;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedRound>> _ImmutableArrayHudAnalyzedRound;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedTeam>> _ImmutableArrayHudAnalyzedTeam;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCarriedWeapon>> _ImmutableArrayHudCarriedWeapon;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatDuel>> _ImmutableArrayHudCombatDuel;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatEvent>> _ImmutableArrayHudCombatEvent;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatPlayer>> _ImmutableArrayHudCombatPlayer;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatTrade>> _ImmutableArrayHudCombatTrade;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyEvent>> _ImmutableArrayHudEconomyEvent;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyPlayer>> _ImmutableArrayHudEconomyPlayer;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyRound>> _ImmutableArrayHudEconomyRound;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudForceBuyAssessment>> _ImmutableArrayHudForceBuyAssessment;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudObjectV3>> _ImmutableArrayHudObjectV3;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudPlayerSideStatistics>> _ImmutableArrayHudPlayerSideStatistics;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudRecordedRound>> _ImmutableArrayHudRecordedRound;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudRecordingGap>> _ImmutableArrayHudRecordingGap;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudRoundCheckpoint>> _ImmutableArrayHudRoundCheckpoint;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudRoundPlayer>> _ImmutableArrayHudRoundPlayer;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3>> _ImmutableArrayHudWeaponDefinitionV3;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3>?> _NullableImmutableArrayHudWeaponDefinitionV3;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudWeaponRuntimeV3>> _ImmutableArrayHudWeaponRuntimeV3;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudWeaponRuntimeV3>?> _NullableImmutableArrayHudWeaponRuntimeV3;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.KillFeedEntry>> _ImmutableArrayKillFeedEntry;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.PlayerState>> _ImmutableArrayPlayerState;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.RadarPlayer>> _ImmutableArrayRadarPlayer;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.RoundResult>> _ImmutableArrayRoundResult;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.RoundResult>?> _NullableImmutableArrayRoundResult;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.WeaponState>> _ImmutableArrayWeaponState;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.WeaponState>?> _NullableImmutableArrayWeaponState;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<int>> _ImmutableArrayInt32;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<string>> _ImmutableArrayString;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset> _DateTimeOffset;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset?> _NullableDateTimeOffset;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid> _Guid;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement> _JsonElement;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement?> _NullableJsonElement;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> _Int32;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> _NullableInt32;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> _Int64;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long?> _NullableInt64;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string> _String;
            private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<uint> _UInt32;
        private const global::System.Reflection.BindingFlags InstanceMemberBindingFlags = global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic;
    }
}
#pragma warning restore CS0162
#pragma warning restore CS0219
#pragma warning restore CS8597
#nullable restore
