#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable is assigned but its value is never used

namespace DORVIDEX.Hud.Sdk
{
public partial class HudSdkJson : global::System.Text.Json.Serialization.JsonSerializerContext
{
private void GameStateSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::DORVIDEX.Live.Contracts.GameState? value)
{
if (value is null)
{
writer.WriteNullValue();
return;
}

writer.WriteStartObject();

writer.WriteString(PropName_map, value.Map);
writer.WritePropertyName(PropName_phase);
global::System.Text.Json.JsonSerializer.Serialize(writer, value.Phase, NullableMatchPhase);
writer.WritePropertyName(PropName_roundNumber);
global::System.Text.Json.JsonSerializer.Serialize(writer, value.RoundNumber, NullableInt32);
writer.WritePropertyName(PropName_roundPhase);
global::System.Text.Json.JsonSerializer.Serialize(writer, value.RoundPhase, NullableRoundPhase);
writer.WritePropertyName(PropName_ct);
SideStateSerializeHandler(writer, value.Ct);
writer.WritePropertyName(PropName_t);
SideStateSerializeHandler(writer, value.T);
writer.WritePropertyName(PropName_observedPlayer);
PlayerStateSerializeHandler(writer, value.ObservedPlayer);
writer.WritePropertyName(PropName_players);
ImmutableArrayPlayerStateSerializeHandler(writer, value.Players);
writer.WritePropertyName(PropName_managedMatch);
ManagedMatchSerializeHandler(writer, value.ManagedMatch);
writer.WritePropertyName(PropName_radar);
RadarStateSerializeHandler(writer, value.Radar);
writer.WritePropertyName(PropName_killFeed);
ImmutableArrayKillFeedEntrySerializeHandler(writer, value.KillFeed);
writer.WritePropertyName(PropName_mapKind);
global::System.Text.Json.JsonSerializer.Serialize(writer, value.MapKind, NullableMapKind);
writer.WritePropertyName(PropName_provider);
ProviderStateSerializeHandler(writer, value.Provider);
writer.WritePropertyName(PropName_tournamentDraft);
TournamentDraftStateSerializeHandler(writer, value.TournamentDraft);
writer.WritePropertyName(PropName_matchesToWinSeries);
global::System.Text.Json.JsonSerializer.Serialize(writer, value.MatchesToWinSeries, NullableInt32);
writer.WritePropertyName(PropName_currentSpectators);
global::System.Text.Json.JsonSerializer.Serialize(writer, value.CurrentSpectators, NullableInt32);
writer.WritePropertyName(PropName_souvenirsTotal);
global::System.Text.Json.JsonSerializer.Serialize(writer, value.SouvenirsTotal, NullableInt32);
writer.WritePropertyName(PropName_roundWinReason);
global::System.Text.Json.JsonSerializer.Serialize(writer, value.RoundWinReason, NullableRoundWinReason);
writer.WritePropertyName(PropName_availableSections);
ImmutableArrayGsiSectionSerializeHandler(writer, value.AvailableSections);
writer.WritePropertyName(PropName_currentPlayer);
PlayerStateSerializeHandler(writer, value.CurrentPlayer);
writer.WritePropertyName(PropName_mode);
global::System.Text.Json.JsonSerializer.Serialize(writer, value.Mode, NullableGameMode);
writer.WritePropertyName(PropName_roundWinner);
global::System.Text.Json.JsonSerializer.Serialize(writer, value.RoundWinner, NullableTeamSide);
writer.WritePropertyName(PropName_roundBomb);
global::System.Text.Json.JsonSerializer.Serialize(writer, value.RoundBomb, NullableBombStatus);
writer.WritePropertyName(PropName_roundWins);
global::System.Text.Json.JsonSerializer.Serialize(writer, value.RoundWins, NullableImmutableArrayRoundResult);
writer.WritePropertyName(PropName_countdown);
CountdownStateSerializeHandler(writer, value.Countdown);
writer.WritePropertyName(PropName_bomb);
BombStateSerializeHandler(writer, value.Bomb);
writer.WritePropertyName(PropName_grenades);
global::System.Text.Json.JsonSerializer.Serialize(writer, value.Grenades, NullableImmutableArrayGrenadeState);

writer.WriteEndObject();
}

private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] GameStateCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
{
new()
{
Name = "Map",
ParameterType = typeof(global::System.String),
Position = 0,
HasDefaultValue = false,
DefaultValue = default,
IsNullable = true
},
new()
{
Name = "Phase",
ParameterType = typeof(global::DORVIDEX.Live.Contracts.MatchPhase?),
Position = 1,
HasDefaultValue = false,
DefaultValue = default,
IsNullable = true
},
new()
{
Name = "RoundNumber",
ParameterType = typeof(global::System.Int32?),
Position = 2,
HasDefaultValue = false,
DefaultValue = default,
IsNullable = true
},
new()
{
Name = "RoundPhase",
ParameterType = typeof(global::DORVIDEX.Live.Contracts.RoundPhase?),
Position = 3,
HasDefaultValue = false,
DefaultValue = default,
IsNullable = true
},
new()
{
Name = "Ct",
ParameterType = typeof(global::DORVIDEX.Live.Contracts.SideState),
Position = 4,
HasDefaultValue = false,
DefaultValue = default,
IsNullable = true
},
new()
{
Name = "T",
ParameterType = typeof(global::DORVIDEX.Live.Contracts.SideState),
Position = 5,
HasDefaultValue = false,
DefaultValue = default,
IsNullable = true
},
new()
{
Name = "ObservedPlayer",
ParameterType = typeof(global::DORVIDEX.Live.Contracts.PlayerState),
Position = 6,
HasDefaultValue = false,
DefaultValue = default,
IsNullable = true
},
new()
{
Name = "Players",
ParameterType = typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.PlayerState>),
Position = 7,
HasDefaultValue = false,
DefaultValue = default,
IsNullable = false
},
new()
{
Name = "ManagedMatch",
ParameterType = typeof(global::DORVIDEX.Live.Contracts.ManagedMatch),
Position = 8,
HasDefaultValue = false,
DefaultValue = default,
IsNullable = true,
IsMemberInitializer = true
},
new()
{
Name = "Radar",
ParameterType = typeof(global::DORVIDEX.Live.Contracts.RadarState),
Position = 9,
HasDefaultValue = false,
DefaultValue = default,
IsNullable = true,
IsMemberInitializer = true
},
new()
{
Name = "KillFeed",
ParameterType = typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.KillFeedEntry>),
Position = 10,
HasDefaultValue = false,
DefaultValue = default,
IsNullable = false,
IsMemberInitializer = true
},
new()
{
Name = "MapKind",
ParameterType = typeof(global::DORVIDEX.Live.Contracts.MapKind?),
Position = 11,
HasDefaultValue = false,
DefaultValue = default,
IsNullable = true,
IsMemberInitializer = true
},
new()
{
Name = "Provider",
ParameterType = typeof(global::DORVIDEX.Live.Contracts.ProviderState),
Position = 12,
HasDefaultValue = false,
DefaultValue = default,
IsNullable = true,
IsMemberInitializer = true
},
new()
{
Name = "TournamentDraft",
ParameterType = typeof(global::DORVIDEX.Live.Contracts.TournamentDraftState),
Position = 13,
HasDefaultValue = false,
DefaultValue = default,
IsNullable = true,
IsMemberInitializer = true
},
new()
{
Name = "MatchesToWinSeries",
ParameterType = typeof(global::System.Int32?),
Position = 14,
HasDefaultValue = false,
DefaultValue = default,
IsNullable = true,
IsMemberInitializer = true
},
new()
{
Name = "CurrentSpectators",
ParameterType = typeof(global::System.Int32?),
Position = 15,
HasDefaultValue = false,
DefaultValue = default,
IsNullable = true,
IsMemberInitializer = true
},
new()
{
Name = "SouvenirsTotal",
ParameterType = typeof(global::System.Int32?),
Position = 16,
HasDefaultValue = false,
DefaultValue = default,
IsNullable = true,
IsMemberInitializer = true
},
new()
{
Name = "RoundWinReason",
ParameterType = typeof(global::DORVIDEX.Live.Contracts.RoundWinReason?),
Position = 17,
HasDefaultValue = false,
DefaultValue = default,
IsNullable = true,
IsMemberInitializer = true
},
new()
{
Name = "AvailableSections",
ParameterType = typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GsiSection>),
Position = 18,
HasDefaultValue = false,
DefaultValue = default,
IsNullable = false,
IsMemberInitializer = true
},
new()
{
Name = "CurrentPlayer",
ParameterType = typeof(global::DORVIDEX.Live.Contracts.PlayerState),
Position = 19,
HasDefaultValue = false,
DefaultValue = default,
IsNullable = true,
IsMemberInitializer = true
},
new()
{
Name = "Mode",
ParameterType = typeof(global::DORVIDEX.Live.Contracts.GameMode?),
Position = 20,
HasDefaultValue = false,
DefaultValue = default,
IsNullable = true,
IsMemberInitializer = true
},
new()
{
Name = "RoundWinner",
ParameterType = typeof(global::DORVIDEX.Live.Contracts.TeamSide?),
Position = 21,
HasDefaultValue = false,
DefaultValue = default,
IsNullable = true,
IsMemberInitializer = true
},
new()
{
Name = "RoundBomb",
ParameterType = typeof(global::DORVIDEX.Live.Contracts.BombStatus?),
Position = 22,
HasDefaultValue = false,
DefaultValue = default,
IsNullable = true,
IsMemberInitializer = true
},
new()
{
Name = "RoundWins",
ParameterType = typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.RoundResult>?),
Position = 23,
HasDefaultValue = false,
DefaultValue = default,
IsNullable = true,
IsMemberInitializer = true
},
new()
{
Name = "Countdown",
ParameterType = typeof(global::DORVIDEX.Live.Contracts.CountdownState),
Position = 24,
HasDefaultValue = false,
DefaultValue = default,
IsNullable = true,
IsMemberInitializer = true
},
new()
{
Name = "Bomb",
ParameterType = typeof(global::DORVIDEX.Live.Contracts.BombState),
Position = 25,
HasDefaultValue = false,
DefaultValue = default,
IsNullable = true,
IsMemberInitializer = true
},
new()
{
Name = "Grenades",
ParameterType = typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GrenadeState>?),
Position = 26,
HasDefaultValue = false,
DefaultValue = default,
IsNullable = true,
IsMemberInitializer = true
},
};

