namespace DORVIDEX.Hud.Sdk
{
    using global::System;
    using global::System.Collections.Generic;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    public partial class HudSdkJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private static JsonPropertyInfo[] HudViewStateV3PropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[3];
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudViewStateV3),
                Converter = null,
                Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.HudViewStateV3)obj).InstanceId,
                Setter = static (obj, value) => { throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "InstanceId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudViewStateV3).GetProperty("InstanceId", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(string), System.Array.Empty<Type>(), modifiers: null),
            });
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<long>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudViewStateV3),
                Converter = null,
                Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.HudViewStateV3)obj).Revision,
                Setter = static (obj, value) => { throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Revision",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudViewStateV3).GetProperty("Revision", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(long), System.Array.Empty<Type>(), modifiers: null),
            });
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudViewStateV3),
                Converter = null,
                Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.HudViewStateV3)obj).Route,
                Setter = static (obj, value) => { throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Route",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudViewStateV3).GetProperty("Route", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(string), System.Array.Empty<Type>(), modifiers: null),
            });
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            return properties;
        }

        private void HudViewStateV3SerializeHandler(Utf8JsonWriter writer, global::DORVIDEX.Live.Contracts.HudViewStateV3? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_instanceId, value.InstanceId);
            writer.WriteNumber(PropName_revision, value.Revision);
            writer.WriteString(PropName_route, value.Route);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] HudViewStateV3CtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "InstanceId",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Revision",
                ParameterType = typeof(long),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Route",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
        };

        public JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3> HudWeaponDefinitionV3
        {
            get => _HudWeaponDefinitionV3 ??= (JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3));
        }

        private JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3> Create_HudWeaponDefinitionV3(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3>(options, out JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3((string)args[0],(string?)args[1],(global::DORVIDEX.Live.Contracts.WeaponCategory?)args[2],(string?)args[3],(global::DORVIDEX.Live.Contracts.WeaponKind?)args[4]),
                    PropertyMetadataInitializer = _ => HudWeaponDefinitionV3PropInit(options),
                    ConstructorParameterMetadataInitializer = HudWeaponDefinitionV3CtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] { typeof(string), typeof(string), typeof(global::DORVIDEX.Live.Contracts.WeaponCategory?), typeof(string), typeof(global::DORVIDEX.Live.Contracts.WeaponKind?) }, modifiers: null),
                    SerializeHandler = HudWeaponDefinitionV3SerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] HudWeaponDefinitionV3PropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[5];
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3),
                Converter = null,
                Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3)obj).Slot,
                Setter = static (obj, value) => { throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Slot",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3).GetProperty("Slot", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(string), System.Array.Empty<Type>(), modifiers: null),
            });
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3),
                Converter = null,
                Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3)obj).Name,
                Setter = static (obj, value) => { throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3).GetProperty("Name", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(string), System.Array.Empty<Type>(), modifiers: null),
            });

            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.WeaponCategory?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3),
                Converter = null,
                Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3)obj).Type,
                Setter = static (obj, value) => { throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Type",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3).GetProperty("Type", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(global::DORVIDEX.Live.Contracts.WeaponCategory?), System.Array.Empty<Type>(), modifiers: null),
            });
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3),
                Converter = null,
                Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3)obj).PaintKit,
                Setter = static (obj, value) => { throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "PaintKit",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3).GetProperty("PaintKit", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(string), System.Array.Empty<Type>(), modifiers: null),
            });

            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.WeaponKind?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3),
                Converter = null,
                Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3)obj).Kind,
                Setter = static (obj, value) => { throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3).GetProperty("Kind", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, typeof(global::DORVIDEX.Live.Contracts.WeaponKind?), System.Array.Empty<Type>(), modifiers: null),
            });
            return properties;
        }

        private void HudWeaponDefinitionV3SerializeHandler(Utf8JsonWriter writer, global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_slot, value.Slot);
            writer.WriteString(PropName_name, value.Name);
            writer.WritePropertyName(PropName_type);
            JsonSerializer.Serialize(writer, value.Type, NullableWeaponCategory);
            writer.WriteString(PropName_paintKit, value.PaintKit);
            writer.WritePropertyName(PropName_kind);
            JsonSerializer.Serialize(writer, value.Kind, NullableWeaponKind);
            writer.WriteEndObject();
        }

        private static JsonParameterInfoValues[] HudWeaponDefinitionV3CtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "Slot",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Type",
                ParameterType = typeof(global::DORVIDEX.Live.Contracts.WeaponCategory?),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "PaintKit",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new JsonParameterInfoValues
            {
                Name = "Kind",
                ParameterType = typeof(global::DORVIDEX.Live.Contracts.WeaponKind?),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
        };

        public JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudWeaponRuntimeV3> HudWeaponRuntimeV3
        {
            get => _HudWeaponRuntimeV3 ??= (JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudWeaponRuntimeV3>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.HudWeaponRuntimeV3));
        }

        private JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudWeaponRuntimeV3> Create_HudWeaponRuntimeV3(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.HudWeaponRuntimeV3>(options, out JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudWeaponRuntimeV3> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.HudWeaponRuntimeV3> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::DORVIDEX.Live.Contracts.HudWeaponRuntimeV3((string)args[0],(global::DORVIDEX.Live.Contracts.WeaponStatus?)args[1],(int?)args[2],(int?)args[3],(int?)args[4]),
                    PropertyMetadataInitializer = _ => HudWeaponRuntimeV3PropInit(options),
                    ConstructorParameterMetadataInitializer = HudWeaponRuntimeV3CtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudWeaponRuntimeV3).GetConstructor(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] { typeof(string), typeof(global::DORVIDEX.Live.Contracts.WeaponStatus?), typeof(int?), typeof(int?), typeof(int?) }, modifiers: null),
                    SerializeHandler = HudWeaponRuntimeV3SerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::DORVIDEX.Live.Contracts.HudWeaponRuntimeV3>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
