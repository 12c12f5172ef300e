#pragma warning disable CS0162
#pragma warning disable CS0219
#nullable disable annotations // Unconstrained type parameter checker annotations on Nullable<T> properties are not available

namespace DORVIDEX.Hud.Sdk
{
    using DORVIDEX.Live.Contracts;
    using global::System;
    using global::System.Buffers;
    using global::System.Collections.Generic;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    public partial class HudSdkJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private static JsonPropertyInfo[] BombStatePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[4];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.BombStatus?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.BombState),
                Converter = null,
                Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.BombState)obj).State,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "State",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.BombState).GetProperty("State", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::DORVIDEX.Live.Contracts.BombStatus?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.BombState),
                Converter = null,
                Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.BombState)obj).PlayerSteamId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "PlayerSteamId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.BombState).GetProperty("PlayerSteamId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.Vector3State>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.BombState),
                Converter = null,
                Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.BombState)obj).Position,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Position",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.BombState).GetProperty("Position", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::DORVIDEX.Live.Contracts.Vector3State), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.BombState),
                Converter = null,
                Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.BombState)obj).SecondsRemaining,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SecondsRemaining",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.BombState).GetProperty("SecondsRemaining", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(double?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            return properties;
        }

        private void BombStateSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::DORVIDEX.Live.Contracts.BombState? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WritePropertyName(PropName_state);
            JsonSerializer.Serialize(writer, value.State, NullableBombStatus);
            writer.WriteString(PropName_playerSteamId, value.PlayerSteamId);
            writer.WritePropertyName(PropName_position);
            Vector3StateSerializeHandler(writer, value.Position);
            writer.WritePropertyName(PropName_secondsRemaining);
            JsonSerializer.Serialize(writer, value.SecondsRemaining, NullableDouble);

            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] BombStateCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "State",
                ParameterType = typeof(global::DORVIDEX.Live.Contracts.BombStatus?),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "PlayerSteamId",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Position",
                ParameterType = typeof(global::DORVIDEX.Live.Contracts.Vector3State),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "SecondsRemaining",
                ParameterType = typeof(double?),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
        };

        public JsonTypeInfo<global::DORVIDEX.Live.Contracts.BombStatus> BombStatus
        {
            get => _BombStatus ??= (JsonTypeInfo<global::DORVIDEX.Live.Contracts.BombStatus>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.BombStatus));
        }

        private JsonTypeInfo<global::DORVIDEX.Live.Contracts.BombStatus> Create_BombStatus(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.BombStatus>(options, out JsonTypeInfo<global::DORVIDEX.Live.Contracts.BombStatus> jsonTypeInfo))
            {
                JsonConverter converter = ExpandConverter(typeof(global::DORVIDEX.Live.Contracts.BombStatus), new global::DORVIDEX.Live.Contracts.HudEnumConverter<global::DORVIDEX.Live.Contracts.BombStatus>(), options, isInternalConverter: true);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::DORVIDEX.Live.Contracts.BombStatus>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<global::DORVIDEX.Live.Contracts.BombStatus?> NullableBombStatus
        {
            get => _NullableBombStatus ??= (JsonTypeInfo<global::DORVIDEX.Live.Contracts.BombStatus?>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.BombStatus?));
        }

        private JsonTypeInfo<global::DORVIDEX.Live.Contracts.BombStatus?> Create_NullableBombStatus(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.BombStatus?>(options, out JsonTypeInfo<global::DORVIDEX.Live.Contracts.BombStatus?> jsonTypeInfo))
            {
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<global::DORVIDEX.Live.Contracts.BombStatus>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::DORVIDEX.Live.Contracts.BombStatus?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<global::DORVIDEX.Live.Contracts.CompetitionSectionKind> CompetitionSectionKind
        {
            get => _CompetitionSectionKind ??= (JsonTypeInfo<global::DORVIDEX.Live.Contracts.CompetitionSectionKind>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.CompetitionSectionKind));
        }

        private JsonTypeInfo<global::DORVIDEX.Live.Contracts.CompetitionSectionKind> Create_CompetitionSectionKind(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.CompetitionSectionKind>(options, out JsonTypeInfo<global::DORVIDEX.Live.Contracts.CompetitionSectionKind> jsonTypeInfo))
            {
                JsonConverter converter = ExpandConverter(typeof(global::DORVIDEX.Live.Contracts.CompetitionSectionKind), new global::DORVIDEX.Live.Contracts.HudEnumConverter<global::DORVIDEX.Live.Contracts.CompetitionSectionKind>(), options, isInternalConverter: true);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::DORVIDEX.Live.Contracts.CompetitionSectionKind>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<global::DORVIDEX.Live.Contracts.CountdownPhase> CountdownPhase
        {
            get => _CountdownPhase ??= (JsonTypeInfo<global::DORVIDEX.Live.Contracts.CountdownPhase>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.CountdownPhase));
        }

        private JsonTypeInfo<global::DORVIDEX.Live.Contracts.CountdownPhase> Create_CountdownPhase(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.CountdownPhase>(options, out JsonTypeInfo<global::DORVIDEX.Live.Contracts.CountdownPhase> jsonTypeInfo))
            {
                JsonConverter converter = ExpandConverter(typeof(global::DORVIDEX.Live.Contracts.CountdownPhase), new global::DORVIDEX.Live.Contracts.HudEnumConverter<global::DORVIDEX.Live.Contracts.CountdownPhase>(), options, isInternalConverter: true);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::DORVIDEX.Live.Contracts.CountdownPhase>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<global::DORVIDEX.Live.Contracts.CountdownPhase?> NullableCountdownPhase
        {
            get => _NullableCountdownPhase ??= (JsonTypeInfo<global::DORVIDEX.Live.Contracts.CountdownPhase?>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.CountdownPhase?));
        }

        private JsonTypeInfo<global::DORVIDEX.Live.Contracts.CountdownPhase?> Create_NullableCountdownPhase(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.CountdownPhase?>(options, out JsonTypeInfo<global::DORVIDEX.Live.Contracts.CountdownPhase?> jsonTypeInfo))
            {
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<global::DORVIDEX.Live.Contracts.CountdownPhase>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::DORVIDEX.Live.Contracts.CountdownPhase?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<global::DORVIDEX.Live.Contracts.CountdownState> CountdownState
        {
            get => _CountdownState ??= (JsonTypeInfo<global::DORVIDEX.Live.Contracts.CountdownState>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.CountdownState));
        }

        private JsonTypeInfo<global::DORVIDEX.Live.Contracts.CountdownState> Create_CountdownState(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.CountdownState>(options, out JsonTypeInfo<global::DORVIDEX.Live.Contracts.CountdownState> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.CountdownState>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static (args) => new global::DORVIDEX.Live.Contracts.CountdownState((global::DORVIDEX.Live.Contracts.CountdownPhase?)args[0], (double?)args[1]),
                    PropertyMetadataInitializer = (_) => CountdownStatePropInit(options),
                    ConstructorParameterMetadataInitializer = CountdownStateCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.CountdownState).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] { typeof(global::DORVIDEX.Live.Contracts.CountdownPhase?), typeof(double?) }, modifiers: null),
                    SerializeHandler = CountdownStateSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::DORVIDEX.Live.Contracts.CountdownState>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] CountdownStatePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[2];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.CountdownPhase?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.CountdownState),
                Converter = null,
                Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.CountdownState)obj).Phase,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Phase",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.CountdownState).GetProperty("Phase", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::DORVIDEX.Live.Contracts.CountdownPhase?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.CountdownState),
                Converter = null,
                Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.CountdownState)obj).SecondsRemaining,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SecondsRemaining",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.CountdownState).GetProperty("SecondsRemaining", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(double?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null)
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            return properties;
        }

        private void CountdownStateSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::DORVIDEX.Live.Contracts.CountdownState? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WritePropertyName(PropName_phase);
            JsonSerializer.Serialize(writer, value.Phase, NullableCountdownPhase);
            writer.WritePropertyName(PropName_secondsRemaining);
            JsonSerializer.Serialize(writer, value.SecondsRemaining, NullableDouble);

            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] CountdownStateCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Phase",
                ParameterType = typeof(global::DORVIDEX.Live.Contracts.CountdownPhase?),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "SecondsRemaining",
                ParameterType = typeof(double?),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
        };

        public JsonTypeInfo<global::DORVIDEX.Live.Contracts.DataFreshness> DataFreshness
        {
            get => _DataFreshness ??= (JsonTypeInfo<global::DORVIDEX.Live.Contracts.DataFreshness>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.DataFreshness));
        }

        private JsonTypeInfo<global::DORVIDEX.Live.Contracts.DataFreshness> Create_DataFreshness(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.DataFreshness>(options, out JsonTypeInfo<global::DORVIDEX.Live.Contracts.DataFreshness> jsonTypeInfo))
            {
                JsonConverter converter = ExpandConverter(typeof(global::DORVIDEX.Live.Contracts.DataFreshness), new global::DORVIDEX.Live.Contracts.HudEnumConverter<global::DORVIDEX.Live.Contracts.DataFreshness>(), options, isInternalConverter: true);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::DORVIDEX.Live.Contracts.DataFreshness>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<global::DORVIDEX.Live.Contracts.DraftStatus> DraftStatus
        {
            get => _DraftStatus ??= (JsonTypeInfo<global::DORVIDEX.Live.Contracts.DraftStatus>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.DraftStatus));
        }

        private JsonTypeInfo<global::DORVIDEX.Live.Contracts.DraftStatus> Create_DraftStatus(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.DraftStatus>(options, out JsonTypeInfo<global::DORVIDEX.Live.Contracts.DraftStatus> jsonTypeInfo))
            {
                JsonConverter converter = ExpandConverter(typeof(global::DORVIDEX.Live.Contracts.DraftStatus), new global::DORVIDEX.Live.Contracts.HudEnumConverter<global::DORVIDEX.Live.Contracts.DraftStatus>(), options, isInternalConverter: true);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::DORVIDEX.Live.Contracts.DraftStatus>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<global::DORVIDEX.Live.Contracts.DraftStatus?> NullableDraftStatus
        {
            get => _NullableDraftStatus ??= (JsonTypeInfo<global::DORVIDEX.Live.Contracts.DraftStatus?>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.DraftStatus?));
        }

        private JsonTypeInfo<global::DORVIDEX.Live.Contracts.DraftStatus?> Create_NullableDraftStatus(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.DraftStatus?>(options, out JsonTypeInfo<global::DORVIDEX.Live.Contracts.DraftStatus?> jsonTypeInfo))
            {
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<global::DORVIDEX.Live.Contracts.DraftStatus>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::DORVIDEX.Live.Contracts.DraftStatus?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public JsonTypeInfo<global::DORVIDEX.Live.Contracts.DraftTeam> DraftTeam
        {
            get => _DraftTeam ??= (JsonTypeInfo<global::DORVIDEX.Live.Contracts.DraftTeam>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.DraftTeam));
        }
    }
}