/// <inheritdoc />
public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.GrenadeKind> GrenadeKind
{
get => _GrenadeKind ?? (_GrenadeKind = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.GrenadeKind>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.GrenadeKind)));
}

private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.GrenadeKind> Create_GrenadeKind(global::System.Text.Json.JsonSerializerOptions options)
{
if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.GrenadeKind>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.GrenadeKind> jsonTypeInfo))
{
global::System.Text.Json.Serialization.JsonConverter? converter = ExpandConverter(typeof(global::DORVIDEX.Live.Contracts.GrenadeKind), new global::DORVIDEX.Live.Contracts.HudEnumConverter<global::DORVIDEX.Live.Contracts.GrenadeKind>(), options, fallBackToNearestAncestorType: true);
jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::DORVIDEX.Live.Contracts.GrenadeKind>(options, converter);
}
jsonTypeInfo.OriginatingResolver = this;
return jsonTypeInfo;
}

/// <inheritdoc />
public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.GrenadeKind?> NullableGrenadeKind
{
get => _NullableGrenadeKind ?? (_NullableGrenadeKind = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.GrenadeKind?>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.GrenadeKind?)));
}

private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.GrenadeKind?> Create_NullableGrenadeKind(global::System.Text.Json.JsonSerializerOptions options)
{
if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.GrenadeKind?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.GrenadeKind?> jsonTypeInfo))
{
global::System.Text.Json.Serialization.JsonConverter? converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::DORVIDEX.Live.Contracts.GrenadeKind>(options);
jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::DORVIDEX.Live.Contracts.GrenadeKind?>(options, converter);
}
jsonTypeInfo.OriginatingResolver = this;
return jsonTypeInfo;
}

