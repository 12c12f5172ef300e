/*
 * Supplies System.Text.Json contract metadata for the HUD panel contract types HudPanelAction,
 * HudPanelMessage and HudPanelReference within the HudSdkJson serializer context. For each type, a
 * Create_ method builds a JsonTypeInfo from a property initializer, a constructor-parameter
 * initializer and a direct write handler, then tags it with this context as its resolver. The
 * write handlers emit properties in a fixed order, and the message handler nests the action
 * handler. Reading cannot use property setters, so objects are rebuilt through their parameterized
 * constructors with arguments matched by position. The public HudPanelMessage and
 * HudPanelReference properties cache their JsonTypeInfo after first use.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Runtime.CompilerServices;
using System.Diagnostics.CodeAnalysis;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Hud.Sdk
{
    /// <summary>
    /// Provides metadata for the specified <see cref="JsonSerializerContext"/> instance.
    /// </summary>
    public partial class HudSdkJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        #region HudPanelAction
        /// <summary>
        /// Describes the four HudPanelAction properties to the serializer and returns them in slot
        /// order Id, Section, Name, Value. Each entry pairs a getter that casts the boxed object
        /// with the declaring type and a reflection lookup for attributes.
        /// </summary>
        private static JsonPropertyInfo[] HudPanelActionPropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[4];
            // Id is a Guid, a value type, so no nullability flags are set on it after
            // CreatePropertyInfo.
            var info0 = new JsonPropertyInfoValues<global::System.Guid>
            {
                // The Setter below throws on every call because the properties are init-only.
                // Values reach a HudPanelAction only through its constructor, which
                // HudPanelActionCtorParamInit describes.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudPanelAction),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudPanelAction)obj).Id,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudPanelAction).GetProperty("Id", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Guid), global::System.Array.Empty<global::System.Type>(), null),
            };
            // With Converter left null, CreatePropertyInfo takes the Guid converter from the
            // options rather than a property-specific one.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::System.Guid>(options, info0);
            // Each AttributeProviderFactory is a lambda, so its reflection lookup runs only when
            // invoked. It finds the property by name and exact type among public and non-public
            // instance members, so renaming or retyping a property breaks the lookup.
            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudPanelAction),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudPanelAction)obj).Section,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Section",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudPanelAction).GetProperty("Section", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            // Section is flagged non-nullable for both reading and writing, so when the options
            // respect nullable annotations, a null Section is rejected instead of being written or
            // read.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudPanelAction),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudPanelAction)obj).Name,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudPanelAction).GetProperty("Name", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            // Name carries the same non-nullable flags as Section.
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;
            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudPanelAction),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudPanelAction)obj).Value,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Value",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudPanelAction).GetProperty("Value", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Value gets no nullability flags, which matches its constructor parameter being
            // marked IsNullable = true, so null is an accepted Value.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, info3);
            return properties;
        }

        /// <summary>
        /// Writes a HudPanelAction straight to the writer without consulting the property metadata.
        /// A null action becomes the JSON literal null; otherwise the handler writes an object with
        /// the four properties in fixed order. Keys come from the PropName_ fields, not from
        /// PropertyName, so renaming a key means changing both places.
        /// </summary>
        private void HudPanelActionSerializeHandler(Utf8JsonWriter writer, global::DORVIDEX.Live.Contracts.HudPanelAction? value)
        {
            // A null action still produces a value, so a caller that has already written a
            // property name leaves valid JSON behind.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // The Guid overload of WriteString emits the id as a JSON string.
            writer.WriteString(PropName_id, value.Id);
            writer.WriteString(PropName_section, value.Section);
            writer.WriteString(PropName_name, value.Name);
            // When Value is null, this string overload writes a JSON null under the key rather
            // than skipping it.
            writer.WriteString(PropName_value, value.Value);
            writer.WriteEndObject();
        }

        #endregion

        #region HudPanelAction
        /// <summary>
        /// Lists the constructor parameters used to rebuild a HudPanelAction during
        /// deserialization. Names, types and Position values must agree with the constructor's
        /// argument order, since each incoming JSON property is matched to a parameter and passed
        /// in that slot.
        /// </summary>
        private static JsonParameterInfoValues[] HudPanelActionCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                // None of the four parameters has a default value. Id is a non-nullable Guid,
                // Section and Name are non-nullable strings, and only Value at position 3 may be
                // null.
                Name = "Id",
                ParameterType = typeof(global::System.Guid),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Section",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Value",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
        };
        #endregion
        #region HudPanelMessage
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPanelMessage> HudPanelMessage => _HudPanelMessage ??= (JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPanelMessage>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.HudPanelMessage));

        /// <summary>
        /// Builds the HudPanelMessage contract for the given options. When
        /// TryGetTypeInfoForRuntimeCustomConverter succeeds, the JsonTypeInfo it hands back is kept
        /// as is and the object metadata below is skipped. Otherwise an object contract is
        /// assembled from the property initializer, the constructor parameters and the direct write
        /// handler.
        /// </summary>
        private JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPanelMessage> Create_HudPanelMessage(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.HudPanelMessage>(options, out JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPanelMessage> jsonTypeInfo))
            {
                // The property initializer below ignores the argument it is handed and closes over
                // options, so property metadata is created with the same options as this contract.
                var objectInfo = new JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.HudPanelMessage>
                {
                    // With no parameterless creator, deserialization goes through the
                    // four-argument constructor. args[0] to args[3] are cast in the order
                    // HudPanelMessageCtorParamInit assigns positions, so HudId is args[0] and
                    // Action is args[3]. A mismatch between those positions and the casts throws
                    // InvalidCastException. The constructor attribute lookup uses the same exact
                    // type list, so it must change together with the signature.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::DORVIDEX.Live.Contracts.HudPanelMessage((global::System.String)args[0], (global::System.String)args[1], (global::DORVIDEX.Live.Contracts.HudPanelState)args[2], (global::DORVIDEX.Live.Contracts.HudPanelAction)args[3]),
                    PropertyMetadataInitializer = _ => HudPanelMessagePropInit(options),
                    ConstructorParameterMetadataInitializer = HudPanelMessageCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudPanelMessage).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[] { typeof(string), typeof(string), typeof(global::DORVIDEX.Live.Contracts.HudPanelState), typeof(global::DORVIDEX.Live.Contracts.HudPanelAction) }, null),
                    SerializeHandler = HudPanelMessageSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::DORVIDEX.Live.Contracts.HudPanelMessage>(options, objectInfo);
                // Null number handling leaves numeric handling for this type to the options.
                jsonTypeInfo.NumberHandling = null;
            }

            // Marks this context as the resolver that produced the contract, on both the converter
            // path and the object path.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        #region HudPanelMessage
        /// <summary>
        /// Describes HudPanelMessage's four properties in slot order HudId, Version, State, Action.
        /// HudId and Version are flagged non-nullable, while State and Action, whose constructor
        /// parameters default to null, carry no such flags.
        /// </summary>
        private static JsonPropertyInfo[] HudPanelMessagePropInit(JsonSerializerOptions options)
        {
            var properties = new JsonPropertyInfo[4];
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudPanelMessage),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudPanelMessage)obj).HudId,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HudId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudPanelMessage).GetProperty("HudId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudPanelMessage),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudPanelMessage)obj).Version,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Version",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudPanelMessage).GetProperty("Version", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;
            var info2 = new JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.HudPanelState>
            {
                // State's Setter throws like the others, so State, too, is set only through the
                // constructor.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudPanelMessage),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudPanelMessage)obj).State,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "State",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudPanelMessage).GetProperty("State", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::DORVIDEX.Live.Contracts.HudPanelState), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<global::DORVIDEX.Live.Contracts.HudPanelState>(options, info2);
            var info3 = new JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.HudPanelAction>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudPanelMessage),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudPanelMessage)obj).Action,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Action",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudPanelMessage).GetProperty("Action", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::DORVIDEX.Live.Contracts.HudPanelAction), global::System.Array.Empty<global::System.Type>(), null),
            };
            // Action comes last, matching its position 3 in the constructor parameters and its
            // place in the write handler.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<global::DORVIDEX.Live.Contracts.HudPanelAction>(options, info3);
            return properties;
        }

        /// <summary>
        /// Writes a HudPanelMessage directly. Null becomes JSON null; otherwise HudId and Version
        /// are written as strings, and State and Action are each written under their key by their
        /// own handlers, so the nested objects stay on the same direct path.
        /// </summary>
        private void HudPanelMessageSerializeHandler(Utf8JsonWriter writer, global::DORVIDEX.Live.Contracts.HudPanelMessage? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_hudId, value.HudId);
            writer.WriteString(PropName_version, value.Version);
            // WritePropertyName must come before the nested handler, because that handler writes
            // only a value, never a key.
            writer.WritePropertyName(PropName_state);
            HudPanelStateSerializeHandler(writer, value.State);
            // A null Action is not omitted: HudPanelActionSerializeHandler writes null, so the key
            // still appears, holding a null value.
            writer.WritePropertyName(PropName_action);
            HudPanelActionSerializeHandler(writer, value.Action);
            writer.WriteEndObject();
        }

        #endregion

        #region HudPanelMessage
        /// <summary>
        /// Constructor parameters for HudPanelMessage. HudId and Version have no default, while
        /// State and Action have HasDefaultValue with a null default. For example, an incoming
        /// object holding only the HudId and Version keys yields a message whose State and Action
        /// are null.
        /// </summary>
        private static JsonParameterInfoValues[] HudPanelMessageCtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                Name = "HudId",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Version",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "State",
                ParameterType = typeof(global::DORVIDEX.Live.Contracts.HudPanelState),
                Position = 2,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Action",
                ParameterType = typeof(global::DORVIDEX.Live.Contracts.HudPanelAction),
                Position = 3,
                HasDefaultValue = true,
                DefaultValue = null,
                IsNullable = true,
            },
        };
        #endregion
        #endregion
        #region HudPanelReference
        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPanelReference> HudPanelReference => _HudPanelReference ??= (JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPanelReference>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.HudPanelReference));

        /// <summary>
        /// Builds the HudPanelReference contract the same way as Create_HudPanelMessage. A result
        /// from TryGetTypeInfoForRuntimeCustomConverter wins; otherwise an object contract is
        /// assembled from HudPanelReferencePropInit, HudPanelReferenceCtorParamInit and
        /// HudPanelReferenceSerializeHandler.
        /// </summary>
        private JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPanelReference> Create_HudPanelReference(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.HudPanelReference>(options, out JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPanelReference> jsonTypeInfo))
            {
                // The constructor attribute lookup below matches the exact parameter types
                // (string, string, string, string, bool). Changing the constructor's signature
                // means updating that type list and the creator's casts together.
                var objectInfo = new JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.HudPanelReference>
                {
                    // Five constructor arguments: four strings and then a bool. args[4] is unboxed
                    // to Boolean, so the parameter described at position 4 must be bool, or the
                    // cast throws.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::DORVIDEX.Live.Contracts.HudPanelReference((global::System.String)args[0], (global::System.String)args[1], (global::System.String)args[2], (global::System.String)args[3], (global::System.Boolean)args[4]),
                    PropertyMetadataInitializer = _ => HudPanelReferencePropInit(options),
                    ConstructorParameterMetadataInitializer = HudPanelReferenceCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudPanelReference).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[] { typeof(string), typeof(string), typeof(string), typeof(string), typeof(bool) }, null),
                    SerializeHandler = HudPanelReferenceSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::DORVIDEX.Live.Contracts.HudPanelReference>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // As with HudPanelMessage, the resolver tag is applied whichever branch produced the
            // contract.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        #endregion
    }
}
