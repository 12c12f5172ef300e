using System;
using System.CodeDom.Compiler;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

using DORVIDEX.Live.Contracts;
#nullable disable

namespace DORVIDEX.Hud.Sdk
{
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(LiveSnapshot))]
    [JsonSerializable(typeof(HudPanelMessage))]
    [JsonSerializable(typeof(string))]
    [GeneratedCode("System.Text.Json.SourceGeneration", "10.0.14.42308")]
    public partial class HudSdkJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private JsonTypeInfo<global::DORVIDEX.Live.Contracts.MapKind> Create_MapKind(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.MapKind>(options, out JsonTypeInfo<global::DORVIDEX.Live.Contracts.MapKind> jsonTypeInfo))
            {
                JsonConverter converter = ExpandConverter(typeof(global::DORVIDEX.Live.Contracts.MapKind), new global::DORVIDEX.Live.Contracts.HudEnumConverter<global::DORVIDEX.Live.Contracts.MapKind>(), options, true);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::DORVIDEX.Live.Contracts.MapKind>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public JsonTypeInfo<global::DORVIDEX.Live.Contracts.MapKind?> NullableMapKind
        {
            get => _NullableMapKind ??= (JsonTypeInfo<global::DORVIDEX.Live.Contracts.MapKind?>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.MapKind?))!;
        }

        private JsonTypeInfo<global::DORVIDEX.Live.Contracts.MapKind?> Create_NullableMapKind(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.MapKind?>(options, out JsonTypeInfo<global::DORVIDEX.Live.Contracts.MapKind?> jsonTypeInfo))
            {
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<global::DORVIDEX.Live.Contracts.MapKind>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::DORVIDEX.Live.Contracts.MapKind?>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public JsonTypeInfo<global::DORVIDEX.Live.Contracts.MapResultStatus> MapResultStatus
        {
            get => _MapResultStatus ??= (JsonTypeInfo<global::DORVIDEX.Live.Contracts.MapResultStatus>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.MapResultStatus))!;
        }

        private JsonTypeInfo<global::DORVIDEX.Live.Contracts.MapResultStatus> Create_MapResultStatus(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.MapResultStatus>(options, out JsonTypeInfo<global::DORVIDEX.Live.Contracts.MapResultStatus> jsonTypeInfo))
            {
                JsonConverter converter = ExpandConverter(typeof(global::DORVIDEX.Live.Contracts.MapResultStatus), new global::DORVIDEX.Live.Contracts.HudEnumConverter<global::DORVIDEX.Live.Contracts.MapResultStatus>(), options, true);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::DORVIDEX.Live.Contracts.MapResultStatus>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public JsonTypeInfo<global::DORVIDEX.Live.Contracts.MapResultStatus?> NullableMapResultStatus
        {
            get => _NullableMapResultStatus ??= (JsonTypeInfo<global::DORVIDEX.Live.Contracts.MapResultStatus?>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.MapResultStatus?))!;
        }

        private JsonTypeInfo<global::DORVIDEX.Live.Contracts.MapResultStatus?> Create_NullableMapResultStatus(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.MapResultStatus?>(options, out JsonTypeInfo<global::DORVIDEX.Live.Contracts.MapResultStatus?> jsonTypeInfo))
            {
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<global::DORVIDEX.Live.Contracts.MapResultStatus>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::DORVIDEX.Live.Contracts.MapResultStatus?>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public JsonTypeInfo<global::DORVIDEX.Live.Contracts.MatchPhase> MatchPhase
        {
            get => _MatchPhase ??= (JsonTypeInfo<global::DORVIDEX.Live.Contracts.MatchPhase>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.MatchPhase))!;
        }

        private JsonTypeInfo<global::DORVIDEX.Live.Contracts.MatchPhase> Create_MatchPhase(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.MatchPhase>(options, out JsonTypeInfo<global::DORVIDEX.Live.Contracts.MatchPhase> jsonTypeInfo))
            {
                JsonConverter converter = ExpandConverter(typeof(global::DORVIDEX.Live.Contracts.MatchPhase), new global::DORVIDEX.Live.Contracts.HudEnumConverter<global::DORVIDEX.Live.Contracts.MatchPhase>(), options, true);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::DORVIDEX.Live.Contracts.MatchPhase>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public JsonTypeInfo<global::DORVIDEX.Live.Contracts.MatchPhase?> NullableMatchPhase
        {
            get => _NullableMatchPhase ??= (JsonTypeInfo<global::DORVIDEX.Live.Contracts.MatchPhase?>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.MatchPhase?))!;
        }

        private JsonTypeInfo<global::DORVIDEX.Live.Contracts.MatchPhase?> Create_NullableMatchPhase(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.MatchPhase?>(options, out JsonTypeInfo<global::DORVIDEX.Live.Contracts.MatchPhase?> jsonTypeInfo))
            {
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<global::DORVIDEX.Live.Contracts.MatchPhase>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::DORVIDEX.Live.Contracts.MatchPhase?>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public JsonTypeInfo<global::DORVIDEX.Live.Contracts.MatchStats> MatchStats
        {
            get => _MatchStats ??= (JsonTypeInfo<global::DORVIDEX.Live.Contracts.MatchStats>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.MatchStats))!;
        }

        private JsonTypeInfo<global::DORVIDEX.Live.Contracts.MatchStats> Create_MatchStats(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.MatchStats>(options, out JsonTypeInfo<global::DORVIDEX.Live.Contracts.MatchStats> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.MatchStats> objectInfo = new JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.MatchStats>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::DORVIDEX.Live.Contracts.MatchStats(
                        (global::System.Nullable<int>)args[0],
                        (global::System.Nullable<int>)args[1],
                        (global::System.Nullable<int>)args[2],
                        (global::System.Nullable<int>)args[3],
                        (global::System.Nullable<int>)args[4]),
                    PropertyMetadataInitializer = _ => MatchStatsPropInit(options),
                    ConstructorParameterMetadataInitializer = MatchStatsCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.MatchStats).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, [typeof(global::System.Nullable<int>), typeof(global::System.Nullable<int>), typeof(global::System.Nullable<int>), typeof(global::System.Nullable<int>), typeof(global::System.Nullable<int>)], modifiers: null),
                    SerializeHandler = MatchStatsSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::DORVIDEX.Live.Contracts.MatchStats>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] MatchStatsPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[5];
            JsonPropertyInfoValues<int?> propInfo1 = new JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.MatchStats),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.MatchStats)obj).Kills,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Kills",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.MatchStats).GetProperty("Kills", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.Nullable<int>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<int?>(options, propInfo1);
            JsonPropertyInfoValues<int?> propInfo2 = new JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.MatchStats),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.MatchStats)obj).Assists,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Assists",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.MatchStats).GetProperty("Assists", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.Nullable<int>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<int?>(options, propInfo2);
            JsonPropertyInfoValues<int?> propInfo3 = new JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.MatchStats),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.MatchStats)obj).Deaths,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Deaths",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.MatchStats).GetProperty("Deaths", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.Nullable<int>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<int?>(options, propInfo3);
            JsonPropertyInfoValues<int?> propInfo4 = new JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.MatchStats),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.MatchStats)obj).Mvps,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Mvps",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.MatchStats).GetProperty("Mvps", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.Nullable<int>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<int?>(options, propInfo4);
            JsonPropertyInfoValues<int?> propInfo5 = new JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.MatchStats),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.MatchStats)obj).Score,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Score",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.MatchStats).GetProperty("Score", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(global::System.Nullable<int>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<int?>(options, propInfo5);
            return properties;
        }
        private void MatchStatsSerializeHandler(Utf8JsonWriter writer, global::DORVIDEX.Live.Contracts.MatchStats value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WritePropertyName(PropName_kills);
            JsonSerializer.Serialize(writer, value.Kills, NullableInt32);
            writer.WritePropertyName(PropName_assists);
            JsonSerializer.Serialize(writer, value.Assists, NullableInt32);
            writer.WritePropertyName(PropName_deaths);
            JsonSerializer.Serialize(writer, value.Deaths, NullableInt32);
            writer.WritePropertyName(PropName_mvps);
            JsonSerializer.Serialize(writer, value.Mvps, NullableInt32);
            writer.WritePropertyName(PropName_score);
            JsonSerializer.Serialize(writer, value.Score, NullableInt32);
            writer.WriteEndObject();
        }
        private static JsonParameterInfoValues[] MatchStatsCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "Kills",
                ParameterType = typeof(global::System.Nullable<int>),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "Assists",
                ParameterType = typeof(global::System.Nullable<int>),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "Deaths",
                ParameterType = typeof(global::System.Nullable<int>),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "Mvps",
                ParameterType = typeof(global::System.Nullable<int>),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new JsonParameterInfoValues
            {
                Name = "Score",
                ParameterType = typeof(global::System.Nullable<int>),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            }
        };
        public JsonTypeInfo<global::DORVIDEX.Live.Contracts.PlayerActivity> PlayerActivity
        {
            get => _PlayerActivity ??= (JsonTypeInfo<global::DORVIDEX.Live.Contracts.PlayerActivity>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.PlayerActivity))!;
        }

        private JsonTypeInfo<global::DORVIDEX.Live.Contracts.PlayerActivity> Create_PlayerActivity(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.PlayerActivity>(options, out JsonTypeInfo<global::DORVIDEX.Live.Contracts.PlayerActivity> jsonTypeInfo))
            {
                JsonConverter converter = ExpandConverter(typeof(global::DORVIDEX.Live.Contracts.PlayerActivity), new global::DORVIDEX.Live.Contracts.HudEnumConverter<global::DORVIDEX.Live.Contracts.PlayerActivity>(), options, true);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::DORVIDEX.Live.Contracts.PlayerActivity>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public JsonTypeInfo<global::DORVIDEX.Live.Contracts.PlayerActivity?> NullablePlayerActivity
        {
            get => _NullablePlayerActivity ??= (JsonTypeInfo<global::DORVIDEX.Live.Contracts.PlayerActivity?>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.PlayerActivity?))!;
        }

        private JsonTypeInfo<global::DORVIDEX.Live.Contracts.PlayerActivity?> Create_NullablePlayerActivity(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.PlayerActivity?>(options, out JsonTypeInfo<global::DORVIDEX.Live.Contracts.PlayerActivity?> jsonTypeInfo))
            {
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<global::DORVIDEX.Live.Contracts.PlayerActivity>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::DORVIDEX.Live.Contracts.PlayerActivity?>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public JsonTypeInfo<global::DORVIDEX.Live.Contracts.PlayerState> PlayerState
        {
            get => _PlayerState ??= (JsonTypeInfo<global::DORVIDEX.Live.Contracts.PlayerState>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.PlayerState))!;
        }

        private JsonTypeInfo<global::DORVIDEX.Live.Contracts.PlayerState> Create_PlayerState(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.PlayerState>(options, out JsonTypeInfo<global::DORVIDEX.Live.Contracts.PlayerState> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.PlayerState> objectInfo = new JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.PlayerState>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::DORVIDEX.Live.Contracts.PlayerState(
                        (string)args[0],
                        (string)args[1],
                        (global::System.Nullable<global::DORVIDEX.Live.Contracts.TeamSide>)args[2],
                        (global::System.Nullable<global::DORVIDEX.Live.Contracts.PlayerActivity>)args[3],
                        (global::System.Nullable<int>)args[4])
                    {
                        Clan = (string)args[5],
                        XpOverloadLevel = (global::System.Nullable<int>)args[6],
                        SpectationTargetSteamId = (string)args[7],
                        ObserverSlot = (global::System.Nullable<int>)args[8],
                        Armor = (global::System.Nullable<int>)args[9],
                        Helmet = (global::System.Nullable<bool>)args[10],
                        DefuseKit = (global::System.Nullable<bool>)args[11],
                        Money = (global::System.Nullable<int>)args[12],
                        EquipmentValue = (global::System.Nullable<int>)args[13],
                        Flashed = (global::System.Nullable<int>)args[14],
                        Smoked = (global::System.Nullable<int>)args[15],
                        Burning = (global::System.Nullable<int>)args[16],
                        RoundKills = (global::System.Nullable<int>)args[17],
                        RoundHeadshotKills = (global::System.Nullable<int>)args[18],
                        RoundDamage = (global::System.Nullable<int>)args[19],
                        Position = (global::DORVIDEX.Live.Contracts.Vector3State)args[20],
                        Forward = (global::DORVIDEX.Live.Contracts.Vector3State)args[21],
                        Stats = (global::DORVIDEX.Live.Contracts.MatchStats)args[22],
                        RecordedStats = (global::DORVIDEX.Live.Contracts.RecordedPlayerStats)args[23],
                        Weapons = (global::System.Nullable<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.WeaponState>>)args[24]
                    },
                    PropertyMetadataInitializer = _ => PlayerStatePropInit(options),
                    ConstructorParameterMetadataInitializer = PlayerStateCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.PlayerState).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, binder: null, [typeof(string), typeof(string), typeof(global::System.Nullable<global::DORVIDEX.Live.Contracts.TeamSide>), typeof(global::System.Nullable<global::DORVIDEX.Live.Contracts.PlayerActivity>), typeof(global::System.Nullable<int>)], modifiers: null),
                    SerializeHandler = PlayerStateSerializeHandler
                };
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::DORVIDEX.Live.Contracts.PlayerState>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
