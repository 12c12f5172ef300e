#pragma warning disable CS1591, CS0162, CS0219, CS8785, CS8600, CS8601, CS8602, CS8603, CS8604, CS8631, CS8767, CS9224, SYSLIB1223

using DORVIDEX.Live.Contracts;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace DORVIDEX.Hud.Sdk
{
    /// <summary>
    /// Source-generated JSON serializer context for HUD panel protocol.
    /// </summary>
    public partial class HudSdkJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] HudPanelActionCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Id",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Section",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Value",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            }
        };

        public JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPanelMessage> HudPanelMessage
        {
            [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("ReflectionAnalysis", "IL3050:RequiresDynamicCode", Justification = "The native code for this instantiation might not be available at runtime.")]
            [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("AotAnalysis", "IL3051:RequiresDynamicCode", Justification = "HudPanelMessage is an interface, abstract class or has the JsonPolymorphicAttribute but there is no built-in support for a polymorphic type hierarchy. The native code for this instantiation might not be available at runtime.")]
            get => _HudPanelMessage ??= (JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPanelMessage>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.HudPanelMessage));
        }

        private JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPanelMessage> Create_HudPanelMessage(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.HudPanelMessage>(options, out JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPanelMessage> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.HudPanelMessage>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::DORVIDEX.Live.Contracts.HudPanelMessage(((global::System.String)args[0]), ((global::System.String)args[1]), ((global::DORVIDEX.Live.Contracts.HudPanelState)args[2]), ((global::DORVIDEX.Live.Contracts.HudPanelAction)args[3])),
                    PropertyMetadataInitializer = _ => HudPanelMessagePropInit(options),
                    ConstructorParameterMetadataInitializer = HudPanelMessageCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudPanelMessage).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, types: [typeof(global::System.String), typeof(global::System.String), typeof(global::DORVIDEX.Live.Contracts.HudPanelState), typeof(global::DORVIDEX.Live.Contracts.HudPanelAction)]),
                    SerializeHandler = HudPanelMessageSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::DORVIDEX.Live.Contracts.HudPanelMessage>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] HudPanelMessagePropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[4];
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudPanelMessage),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudPanelMessage)obj).HudId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "HudId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudPanelMessage).GetProperty("HudId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type >(), modifiers: null),
            });
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudPanelMessage),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudPanelMessage)obj).Version,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Version",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudPanelMessage).GetProperty("Version", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type >(), modifiers: null),
            });
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.HudPanelState>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudPanelMessage),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudPanelMessage)obj).State,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "State",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudPanelMessage).GetProperty("State", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::DORVIDEX.Live.Contracts.HudPanelState), types: global::System.Array.Empty<global::System.Type >(), modifiers: null),
            });
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.HudPanelAction>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudPanelMessage),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudPanelMessage)obj).Action,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Action",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudPanelMessage).GetProperty("Action", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::DORVIDEX.Live.Contracts.HudPanelAction), types: global::System.Array.Empty<global::System.Type >(), modifiers: null),
            });
            return properties;
        }
        private void HudPanelMessageSerializeHandler(Utf8JsonWriter writer, global::DORVIDEX.Live.Contracts.HudPanelMessage value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_hudId, value.HudId);
            writer.WriteString(PropName_version, value.Version);
            writer.WritePropertyName(PropName_state);
            HudPanelStateSerializeHandler(writer, value.State);
            writer.WritePropertyName(PropName_action);
            HudPanelActionSerializeHandler(writer, value.Action);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] HudPanelMessageCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "HudId",
                ParameterType = typeof(global::System.String),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Version",
                ParameterType = typeof(global::System.String),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "State",
                ParameterType = typeof(global::DORVIDEX.Live.Contracts.HudPanelState),
                Position = 2,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            },
            new()
            {
                Name = "Action",
                ParameterType = typeof(global::DORVIDEX.Live.Contracts.HudPanelAction),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true
            }
        };

        public JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPanelReference> HudPanelReference
        {
            [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("ReflectionAnalysis", "IL3050:RequiresDynamicCode", Justification = "The native code for this instantiation might not be available at runtime.")]
            [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("AotAnalysis", "IL3051:RequiresDynamicCode", Justification = "HudPanelReference is an interface, abstract class or has the JsonPolymorphicAttribute but there is no built-in support for a polymorphic type hierarchy. The native code for this instantiation might not be available at runtime.")]
            get => _HudPanelReference ??= (JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPanelReference>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.HudPanelReference));
        }

        private JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPanelReference> Create_HudPanelReference(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.HudPanelReference>(options, out JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPanelReference> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.HudPanelReference>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::DORVIDEX.Live.Contracts.HudPanelReference(((global::System.String)args[0]), ((global::System.String)args[1]), ((global::System.String)args[2]), ((global::System.String)args[3]), ((global::System.Boolean)args[4])),
                    PropertyMetadataInitializer = _ => HudPanelReferencePropInit(options),
                    ConstructorParameterMetadataInitializer = HudPanelReferenceCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudPanelReference).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, types: [typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::System.String), typeof(global::System.Boolean)]),
                    SerializeHandler = HudPanelReferenceSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::DORVIDEX.Live.Contracts.HudPanelReference>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        private static JsonPropertyInfo[] HudPanelReferencePropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[5];
            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudPanelReference),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudPanelReference)obj).Id,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudPanelReference).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type >(), modifiers: null),
            });
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudPanelReference),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudPanelReference)obj).Name,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudPanelReference).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type >(), modifiers: null),
            });
            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudPanelReference),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudPanelReference)obj).Image,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Image",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudPanelReference).GetProperty("Image", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type >(), modifiers: null),
            });
            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudPanelReference),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudPanelReference)obj).TeamId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "TeamId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudPanelReference).GetProperty("TeamId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Array.Empty<global::System.Type >(), modifiers: null),
            });
            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<bool>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudPanelReference),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudPanelReference)obj).Missing,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Missing",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudPanelReference).GetProperty("Missing", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::System.Boolean), types: global::System.Array.Empty<global::System.Type >(), modifiers: null),
            });
            return properties;
        }
        private void HudPanelReferenceSerializeHandler(Utf8JsonWriter writer, global::DORVIDEX.Live.Contracts.HudPanelReference value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_id, value.Id);
            writer.WriteString(PropName_name, value.Name);
            writer.WriteString(PropName_image, value.Image);
            writer.WriteString(PropName_teamId, value.TeamId);
            writer.WriteBoolean(PropName_missing, value.Missing);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] HudPanelReferenceCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Id",
                ParameterType = typeof(global::System.String),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "Name",
                ParameterType = typeof(global::System.String),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new()
            {
                Name = "Image",
                ParameterType = typeof(global::System.String),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new()
            {
                Name = "TeamId",
                ParameterType = typeof(global::System.String),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new()
            {
                Name = "Missing",
                ParameterType = typeof(global::System.Boolean),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            }
        };

        public JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPanelState> HudPanelState
        {
            [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("ReflectionAnalysis", "IL3050:RequiresDynamicCode", Justification = "The native code for this instantiation might not be available at runtime.")]
            [global::System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessageAttribute("AotAnalysis", "IL3051:RequiresDynamicCode", Justification = "HudPanelState is an interface, abstract class or has the JsonPolymorphicAttribute but there is no built-in support for a polymorphic type hierarchy. The native code for this instantiation might not be available at runtime.")]
            get => _HudPanelState ??= (JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPanelState>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.HudPanelState));
        }

        private JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPanelState> Create_HudPanelState(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.HudPanelState>(options, out JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPanelState> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.HudPanelState>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::DORVIDEX.Live.Contracts.HudPanelState(((global::System.Int64)args[0]), ((global::System.Collections.Generic.Dictionary<global::System.String, global::System.Collections.Generic.Dictionary<global::System.String, global::System.Text.Json.JsonElement>>)args[1])){ References = (global::System.Collections.Generic.Dictionary<global::System.String, global::System.Collections.Generic.Dictionary<global::System.String, global::DORVIDEX.Live.Contracts.HudPanelReference>>?)args[2] },
                    PropertyMetadataInitializer = _ => HudPanelStatePropInit(options),
                    ConstructorParameterMetadataInitializer = HudPanelStateCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudPanelState).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, types: [typeof(global::System.Int64), typeof(global::System.Collections.Generic.Dictionary<global::System.String, global::System.Collections.Generic.Dictionary<global::System.String, global::System.Text.Json.JsonElement>>)]),
                    SerializeHandler = HudPanelStateSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::DORVIDEX.Live.Contracts.HudPanelState>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS1591, CS0162, CS0219, CS8785, CS8600, CS8601, CS8602, CS8603, CS8604, CS8631, CS8767, CS9224, SYSLIB1223