/// <inheritdoc />
public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.GrenadeState> GrenadeState
{
get => _GrenadeState ?? (_GrenadeState = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.GrenadeState>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.GrenadeState)));
}

private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.GrenadeState> Create_GrenadeState(global::System.Text.Json.JsonSerializerOptions options)
{
if (TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.GrenadeState>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.GrenadeState> jsonTypeInfo)) 
{
jsonTypeInfo.OriginatingResolver = this;
return jsonTypeInfo;
}

var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.GrenadeState>
{
ObjectCreator = null,
ObjectWithParameterizedConstructorCreator = static args => new global::DORVIDEX.Live.Contracts.GrenadeState((global::System.String)args[0], (global::DORVIDEX.Live.Contracts.GrenadeKind?)args[1], (global::System.String)args[2], (global::DORVIDEX.Live.Contracts.Vector3State)args[3], (global::DORVIDEX.Live.Contracts.Vector3State)args[4], (global::System.Double?)args[5], (global::System.Double?)args[6]) { Flames = (global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.FlamePoint>?)args[7] },
PropertyMetadataInitializer = _ => GrenadeStatePropInit(options),
ConstructorParameterMetadataInitializer = GrenadeStateCtorParamInit,
ConstructorAttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.GrenadeState).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, new global::System.Type[] { typeof(global::System.String), typeof(global::DORVIDEX.Live.Contracts.GrenadeKind?), typeof(global::System.String), typeof(global::DORVIDEX.Live.Contracts.Vector3State), typeof(global::DORVIDEX.Live.Contracts.Vector3State), typeof(global::System.Double?), typeof(global::System.Double?) }, modifiers: null),
SerializeHandler = GrenadeStateSerializeHandler
};

jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::DORVIDEX.Live.Contracts.GrenadeState>(options, objectInfo);

jsonTypeInfo.NumberHandling = null;

jsonTypeInfo.OriginatingResolver = this;
return jsonTypeInfo;
}
}
}
#pragma warning restore CS0162
#pragma warning restore CS0219
