namespace DORVIDEX.Hud.Sdk
{
    using global::DORVIDEX.Live.Contracts;
    using global::System;
    using global::System.Collections.Immutable;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    
    public partial class HudSdkJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] HudRecordingGapPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[2];
        
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.DateTimeOffset>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudRecordingGap),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudRecordingGap)obj).At,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "At",
                JsonPropertyName = null,
                #if NET
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudRecordingGap).GetProperty("At", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTimeOffset), global::System.Array.Empty<global::System.Type>(), null)
                #endif
            };
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info0);
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.HudRecordingGapReason>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudRecordingGap),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudRecordingGap)obj).Reason,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException(@"Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Reason",
                JsonPropertyName = null,
                #if NET
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudRecordingGap).GetProperty("Reason", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::DORVIDEX.Live.Contracts.HudRecordingGapReason), global::System.Array.Empty<global::System.Type>(), null)
                #endif
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo(options, info1);
        
            return properties;
        }
        
        private void HudRecordingGapSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::DORVIDEX.Live.Contracts.HudRecordingGap value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }
        
            writer.WriteStartObject();
        
            writer.WriteString(PropName_at, value.At);
            writer.WritePropertyName(PropName_reason);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Reason, HudRecordingGapReason);
        
            writer.WriteEndObject();
        }
        
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] HudRecordingGapCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "At",
                ParameterType = typeof(global::System.DateTimeOffset),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Reason",
                ParameterType = typeof(global::DORVIDEX.Live.Contracts.HudRecordingGapReason),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };
        
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRecordingGapReason> HudRecordingGapReason
        {
            get => _HudRecordingGapReason ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRecordingGapReason>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.HudRecordingGapReason));
        }
        
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRecordingGapReason> Create_HudRecordingGapReason(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.HudRecordingGapReason>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRecordingGapReason> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::DORVIDEX.Live.Contracts.HudRecordingGapReason), new global::DORVIDEX.Live.Contracts.HudEnumConverter<global::DORVIDEX.Live.Contracts.HudRecordingGapReason>(), options, isNonNullableReferenceType: true);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::DORVIDEX.Live.Contracts.HudRecordingGapReason>(options, converter);
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRecordingMessage> HudRecordingMessage
        {
            get => _HudRecordingMessage ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRecordingMessage>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.HudRecordingMessage));
        }
        
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRecordingMessage> Create_HudRecordingMessage(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.HudRecordingMessage>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudRecordingMessage> jsonTypeInfo))
            {
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.HudRecordingMessage>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::DORVIDEX.Live.Contracts.HudRecordingMessage((int)args[0], (global::System.Guid)args[1], (long)args[2], (string)args[3], (string)args[4], (global::DORVIDEX.Live.Contracts.HudRecordingSelection)args[5], (bool)args[6], (bool)args[7], (string)args[8], (string)args[9], (global::DORVIDEX.Live.Contracts.HudRoundHistoryStatus)args[10], (global::System.DateTimeOffset?)args[11], (int)args[12], (global::System.Collections.Immutable.ImmutableArray<int>)args[13], (global::DORVIDEX.Live.Contracts.HudRoundHistory)args[14], (global::DORVIDEX.Live.Contracts.HudMapAnalysis)args[15], (global::DORVIDEX.Live.Contracts.HudEconomyHistory)args[16]),
                    PropertyMetadataInitializer = _ => HudRecordingMessagePropInit(options),
                    ConstructorParameterMetadataInitializer = HudRecordingMessageCtorParamInit,
                    #if NET
                    ConstructorAttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudRecordingMessage).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new[]{typeof(int), typeof(global::System.Guid), typeof(long), typeof(string), typeof(string), typeof(global::DORVIDEX.Live.Contracts.HudRecordingSelection), typeof(bool), typeof(bool), typeof(string), typeof(string), typeof(global::DORVIDEX.Live.Contracts.HudRoundHistoryStatus), typeof(global::System.DateTimeOffset?), typeof(int), typeof(global::System.Collections.Immutable.ImmutableArray<int>), typeof(global::DORVIDEX.Live.Contracts.HudRoundHistory), typeof(global::DORVIDEX.Live.Contracts.HudMapAnalysis), typeof(global::DORVIDEX.Live.Contracts.HudEconomyHistory)}, null),
                    #endif
                    SerializeHandler = HudRecordingMessageSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::DORVIDEX.Live.Contracts.HudRecordingMessage>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
