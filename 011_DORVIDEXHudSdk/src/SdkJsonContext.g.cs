#pragma warning disable CS0105
using global::System;
using global::System.Runtime.CompilerServices;
using global::System.Text.Json;
using global::System.Text.Json.Serialization;
using global::System.Text.Json.Serialization.Metadata;
using global::DORVIDEX.Live.Contracts;

#nullable enable annotations
#nullable disable warnings

// Suppress warnings about [Obsolete] member usage in generated code.
#pragma warning disable CS0612, CS0618

namespace DORVIDEX.Hud.Sdk
{
    /// <summary>
    /// Source-generated JSON serializer context for the DORVIDEX.Hud SDK contracts.
    /// </summary>
    public partial class HudSdkJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        /// <summary>
        /// Optimal declared-type serializer metadata for <see cref="global::DORVIDEX.Live.Contracts.HudRoundCheckpointKind"/>.
        /// Resolution depends on the current options instance.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRoundCheckpointKind> HudRoundCheckpointKind => _HudRoundCheckpointKind ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRoundCheckpointKind>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.HudRoundCheckpointKind));
        /// <summary>
        /// Serializer metadata for the provided root type.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRoundCheckpointKind> Create_HudRoundCheckpointKind(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.HudRoundCheckpointKind>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRoundCheckpointKind> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter customConverter = ExpandConverter(typeof(global::DORVIDEX.Live.Contracts.HudRoundCheckpointKind), new global::DORVIDEX.Live.Contracts.HudEnumConverter<global::DORVIDEX.Live.Contracts.HudRoundCheckpointKind>(), options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::DORVIDEX.Live.Contracts.HudRoundCheckpointKind>(options, customConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Optimal declared-type serializer metadata for <see cref="global::DORVIDEX.Live.Contracts.HudRoundHistory"/>.
        /// Resolution depends on the current options instance.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRoundHistory> HudRoundHistory => _HudRoundHistory ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRoundHistory>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.HudRoundHistory));
        /// <summary>
        /// Serializer metadata for the provided root type.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRoundHistory> Create_HudRoundHistory(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.HudRoundHistory>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRoundHistory> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.HudRoundHistory> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::DORVIDEX.Live.Contracts.HudRoundHistory(SchemaVersion: (int)args[0], MatchId: (string)args[1], Map: (string)args[2], Status: (global::DORVIDEX.Live.Contracts.HudRoundHistoryStatus)args[3], Revision: (string?)args[4], UpdatedAt: (global::System.Nullable<global::System.DateTimeOffset>)args[5], Rounds: (global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudRecordedRound>)args[6], Gaps: (global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudRecordingGap>)args[7]),
                    PropertyMetadataInitializer = _ => HudRoundHistoryPropInit(options),
                    ConstructorParameterMetadataInitializer = HudRoundHistoryCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudRoundHistory).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, types: [typeof(int), typeof(string), typeof(string), typeof(global::DORVIDEX.Live.Contracts.HudRoundHistoryStatus), typeof(string), typeof(global::System.Nullable<global::System.DateTimeOffset>), typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudRecordedRound>), typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudRecordingGap>)], modifiers: null),
                    SerializeHandler = HudRoundHistorySerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::DORVIDEX.Live.Contracts.HudRoundHistory>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] HudRoundHistoryPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[8];
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudRoundHistory),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudRoundHistory)obj).SchemaVersion,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SchemaVersion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudRoundHistory).GetProperty("SchemaVersion", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info0);
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudRoundHistory),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudRoundHistory)obj).MatchId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "MatchId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudRoundHistory).GetProperty("MatchId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudRoundHistory),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudRoundHistory)obj).Map,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Map",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudRoundHistory).GetProperty("Map", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.HudRoundHistoryStatus>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudRoundHistory),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudRoundHistory)obj).Status,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Status",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudRoundHistory).GetProperty("Status", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::DORVIDEX.Live.Contracts.HudRoundHistoryStatus), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::DORVIDEX.Live.Contracts.HudRoundHistoryStatus>(options, info3);
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudRoundHistory),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudRoundHistory)obj).Revision,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Revision",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudRoundHistory).GetProperty("Revision", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info4);
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Nullable<global::System.DateTimeOffset>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudRoundHistory),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudRoundHistory)obj).UpdatedAt,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "UpdatedAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudRoundHistory).GetProperty("UpdatedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Nullable<global::System.DateTimeOffset>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Nullable<global::System.DateTimeOffset>>(options, info5);
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudRecordedRound>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudRoundHistory),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudRoundHistory)obj).Rounds,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Rounds",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudRoundHistory).GetProperty("Rounds", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudRecordedRound>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudRecordedRound>>(options, info6);
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudRecordingGap>>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudRoundHistory),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudRoundHistory)obj).Gaps,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Gaps",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudRoundHistory).GetProperty("Gaps", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudRecordingGap>), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudRecordingGap>>(options, info7);
            return properties;
        }
        private void HudRoundHistorySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::DORVIDEX.Live.Contracts.HudRoundHistory value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
            writer.WriteStartObject();
            writer.WriteNumber(PropName_schemaVersion, value.SchemaVersion);
            writer.WriteString(PropName_matchId, value.MatchId);
            writer.WriteString(PropName_map, value.Map);
            writer.WritePropertyName(PropName_status);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Status, HudRoundHistoryStatus);
            writer.WriteString(PropName_revision, value.Revision);
            writer.WritePropertyName(PropName_updatedAt);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.UpdatedAt, NullableDateTimeOffset);
            writer.WritePropertyName(PropName_rounds);
            ImmutableArrayHudRecordedRoundSerializeHandler(writer, value.Rounds);
            writer.WritePropertyName(PropName_gaps);
            ImmutableArrayHudRecordingGapSerializeHandler(writer, value.Gaps);
            writer.WriteEndObject();
        }
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] HudRoundHistoryCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
            {
                Name = "SchemaVersion",
                ParameterType = typeof(int),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
            {
                Name = "MatchId",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
            {
                Name = "Map",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
            {
                Name = "Status",
                ParameterType = typeof(global::DORVIDEX.Live.Contracts.HudRoundHistoryStatus),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
            {
                Name = "Revision",
                ParameterType = typeof(string),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
            {
                Name = "UpdatedAt",
                ParameterType = typeof(global::System.Nullable<global::System.DateTimeOffset>),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
            {
                Name = "Rounds",
                ParameterType = typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudRecordedRound>),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues()
            {
                Name = "Gaps",
                ParameterType = typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudRecordingGap>),
                Position = 7,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };
        /// <summary>
        /// Optimal declared-type serializer metadata for <see cref="global::DORVIDEX.Live.Contracts.HudRoundHistoryStatus"/>.
        /// Resolution depends on the current options instance.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRoundHistoryStatus> HudRoundHistoryStatus => _HudRoundHistoryStatus ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRoundHistoryStatus>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.HudRoundHistoryStatus));
        /// <summary>
        /// Serializer metadata for the provided root type.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRoundHistoryStatus> Create_HudRoundHistoryStatus(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.HudRoundHistoryStatus>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRoundHistoryStatus> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter customConverter = ExpandConverter(typeof(global::DORVIDEX.Live.Contracts.HudRoundHistoryStatus), new global::DORVIDEX.Live.Contracts.HudEnumConverter<global::DORVIDEX.Live.Contracts.HudRoundHistoryStatus>(), options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::DORVIDEX.Live.Contracts.HudRoundHistoryStatus>(options, customConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Optimal declared-type serializer metadata for <see cref="global::DORVIDEX.Live.Contracts.HudRoundPlayer"/>.
        /// Resolution depends on the current options instance.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRoundPlayer> HudRoundPlayer => _HudRoundPlayer ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRoundPlayer>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.HudRoundPlayer));
    }
}
#pragma warning restore CS0612, CS0618
#pragma warning restore CS0105
