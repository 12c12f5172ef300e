#nullable enable
#pragma warning disable CS0219 // Variable is assigned but its value is never used
#pragma warning disable CA1861 // Avoid constant arrays as arguments

namespace DORVIDEX.Hud.Sdk
{
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::DORVIDEX.Live.Contracts.LiveSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::DORVIDEX.Live.Contracts.HudPanelMessage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(string))]
    public partial class HudSdkJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>? _Boolean;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?>? _NullableBoolean;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double>? _Double;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double?>? _NullableDouble;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.BombState>? _BombState;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.BombStatus>? _BombStatus;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.BombStatus?>? _NullableBombStatus;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.CompetitionSectionKind>? _CompetitionSectionKind;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.CountdownPhase>? _CountdownPhase;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.CountdownPhase?>? _NullableCountdownPhase;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.CountdownState>? _CountdownState;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.DataFreshness>? _DataFreshness;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.DraftStatus>? _DraftStatus;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.DraftStatus?>? _NullableDraftStatus;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.DraftTeam>? _DraftTeam;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.FlamePoint>? _FlamePoint;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.GameMode>? _GameMode;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.GameMode?>? _NullableGameMode;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.GameState>? _GameState;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.GrenadeKind>? _GrenadeKind;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.GrenadeKind?>? _NullableGrenadeKind;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.GrenadeState>? _GrenadeState;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.GsiSection>? _GsiSection;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPanelAction>? _HudPanelAction;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPanelMessage>? _HudPanelMessage;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPanelReference>? _HudPanelReference;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPanelState>? _HudPanelState;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.KillFeedEntry>? _KillFeedEntry;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.KillParticipant>? _KillParticipant;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.LiveSnapshot>? _LiveSnapshot;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.ManagedCompetition>? _ManagedCompetition;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.ManagedCompetitionSeason>? _ManagedCompetitionSeason;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.ManagedCompetitionSection>? _ManagedCompetitionSection;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.ManagedCompetitionSponsor>? _ManagedCompetitionSponsor;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.ManagedCompetitionStructure>? _ManagedCompetitionStructure;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.ManagedCompetitionStructureSection>? _ManagedCompetitionStructureSection;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.ManagedMatch>? _ManagedMatch;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.ManagedMatchMap>? _ManagedMatchMap;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.ManagedTeam>? _ManagedTeam;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.ManagedVeto>? _ManagedVeto;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.MapDecisionKind>? _MapDecisionKind;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.MapKind>? _MapKind;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.MapKind?>? _NullableMapKind;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.MapResultStatus>? _MapResultStatus;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.MapResultStatus?>? _NullableMapResultStatus;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.MatchPhase>? _MatchPhase;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.MatchPhase?>? _NullableMatchPhase;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.MatchStats>? _MatchStats;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.PlayerActivity>? _PlayerActivity;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.PlayerActivity?>? _NullablePlayerActivity;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.PlayerState>? _PlayerState;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.ProviderState>? _ProviderState;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.RadarPlayer>? _RadarPlayer;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.RadarState>? _RadarState;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.RecordedPlayerStats>? _RecordedPlayerStats;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.RoundPhase>? _RoundPhase;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.RoundPhase?>? _NullableRoundPhase;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.RoundResult>? _RoundResult;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.RoundWinReason>? _RoundWinReason;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.RoundWinReason?>? _NullableRoundWinReason;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.SideState>? _SideState;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.TeamRecognitionStatus>? _TeamRecognitionStatus;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.TeamSide>? _TeamSide;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.TeamSide?>? _NullableTeamSide;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.TeamSideResolution>? _TeamSideResolution;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.TournamentDraftState>? _TournamentDraftState;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.Vector3State>? _Vector3State;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.WeaponCategory>? _WeaponCategory;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.WeaponCategory?>? _NullableWeaponCategory;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.WeaponKind>? _WeaponKind;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.WeaponKind?>? _NullableWeaponKind;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.WeaponState>? _WeaponState;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.WeaponStatus>? _WeaponStatus;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.WeaponStatus?>? _NullableWeaponStatus;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::DORVIDEX.Live.Contracts.HudPanelReference>>? _DictionaryStringHudPanelReference;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.Dictionary<string, global::DORVIDEX.Live.Contracts.HudPanelReference>>>? _DictionaryStringDictionaryStringHudPanelReference;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>>>? _DictionaryStringDictionaryStringJsonElement;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.Dictionary<string, global::System.Text.Json.JsonElement>>? _DictionaryStringJsonElement;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::DORVIDEX.Live.Contracts.ManagedCompetitionSeason>>? _IReadOnlyListManagedCompetitionSeason;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::DORVIDEX.Live.Contracts.ManagedCompetitionSection>>? _IReadOnlyListManagedCompetitionSection;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::DORVIDEX.Live.Contracts.ManagedCompetitionSponsor>>? _IReadOnlyListManagedCompetitionSponsor;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::DORVIDEX.Live.Contracts.ManagedCompetitionStructureSection>>? _IReadOnlyListManagedCompetitionStructureSection;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::DORVIDEX.Live.Contracts.ManagedMatchMap>>? _IReadOnlyListManagedMatchMap;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::DORVIDEX.Live.Contracts.ManagedVeto>>? _IReadOnlyListManagedVeto;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.FlamePoint>>? _ImmutableArrayFlamePoint;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.FlamePoint>?>? _NullableImmutableArrayFlamePoint;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GrenadeState>>? _ImmutableArrayGrenadeState;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GrenadeState>?>? _NullableImmutableArrayGrenadeState;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GsiSection>>? _ImmutableArrayGsiSection;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.KillFeedEntry>>? _ImmutableArrayKillFeedEntry;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.PlayerState>>? _ImmutableArrayPlayerState;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.RadarPlayer>>? _ImmutableArrayRadarPlayer;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.RoundResult>>? _ImmutableArrayRoundResult;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.RoundResult>?>? _NullableImmutableArrayRoundResult;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.WeaponState>>? _ImmutableArrayWeaponState;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.WeaponState>?>? _NullableImmutableArrayWeaponState;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset>? _DateTimeOffset;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset?>? _NullableDateTimeOffset;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid>? _Guid;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement>? _JsonElement;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>? _Int32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?>? _NullableInt32;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long>? _Int64;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string>? _String;
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<uint>? _UInt32;

        private const global::System.Reflection.BindingFlags InstanceMemberBindingFlags = global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic;

        /// <inheritdoc/>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Boolean
        {
            get => _Boolean ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Create_Boolean(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.BooleanConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <inheritdoc/>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> NullableBoolean
        {
            get => _NullableBoolean ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?>)Options.GetTypeInfo(typeof(bool?));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> Create_NullableBoolean(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<bool>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <inheritdoc/>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double> Double
        {
            get => _Double ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double>)Options.GetTypeInfo(typeof(double));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double> Create_Double(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<double>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<double>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DoubleConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <inheritdoc/>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double?> NullableDouble
        {
            get => _NullableDouble ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double?>)Options.GetTypeInfo(typeof(double?));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double?> Create_NullableDouble(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<double?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double?> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<double>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<double?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <inheritdoc/>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.BombState> BombState
        {
            get => _BombState ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.BombState>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.BombState));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.BombState> Create_BombState(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.BombState>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.BombState> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.BombState>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::DORVIDEX.Live.Contracts.BombState((global::DORVIDEX.Live.Contracts.BombStatus?)args[0], (string)args[1], (global::DORVIDEX.Live.Contracts.Vector3State)args[2], (double?)args[3]),
                    PropertyMetadataInitializer = _ => BombStatePropInit(options),
                    ConstructorParameterMetadataInitializer = BombStateCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.BombState).GetConstructor(InstanceMemberBindingFlags, binder: null, [typeof(global::DORVIDEX.Live.Contracts.BombStatus?), typeof(string), typeof(global::DORVIDEX.Live.Contracts.Vector3State), typeof(double?)], modifiers: null)!,
                    SerializeHandler = BombStateSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::DORVIDEX.Live.Contracts.BombState>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
