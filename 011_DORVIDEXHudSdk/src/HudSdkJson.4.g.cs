namespace DORVIDEX.Hud.Sdk
{
    using global::System;
    using global::System.Buffers;
    using global::System.Buffers.Text;
    using global::System.Collections.Generic;
    using global::System.Collections.Immutable;
    using global::System.Globalization;
    using global::System.Linq;
    using global::System.Text;
    using global::System.Text.Encodings.Web;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    public partial class HudSdkJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudEconomyPlayer> Create_HudEconomyPlayer(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.HudEconomyPlayer>(options, out JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudEconomyPlayer> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.HudEconomyPlayer> objectInfo = new JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.HudEconomyPlayer>
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::DORVIDEX.Live.Contracts.HudEconomyPlayer((global::System.String)args[0], (global::System.String)args[1], (global::DORVIDEX.Live.Contracts.TeamSide?)args[2], (global::System.Int32?)args[3], (global::System.Int32?)args[4], (global::System.Int32?)args[5], (global::DORVIDEX.Live.Contracts.HudEvidence)args[6], (global::DORVIDEX.Live.Contracts.HudEvidence)args[7], (global::System.Int64?)args[8], (global::System.Int64?)args[9], (global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCarriedWeapon>)args[10])
                    {
                        CashFlow = (global::DORVIDEX.Live.Contracts.HudObservedCashFlow)args[11],
                    },
                    PropertyMetadataInitializer = _ => HudEconomyPlayerPropInit(options),
                    ConstructorParameterMetadataInitializer = HudEconomyPlayerCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudEconomyPlayer).GetConstructor(global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] { typeof(global::System.String), typeof(global::System.String), typeof(global::DORVIDEX.Live.Contracts.TeamSide?), typeof(global::System.Int32?), typeof(global::System.Int32?), typeof(global::System.Int32?), typeof(global::DORVIDEX.Live.Contracts.HudEvidence), typeof(global::DORVIDEX.Live.Contracts.HudEvidence), typeof(global::System.Int64?), typeof(global::System.Int64?), typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCarriedWeapon>) }, modifiers: null),
                    SerializeHandler = HudEconomyPlayerSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::DORVIDEX.Live.Contracts.HudEconomyPlayer>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }
            
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] HudEconomyPlayerPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[12];

            var info0 = new JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudEconomyPlayer),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudEconomyPlayer)obj).SteamId,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SteamId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudEconomyPlayer).GetProperty("SteamId", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;
            var info1 = new JsonPropertyInfoValues<global::System.String>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudEconomyPlayer),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudEconomyPlayer)obj).Name,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudEconomyPlayer).GetProperty("Name", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.String), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<global::System.String>(options, info1);
            var info2 = new JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.TeamSide?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudEconomyPlayer),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudEconomyPlayer)obj).Side,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Side",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudEconomyPlayer).GetProperty("Side", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::DORVIDEX.Live.Contracts.TeamSide?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<global::DORVIDEX.Live.Contracts.TeamSide?>(options, info2);
            var info3 = new JsonPropertyInfoValues<global::System.Int32?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudEconomyPlayer),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudEconomyPlayer)obj).ObservedPurchases,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ObservedPurchases",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudEconomyPlayer).GetProperty("ObservedPurchases", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Int32?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[3] = JsonMetadataServices.CreatePropertyInfo<global::System.Int32?>(options, info3);
            var info4 = new JsonPropertyInfoValues<global::System.Int32?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudEconomyPlayer),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudEconomyPlayer)obj).ObservedPickups,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ObservedPickups",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudEconomyPlayer).GetProperty("ObservedPickups", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Int32?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[4] = JsonMetadataServices.CreatePropertyInfo<global::System.Int32?>(options, info4);
            var info5 = new JsonPropertyInfoValues<global::System.Int32?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudEconomyPlayer),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudEconomyPlayer)obj).ObservedRemovals,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ObservedRemovals",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudEconomyPlayer).GetProperty("ObservedRemovals", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Int32?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[5] = JsonMetadataServices.CreatePropertyInfo<global::System.Int32?>(options, info5);
            var info6 = new JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.HudEvidence>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudEconomyPlayer),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudEconomyPlayer)obj).PurchaseEvidence,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "PurchaseEvidence",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudEconomyPlayer).GetProperty("PurchaseEvidence", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::DORVIDEX.Live.Contracts.HudEvidence), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[6] = JsonMetadataServices.CreatePropertyInfo<global::DORVIDEX.Live.Contracts.HudEvidence>(options, info6);
            var info7 = new JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.HudEvidence>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudEconomyPlayer),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudEconomyPlayer)obj).RefundEvidence,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "RefundEvidence",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudEconomyPlayer).GetProperty("RefundEvidence", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::DORVIDEX.Live.Contracts.HudEvidence), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[7] = JsonMetadataServices.CreatePropertyInfo<global::DORVIDEX.Live.Contracts.HudEvidence>(options, info7);
            var info8 = new JsonPropertyInfoValues<global::System.Int64?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudEconomyPlayer),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudEconomyPlayer)obj).ObservedCashDecrease,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ObservedCashDecrease",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudEconomyPlayer).GetProperty("ObservedCashDecrease", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Int64?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[8] = JsonMetadataServices.CreatePropertyInfo<global::System.Int64?>(options, info8);
            var info9 = new JsonPropertyInfoValues<global::System.Int64?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudEconomyPlayer),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudEconomyPlayer)obj).ObservedCashIncrease,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "ObservedCashIncrease",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudEconomyPlayer).GetProperty("ObservedCashIncrease", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Int64?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[9] = JsonMetadataServices.CreatePropertyInfo<global::System.Int64?>(options, info9);
            var info10 = new JsonPropertyInfoValues<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCarriedWeapon>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudEconomyPlayer),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudEconomyPlayer)obj).CarriedWeapons,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "CarriedWeapons",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudEconomyPlayer).GetProperty("CarriedWeapons", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCarriedWeapon>), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[10] = JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCarriedWeapon>>(options, info10);
            var info11 = new JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.HudObservedCashFlow>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudEconomyPlayer),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudEconomyPlayer)obj).CashFlow,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "CashFlow",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudEconomyPlayer).GetProperty("CashFlow", global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::DORVIDEX.Live.Contracts.HudObservedCashFlow), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };
            properties[11] = JsonMetadataServices.CreatePropertyInfo<global::DORVIDEX.Live.Contracts.HudObservedCashFlow>(options, info11);

            return properties;
        }


        private void HudEconomyPlayerSerializeHandler(Utf8JsonWriter writer, global::DORVIDEX.Live.Contracts.HudEconomyPlayer? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteString(PropName_steamId, value.SteamId);
            writer.WriteString(PropName_name, value.Name);
            writer.WritePropertyName(PropName_side);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Side, NullableTeamSide);
            writer.WritePropertyName(PropName_observedPurchases);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ObservedPurchases, NullableInt32);
            writer.WritePropertyName(PropName_observedPickups);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ObservedPickups, NullableInt32);
            writer.WritePropertyName(PropName_observedRemovals);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ObservedRemovals, NullableInt32);
            writer.WritePropertyName(PropName_purchaseEvidence);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.PurchaseEvidence, HudEvidence);
            writer.WritePropertyName(PropName_refundEvidence);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.RefundEvidence, HudEvidence);
            writer.WritePropertyName(PropName_observedCashDecrease);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ObservedCashDecrease, NullableInt64);
            writer.WritePropertyName(PropName_observedCashIncrease);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ObservedCashIncrease, NullableInt64);
            writer.WritePropertyName(PropName_carriedWeapons);
            ImmutableArrayHudCarriedWeaponSerializeHandler(writer, value.CarriedWeapons);
            if (value.CashFlow is { } __value_CashFlow)
            {
                writer.WritePropertyName(PropName_cashFlow);
                HudObservedCashFlowSerializeHandler(writer, __value_CashFlow);
            }

            writer.WriteEndObject();
        }
    }
}
