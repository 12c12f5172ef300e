/*
 * Supplies System.Text.Json metadata and direct writers for two HUD contract records, player
 * equipment and player identity. For each record, a PropInit method builds per-property metadata
 * with getters and throwing setters. Because those properties cannot be assigned after
 * construction, reading JSON fills the record through its constructor, using argument metadata
 * such as HudPlayerEquipmentV3CtorParamInit. A SerializeHandler writes each record straight to a
 * Utf8JsonWriter. Create_HudPlayerIdentityV3 joins the identity pieces into a JsonTypeInfo unless
 * a runtime converter replaces them, and the HudPlayerIdentityV3 property caches the resolved
 * result.
 */
using System;
using System.Collections.Immutable;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Hud.Sdk
{
    /// <summary>
    /// Provides a source-generated <see cref="JsonSerializerContext"/> for all contract types consumed by the HUD SDK.
    /// </summary>
    public partial class HudSdkJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds metadata for the four HudPlayerEquipmentV3 members. The array order is DefuseKit,
        /// Money, EquipmentValue, Weapons. That order matches the positions in
        /// HudPlayerEquipmentV3CtorParamInit and the write order in
        /// HudPlayerEquipmentV3SerializeHandler, so reordering or adding a member means changing
        /// all three together.
        /// </summary>
        private static JsonPropertyInfo[] HudPlayerEquipmentV3PropInit(JsonSerializerOptions options)
        {
            // The length is fixed at four and each slot is filled exactly once below; adding a
            // member needs a larger array and a new slot, or CreatePropertyInfo output would be
            // lost or the last slot left null.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[4];

            // DefuseKit is a bool?, so a JSON null stays null instead of becoming false. Converter
            // is null, so the converter comes from the options for the property type. The setter
            // always throws because the property is init-only; the value reaches the object as a
            // constructor argument instead.
            var info0 = new JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudPlayerEquipmentV3),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudPlayerEquipmentV3)obj).DefuseKit,
                Setter = static (obj, value) => { throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "DefuseKit",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudPlayerEquipmentV3).GetProperty("DefuseKit", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(bool?), global::System.Array.Empty<global::System.Type>(), null)
            };
            // CreatePropertyInfo ties the values to the options passed in, so the resulting
            // property info belongs to that options instance.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<bool?>(options, info0);

            // Money is an int? with NumberHandling null, so whether quoted numbers are accepted or
            // written is left to the options' own number handling.
            var info1 = new JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudPlayerEquipmentV3),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudPlayerEquipmentV3)obj).Money,
                Setter = static (obj, value) => { throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Money",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudPlayerEquipmentV3).GetProperty("Money", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int?), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<int?>(options, info1);

            // EquipmentValue is also nullable, which keeps a missing or null value distinct from a
            // real 0.
            var info2 = new JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudPlayerEquipmentV3),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudPlayerEquipmentV3)obj).EquipmentValue,
                Setter = static (obj, value) => { throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EquipmentValue",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudPlayerEquipmentV3).GetProperty("EquipmentValue", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int?), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<int?>(options, info2);

            // ImmutableArray is a struct, so wrapping it in Nullable lets null mean no list, which
            // stays distinct from an empty JSON array.
            var info3 = new JsonPropertyInfoValues<ImmutableArray<global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3>?>
            {
                // The AttributeProviderFactory reflection lookup runs only when attribute data is
                // requested. It finds the property by name and exact type, with public and
                // non-public instance binding flags, so renaming or retyping the property makes
                // this lookup return null.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudPlayerEquipmentV3),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudPlayerEquipmentV3)obj).Weapons,
                Setter = static (obj, value) => { throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Weapons",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudPlayerEquipmentV3).GetProperty("Weapons", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(ImmutableArray<global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3>?), global::System.Array.Empty<global::System.Type>(), null)
            };
            // The Weapons slot uses the nullable-array property type, so its converter is resolved
            // for that wrapper type and not for the bare array.
            properties[3] = JsonMetadataServices.CreatePropertyInfo<ImmutableArray<global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3>?>(options, info3);

            return properties;
        }

        /// <summary>
        /// Writes a HudPlayerEquipmentV3 directly, without walking the property metadata. For
        /// example, DefuseKit true, Money 800, EquipmentValue null and Weapons null produce one
        /// object whose four members hold true, 800, null and null, in that order.
        /// </summary>
        private void HudPlayerEquipmentV3SerializeHandler(Utf8JsonWriter writer, global::DORVIDEX.Live.Contracts.HudPlayerEquipmentV3? value)
        {
            // A null record becomes a JSON null rather than an empty object, so a reader gets back
            // the same null.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // All four members are written every time, including null ones; this handler checks no
            // ignore condition.
            writer.WriteStartObject();

            // The member names come from the pre-encoded PropName_ fields, not from the
            // PropertyName strings in the metadata above, so a name change has to be made in both
            // places to keep the two paths in step.
            writer.WritePropertyName(PropName_defuseKit);
            // The NullableBoolean type info writes true, false or null, matching the DefuseKit
            // metadata.
            JsonSerializer.Serialize(writer, value.DefuseKit, NullableBoolean);

            writer.WritePropertyName(PropName_money);
            // Money and EquipmentValue share the NullableInt32 type info, which writes a number or
            // null.
            JsonSerializer.Serialize(writer, value.Money, NullableInt32);

            writer.WritePropertyName(PropName_equipmentValue);
            JsonSerializer.Serialize(writer, value.EquipmentValue, NullableInt32);

            writer.WritePropertyName(PropName_weapons);
            // The nullable array type info writes null when there is no value; otherwise it writes
            // a JSON array whose items are serialized by their own weapon-definition metadata.
            JsonSerializer.Serialize(writer, value.Weapons, NullableImmutableArrayHudWeaponDefinitionV3);

            // Closes the object opened above; leaving it out would leave the writer inside an
            // unterminated object.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes the constructor parameters used when reading. Position gives the index in the
        /// argument array passed to the object creator, so 0 to 3 must match the constructor's
        /// parameter order.
        /// </summary>
        private static JsonParameterInfoValues[] HudPlayerEquipmentV3CtorParamInit() => new JsonParameterInfoValues[]
        {
            new()
            {
                // Each parameter Name equals a property name in HudPlayerEquipmentV3PropInit,
                // which is how the serializer pairs an incoming JSON member with its constructor
                // slot. With HasDefaultValue false and IsNullable true, an absent member leaves
                // the slot at null.
                Name = "DefuseKit",
                ParameterType = typeof(bool?),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new()
            {
                Name = "Money",
                ParameterType = typeof(int?),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new()
            {
                Name = "EquipmentValue",
                ParameterType = typeof(int?),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new()
            {
                Name = "Weapons",
                ParameterType = typeof(ImmutableArray<global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3>?),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            }
        };

        /// <summary>
        /// On first access, the type info is resolved through Options.GetTypeInfo and stored in
        /// _HudPlayerIdentityV3; later accesses return the stored instance without another lookup.
        /// </summary>
        public JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPlayerIdentityV3> HudPlayerIdentityV3 => _HudPlayerIdentityV3 ??= (JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPlayerIdentityV3>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.HudPlayerIdentityV3));

        /// <summary>
        /// Builds the JsonTypeInfo for HudPlayerIdentityV3 for one options instance, from either a
        /// runtime converter or the metadata below.
        /// </summary>
        private JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPlayerIdentityV3> Create_HudPlayerIdentityV3(JsonSerializerOptions options)
        {
            // If the options carry a converter for this type added at runtime, this call yields
            // type info built on that converter, and all the metadata below is skipped.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.HudPlayerIdentityV3>(options, out JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudPlayerIdentityV3> jsonTypeInfo))
            {
                var objectInfo = new JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.HudPlayerIdentityV3>
                {
                    // ObjectCreator is null, so there is no parameterless path; reading always
                    // goes through the parameterized creator. Its casts follow the parameter types
                    // in ConstructorAttributeProviderFactory: string, string, TeamSide?, string,
                    // int?, string, int?. A null slot unboxes to a null string or an empty
                    // nullable. The PropertyMetadataInitializer lambda captures options because
                    // HudPlayerIdentityV3PropInit needs them.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::DORVIDEX.Live.Contracts.HudPlayerIdentityV3(
                        (string)args[0],
                        (string)args[1],
                        (global::DORVIDEX.Live.Contracts.TeamSide?)args[2],
                        (string)args[3],
                        (int?)args[4],
                        (string)args[5],
                        (int?)args[6]),
                    PropertyMetadataInitializer = _ => HudPlayerIdentityV3PropInit(options),
                    ConstructorParameterMetadataInitializer = HudPlayerIdentityV3CtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudPlayerIdentityV3).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new global::System.Type[]{ typeof(string), typeof(string), typeof(global::DORVIDEX.Live.Contracts.TeamSide?), typeof(string), typeof(int?), typeof(string), typeof(int?)}, null),
                    SerializeHandler = HudPlayerIdentityV3SerializeHandler
                };

                // CreateObjectInfo combines the creator, the property and constructor
                // initializers, and SerializeHandler into one type info bound to these options.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::DORVIDEX.Live.Contracts.HudPlayerIdentityV3>(options, objectInfo);
                // Setting no type-level number handling means the options' number handling governs
                // this type's numeric members.
                jsonTypeInfo.NumberHandling = default(JsonNumberHandling?);
            }

            // Both the converter path and the metadata path record this context as the resolver
            // that produced the info.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds metadata for the seven HudPlayerIdentityV3 members. Their order is SteamId, Name,
        /// Side, Clan, XpOverloadLevel, SpectationTargetSteamId, ObserverSlot, matching the
        /// constructor argument types in Create_HudPlayerIdentityV3 and the write order in
        /// HudPlayerIdentityV3SerializeHandler.
        /// </summary>
        private static JsonPropertyInfo[] HudPlayerIdentityV3PropInit(JsonSerializerOptions options)
        {
            // Seven slots, one for each member filled below; the length must change whenever a
            // member is added or removed.
            JsonPropertyInfo[] properties = new JsonPropertyInfo[7];

            // SteamId is a plain string property with no custom converter, so a JSON null or a
            // missing member leaves it null.
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudPlayerIdentityV3),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudPlayerIdentityV3)obj).SteamId,
                Setter = static (obj, value) => { throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SteamId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudPlayerIdentityV3).GetProperty("SteamId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudPlayerIdentityV3),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudPlayerIdentityV3)obj).Name,
                Setter = static (obj, value) => { throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudPlayerIdentityV3).GetProperty("Name", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            // Side is a nullable TeamSide. Converter is null, so whether the enum is written as a
            // number or a name depends on the converter that the options or the enum type supply.
            var info2 = new JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.TeamSide?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudPlayerIdentityV3),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudPlayerIdentityV3)obj).Side,
                Setter = static (obj, value) => { throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Side",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudPlayerIdentityV3).GetProperty("Side", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::DORVIDEX.Live.Contracts.TeamSide?), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<global::DORVIDEX.Live.Contracts.TeamSide?>(options, info2);

            var info3 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudPlayerIdentityV3),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudPlayerIdentityV3)obj).Clan,
                Setter = static (obj, value) => { throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Clan",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudPlayerIdentityV3).GetProperty("Clan", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<string>(options, info3);

            // XpOverloadLevel is nullable, so an absent value stays distinct from level 0.
            var info4 = new JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudPlayerIdentityV3),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudPlayerIdentityV3)obj).XpOverloadLevel,
                Setter = static (obj, value) => { throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "XpOverloadLevel",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudPlayerIdentityV3).GetProperty("XpOverloadLevel", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int?), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<int?>(options, info4);

            // SpectationTargetSteamId is stored as a string like SteamId, so no numeric conversion
            // is applied to it.
            var info5 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudPlayerIdentityV3),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudPlayerIdentityV3)obj).SpectationTargetSteamId,
                Setter = static (obj, value) => { throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "SpectationTargetSteamId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudPlayerIdentityV3).GetProperty("SpectationTargetSteamId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo<string>(options, info5);

            // ObserverSlot is nullable, so a player with no slot can be told apart from slot 0.
            var info6 = new JsonPropertyInfoValues<int?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudPlayerIdentityV3),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudPlayerIdentityV3)obj).ObserverSlot,
                Setter = static (obj, value) => { throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ObserverSlot",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudPlayerIdentityV3).GetProperty("ObserverSlot", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int?), global::System.Array.Empty<global::System.Type>(), null)
            };
            // The last slot is filled here, so every index from 0 to 6 is set before the array is
            // returned.
            properties[6] = JsonMetadataServices.CreatePropertyInfo<int?>(options, info6);

            return properties;
        }

        /// <summary>
        /// Writes a HudPlayerIdentityV3 directly. The four string members use WriteString, and the
        /// three nullable value-type members go through their type infos. For example, Name "a"
        /// with Side null writes "a" for the name member and null for the side member.
        /// </summary>
        private void HudPlayerIdentityV3SerializeHandler(Utf8JsonWriter writer, global::DORVIDEX.Live.Contracts.HudPlayerIdentityV3? value)
        {
            // A null record becomes a JSON null, matching the equipment handler.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // All seven members are always written, in the same order as
            // HudPlayerIdentityV3PropInit, and none is skipped when null.
            writer.WriteStartObject();

            // When the string value is null, WriteString writes a JSON null for the member, so a
            // missing SteamId still appears in the output.
            writer.WriteString(PropName_steamId, value.SteamId);
            writer.WriteString(PropName_name, value.Name);

            writer.WritePropertyName(PropName_side);
            // Side is written by the NullableTeamSide type info, which writes null when there is
            // no value.
            JsonSerializer.Serialize(writer, value.Side, NullableTeamSide);

            writer.WriteString(PropName_clan, value.Clan);

            writer.WritePropertyName(PropName_xpOverloadLevel);
            // XpOverloadLevel and ObserverSlot both go through NullableInt32, giving a number or
            // null.
            JsonSerializer.Serialize(writer, value.XpOverloadLevel, NullableInt32);

            writer.WriteString(PropName_spectationTargetSteamId, value.SpectationTargetSteamId);

            writer.WritePropertyName(PropName_observerSlot);
            JsonSerializer.Serialize(writer, value.ObserverSlot, NullableInt32);

            // Ends the object; every member above must be written before this call.
            writer.WriteEndObject();
        }
    }
}
