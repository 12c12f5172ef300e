#nullable enable

namespace DORVIDEX.Hud.Sdk
{
    public partial class HudSdkJson : global::System.Text.Json.Serialization.JsonSerializerContext
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] HudRadarV3PropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Guid>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudRadarV3),
                Converter = null,
                Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.HudRadarV3)obj).ConnectionId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ConnectionId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudRadarV3).GetProperty(@"ConnectionId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudRadarV3),
                Converter = null,
                Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.HudRadarV3)obj).Epoch,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Epoch",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudRadarV3).GetProperty(@"Epoch", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudRadarV3),
                Converter = null,
                Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.HudRadarV3)obj).Sequence,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Sequence",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudRadarV3).GetProperty(@"Sequence", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(long), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudRadarV3),
                Converter = null,
                Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.HudRadarV3)obj).GameTimeSeconds,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "GameTimeSeconds",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudRadarV3).GetProperty(@"GameTimeSeconds", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(double), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudRadarV3),
                Converter = null,
                Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.HudRadarV3)obj).ReceivedAt,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ReceivedAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudRadarV3).GetProperty(@"ReceivedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Immutable.ImmutableArray<string>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudRadarV3),
                Converter = null,
                Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.HudRadarV3)obj).Players,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Players",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudRadarV3).GetProperty(@"Players", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Collections.Immutable.ImmutableArray<string>), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info5);


            return properties;
        }

        private void HudRadarV3SerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::DORVIDEX.Live.Contracts.HudRadarV3 value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteString(PropName_connectionId, value.ConnectionId);
            writer.WriteNumber(PropName_epoch, value.Epoch);
            writer.WriteNumber(PropName_sequence, value.Sequence);
            writer.WriteNumber(PropName_gameTimeSeconds, value.GameTimeSeconds);
            writer.WriteString(PropName_receivedAt, value.ReceivedAt);
          writer.WritePropertyName(PropName_players);
            ImmutableArrayStringSerializeHandler(writer, value.Players);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] HudRadarV3CtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new() { Name = "ConnectionId", ParameterType = typeof(global::System.Guid), Position = 0, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
            new() { Name = "Epoch", ParameterType = typeof(long), Position = 1, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
            new() { Name = "Sequence", ParameterType = typeof(long), Position = 2, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
            new() { Name = "GameTimeSeconds", ParameterType = typeof(double), Position = 3, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
            new() { Name = "ReceivedAt", ParameterType = typeof(global::System.DateTimeOffset), Position = 4, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
            new() { Name = "Players", ParameterType = typeof(global::System.Collections.Immutable.ImmutableArray<string>), Position = 5, HasDefaultValue = false, DefaultValue = null, IsNullable = false }
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRecordedRound> HudRecordedRound
        {
            get => _HudRecordedRound ??=(global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRecordedRound>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.HudRecordedRound));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<DORVIDEX.Live.Contracts.HudRecordedRound>? Create_HudRecordedRound(global::System.Text.Json.JsonSerializerOptions options)
        {
            if(!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.HudRecordedRound>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRecordedRound> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.HudRecordedRound>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::DORVIDEX.Live.Contracts.HudRecordedRound((int)args[0], (global::DORVIDEX.Live.Contracts.HudRecordedRoundStatus)args[1], (global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudRoundCheckpoint>)args[2]),
                    PropertyMetadataInitializer = _ => HudRecordedRoundPropInit(options),
                    ConstructorParameterMetadataInitializer = HudRecordedRoundCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudRecordedRound).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, new global::System.Type[] { typeof(int), typeof(global::DORVIDEX.Live.Contracts.HudRecordedRoundStatus), typeof(global::System.Collections.Immutable.ImmutableArray<DORVIDEX.Live.Contracts.HudRoundCheckpoint>) }, null),
                    SerializeHandler = HudRecordedRoundSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] HudRecordedRoundPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudRecordedRound),
                Converter = null,
                Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.HudRecordedRound)obj).Number,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Number",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudRecordedRound).GetProperty(@"Number", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.HudRecordedRoundStatus>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudRecordedRound),
                Converter = null,
                Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.HudRecordedRound)obj).Status,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Status",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudRecordedRound).GetProperty(@"Status", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::DORVIDEX.Live.Contracts.HudRecordedRoundStatus), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Immutable.ImmutableArray<DORVIDEX.Live.Contracts.HudRoundCheckpoint>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudRecordedRound),
                Converter = null,
                Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.HudRecordedRound)obj).Checkpoints,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Checkpoints",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudRecordedRound).GetProperty(@"Checkpoints", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, typeof(global::System.Collections.Immutable.ImmutableArray<DORVIDEX.Live.Contracts.HudRoundCheckpoint>), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info2);


            return properties;
        }

        private void HudRecordedRoundSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::DORVIDEX.Live.Contracts.HudRecordedRound value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteNumber(PropName_number, value.Number);
          writer.WritePropertyName(PropName_status);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Status, HudRecordedRoundStatus);
          writer.WritePropertyName(PropName_checkpoints);
            ImmutableArrayHudRoundCheckpointSerializeHandler(writer, value.Checkpoints);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] HudRecordedRoundCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new() { Name = "Number", ParameterType = typeof(int), Position = 0, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
            new() { Name = "Status", ParameterType = typeof(global::DORVIDEX.Live.Contracts.HudRecordedRoundStatus), Position = 1, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
            new() { Name = "Checkpoints", ParameterType = typeof(global::System.Collections.Immutable.ImmutableArray<DORVIDEX.Live.Contracts.HudRoundCheckpoint>), Position = 2, HasDefaultValue = false, DefaultValue = null, IsNullable = false }
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRecordedRoundStatus> HudRecordedRoundStatus
        {
            get => _HudRecordedRoundStatus ??=(global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRecordedRoundStatus>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.HudRecordedRoundStatus));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRecordedRoundStatus>? Create_HudRecordedRoundStatus(global::System.Text.Json.JsonSerializerOptions options)
        {
            if(!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.HudRecordedRoundStatus>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRecordedRoundStatus> jsonTypeInfo))
            {
                var valueConverter = ExpandConverter(typeof(global::DORVIDEX.Live.Contracts.HudRecordedRoundStatus), new global::DORVIDEX.Live.Contracts.HudEnumConverter<global::DORVIDEX.Live.Contracts.HudRecordedRoundStatus>(), options, emitNullCheck: true);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::DORVIDEX.Live.Contracts.HudRecordedRoundStatus>(options, valueConverter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRecordingGap> HudRecordingGap
        {
            get => _HudRecordingGap ??=(global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRecordingGap>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.HudRecordingGap));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<DORVIDEX.Live.Contracts.HudRecordingGap>? Create_HudRecordingGap(global::System.Text.Json.JsonSerializerOptions options)
        {
            if(!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.HudRecordingGap>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRecordingGap> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.HudRecordingGap>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::DORVIDEX.Live.Contracts.HudRecordingGap((global::System.DateTimeOffset)args[0], (global::DORVIDEX.Live.Contracts.HudRecordingGapReason)args[1]),
                    PropertyMetadataInitializer = _ => HudRecordingGapPropInit(options),
                    ConstructorParameterMetadataInitializer = HudRecordingGapCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudRecordingGap).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, new global::System.Type[] { typeof(global::System.DateTimeOffset), typeof(global::DORVIDEX.Live.Contracts.HudRecordingGapReason) }, null),
                    SerializeHandler = HudRecordingGapSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
