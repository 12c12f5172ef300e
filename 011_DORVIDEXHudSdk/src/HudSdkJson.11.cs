/*
 * Supplies System.Text.Json contract metadata, spelled out in code, for reading and writing
 * HudForceBuyAssessment and HudForceBuyKind values. For the assessment,
 * Create_HudForceBuyAssessment combines three pieces into one object contract: a ten-argument
 * constructor delegate, HudForceBuyAssessmentPropInit and HudForceBuyAssessmentCtorParamInit.
 * Deserialization builds instances only through that constructor, while
 * HudForceBuyAssessmentSerializeHandler writes them straight to a Utf8JsonWriter. The enum
 * contract wraps HudEnumConverter as a value converter. The public HudForceBuyKind and HudGameV3
 * properties cache whatever contract Options.GetTypeInfo resolves for their type.
 */
#nullable disable
#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable assigned but never used
#pragma warning disable CS8507 // Warns about redundant nested nullable reference type modifiers, which are emitted by the C# 9 source generator.

namespace DORVIDEX.Hud.Sdk
{
    using DORVIDEX.Live.Contracts;
    using System;
    using System.Collections.Immutable;
    using System.Diagnostics.CodeAnalysis;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;

    public partial class HudSdkJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the object contract for HudForceBuyAssessment from the options it is given. Keep
        /// the ten members aligned in four places when the record changes: args index, constructor
        /// Type[] entry, properties slot and parameter Position.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudForceBuyAssessment> Create_HudForceBuyAssessment(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A converter for HudForceBuyAssessment registered on the options at runtime takes
            // precedence. When one is found, its contract is used as is and none of the metadata
            // below is built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.HudForceBuyAssessment>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudForceBuyAssessment> jsonTypeInfo))
            {
                // ObjectCreator is null, so there is no parameterless construction path and
                // reading always goes through the parameterized creator. Each args slot is cast to
                // the type of the matching constructor parameter. For example, args[4] becomes
                // Players as int and args[9] becomes ObservedBuyers as int?, so a reordered
                // Position would pass values to the wrong parameter or fail the cast.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.HudForceBuyAssessment> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::DORVIDEX.Live.Contracts.HudForceBuyAssessment((global::DORVIDEX.Live.Contracts.TeamSide)args[0], (string)args[1], (global::DORVIDEX.Live.Contracts.HudForceBuyKind)args[2], (global::DORVIDEX.Live.Contracts.HudEvidence)args[3], (int)args[4], (long?)args[5], (long?)args[6], (long?)args[7], (long?)args[8], (int?)args[9]),
                    PropertyMetadataInitializer = (JsonSerializerContext _) => HudForceBuyAssessmentPropInit(options),
                    ConstructorParameterMetadataInitializer = HudForceBuyAssessmentCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudForceBuyAssessment).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[] { typeof(global::DORVIDEX.Live.Contracts.TeamSide), typeof(string), typeof(global::DORVIDEX.Live.Contracts.HudForceBuyKind), typeof(global::DORVIDEX.Live.Contracts.HudEvidence), typeof(int), typeof(long?), typeof(long?), typeof(long?), typeof(long?), typeof(int?) }, modifiers: null),
                    SerializeHandler = HudForceBuyAssessmentSerializeHandler
                };

                // The object info is only a description. The library calls
                // PropertyMetadataInitializer and ConstructorParameterMetadataInitializer later,
                // on demand, rather than at this point.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::DORVIDEX.Live.Contracts.HudForceBuyAssessment>(options, objectInfo);
                // A null NumberHandling leaves number handling for this type to the options rather
                // than fixing it here.
                jsonTypeInfo.NumberHandling = null;
            }

            // Set on both branches, so even a contract taken from a runtime converter is reported
            // as coming from this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Returns one JsonPropertyInfo per public property, in the same order as the constructor
        /// parameters. Every setter throws InvalidOperationException, so after construction the
        /// serializer can only read these properties; JSON values reach the object solely as
        /// constructor arguments.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] HudForceBuyAssessmentPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Fixed at ten slots. Adding a member to the record without growing this array and
            // filling the new slot leaves that member out of the property metadata.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[10];

            // A null JsonPropertyName means no explicit JSON name is attached, so the name comes
            // from PropertyName under the options' naming policy. AttributeProviderFactory looks
            // the property up by this same string and its return type, so renaming Side or
            // changing its type needs both updated here.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.TeamSide> info0 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudForceBuyAssessment),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudForceBuyAssessment)obj).Side,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Side",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudForceBuyAssessment).GetProperty("Side", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::DORVIDEX.Live.Contracts.TeamSide), types: global::System.Type.EmptyTypes, modifiers: null),
            };

            // Converter is null for Side, so the options supply the TeamSide converter. The
            // serialize handler also writes this value through the TeamSide contract.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::DORVIDEX.Live.Contracts.TeamSide>(options, info0);
            // RuleVersion is the only reference-type member and the only one whose nullability is
            // spelled out after creation.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string> info1 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudForceBuyAssessment),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudForceBuyAssessment)obj).RuleVersion,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "RuleVersion",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudForceBuyAssessment).GetProperty("RuleVersion", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(string), types: global::System.Type.EmptyTypes, modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            // Both flags are set to false to mark RuleVersion as non-nullable on read and on
            // write. When the options enforce nullable annotations, a JSON null for this member is
            // rejected instead of being stored.
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            // Classification also has a null Converter, so its contract is resolved through the
            // options. The serialize handler resolves it the same way, through the HudForceBuyKind
            // property further down.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.HudForceBuyKind> info2 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudForceBuyAssessment),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudForceBuyAssessment)obj).Classification,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Classification",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudForceBuyAssessment).GetProperty("Classification", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::DORVIDEX.Live.Contracts.HudForceBuyKind), types: global::System.Type.EmptyTypes, modifiers: null),
            };

            // Slot 2 lines up with constructor Position 2 and with args[2] in the creator
            // delegate.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::DORVIDEX.Live.Contracts.HudForceBuyKind>(options, info2);
            // Evidence is a HudEvidence value. Its shape lives in that type's own contract, which
            // the serialize handler reaches through the HudEvidence property.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.HudEvidence> info3 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudForceBuyAssessment),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudForceBuyAssessment)obj).Evidence,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Evidence",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudForceBuyAssessment).GetProperty("Evidence", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(global::DORVIDEX.Live.Contracts.HudEvidence), types: global::System.Type.EmptyTypes, modifiers: null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::DORVIDEX.Live.Contracts.HudEvidence>(options, info3);
            // Players is a non-nullable int, so it has no null state, unlike the five nullable
            // counters that follow it.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int> info4 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudForceBuyAssessment),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudForceBuyAssessment)obj).Players,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Players",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudForceBuyAssessment).GetProperty("Players", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int), types: global::System.Type.EmptyTypes, modifiers: null),
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info4);
            // FirstObservedMoney is a nullable long. A missing value is kept as null rather than
            // as zero, so zero and unknown stay distinct.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long?> info5 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudForceBuyAssessment),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudForceBuyAssessment)obj).FirstObservedMoney,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FirstObservedMoney",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudForceBuyAssessment).GetProperty("FirstObservedMoney", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(long?), types: global::System.Type.EmptyTypes, modifiers: null),
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long?>(options, info5);
            // LastObservedMoney is set up the same way as FirstObservedMoney, as a nullable long
            // in slot 6.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long?> info6 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudForceBuyAssessment),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudForceBuyAssessment)obj).LastObservedMoney,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "LastObservedMoney",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudForceBuyAssessment).GetProperty("LastObservedMoney", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(long?), types: global::System.Type.EmptyTypes, modifiers: null),
            };

            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long?>(options, info6);
            // ObservedCashDecrease is a nullable long in slot 7, matching args[7] in the creator
            // delegate.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long?> info7 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudForceBuyAssessment),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudForceBuyAssessment)obj).ObservedCashDecrease,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ObservedCashDecrease",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudForceBuyAssessment).GetProperty("ObservedCashDecrease", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(long?), types: global::System.Type.EmptyTypes, modifiers: null),
            };

            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long?>(options, info7);
            // EquipmentValue is a nullable long in slot 8, matching args[8] in the creator
            // delegate.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long?> info8 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudForceBuyAssessment),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudForceBuyAssessment)obj).EquipmentValue,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EquipmentValue",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudForceBuyAssessment).GetProperty("EquipmentValue", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(long?), types: global::System.Type.EmptyTypes, modifiers: null),
            };

            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long?>(options, info8);
            // ObservedBuyers is the only nullable int. It fills the last slot, 9, so all ten
            // entries of the array are set.
            global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?> info9 = new()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudForceBuyAssessment),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudForceBuyAssessment)obj).ObservedBuyers,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ObservedBuyers",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudForceBuyAssessment).GetProperty("ObservedBuyers", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, returnType: typeof(int?), types: global::System.Type.EmptyTypes, modifiers: null),
            };

            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int?>(options, info9);
            // The array is returned in slot order, which matches the order of the constructor
            // parameters.
            return properties;
        }

        /// <summary>
        /// Writes an assessment directly from its properties, which lets the serializer skip
        /// walking the property metadata. It checks no ignore conditions, so all ten members are
        /// always written.
        /// </summary>
        private void HudForceBuyAssessmentSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::DORVIDEX.Live.Contracts.HudForceBuyAssessment value)
        {
            // A null instance becomes a single JSON null token rather than an empty object.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            // Property names come from the PropName_* values, and the order of these calls is the
            // member order in the output. Enum and nested values are delegated to their own
            // contracts through the context's TeamSide, HudForceBuyKind and HudEvidence
            // properties.
            writer.WritePropertyName(PropName_side);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Side, TeamSide);
            // The string is written in one call with its name, so no separate WritePropertyName is
            // needed here.
            writer.WriteString(PropName_ruleVersion, value.RuleVersion);
            writer.WritePropertyName(PropName_classification);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Classification, HudForceBuyKind);
            writer.WritePropertyName(PropName_evidence);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Evidence, HudEvidence);
            // Players is written as a plain JSON number. Being a non-nullable int, it can never
            // produce null.
            writer.WriteNumber(PropName_players, value.Players);
            writer.WritePropertyName(PropName_firstObservedMoney);
            // Routing through the NullableInt64 contract writes a JSON null when the value is
            // absent. For example, FirstObservedMoney = null gives a null member, while 0 gives
            // the number 0.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.FirstObservedMoney, NullableInt64);
            writer.WritePropertyName(PropName_lastObservedMoney);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.LastObservedMoney, NullableInt64);
            writer.WritePropertyName(PropName_observedCashDecrease);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ObservedCashDecrease, NullableInt64);
            writer.WritePropertyName(PropName_equipmentValue);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.EquipmentValue, NullableInt64);
            writer.WritePropertyName(PropName_observedBuyers);
            // ObservedBuyers uses the NullableInt32 contract, so an absent count is written as
            // null and not omitted.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ObservedBuyers, NullableInt32);
            // Closes the object opened by WriteStartObject. Any early return after that call would
            // leave the writer with an unclosed object.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes the ten constructor parameters for deserialization. Each Name matches a
        /// PropertyName, which binds an incoming JSON member to its argument. Position gives the
        /// args index the creator delegate reads.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] HudForceBuyAssessmentCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // HasDefaultValue is false on every entry, so no parameter carries a default from
                // the constructor signature.
                Name = "Side",
                ParameterType = typeof(global::DORVIDEX.Live.Contracts.TeamSide),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // RuleVersion is marked IsNullable false, matching the non-nullable flags set on
                // its property info. The default(string) here is recorded alongside
                // HasDefaultValue false.
                Name = "RuleVersion",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = default(string),
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // Classification keeps Position 2, the same slot used by args[2] and
                // properties[2].
                Name = "Classification",
                ParameterType = typeof(global::DORVIDEX.Live.Contracts.HudForceBuyKind),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "Evidence",
                ParameterType = typeof(global::DORVIDEX.Live.Contracts.HudEvidence),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // Players is a non-nullable int at Position 4, read back from args[4].
                Name = "Players",
                ParameterType = typeof(int),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // This entry and the four after it are the only ones marked IsNullable true,
                // covering the long? and int? parameters. Their DefaultValue is the null of the
                // matching nullable type.
                Name = "FirstObservedMoney",
                ParameterType = typeof(long?),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = default(long?),
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "LastObservedMoney",
                ParameterType = typeof(long?),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = default(long?),
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "ObservedCashDecrease",
                ParameterType = typeof(long?),
                Position = 7,
                HasDefaultValue = false,
                DefaultValue = default(long?),
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                Name = "EquipmentValue",
                ParameterType = typeof(long?),
                Position = 8,
                HasDefaultValue = false,
                DefaultValue = default(long?),
                IsNullable = true,
            },
            new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues
            {
                // ObservedBuyers at Position 9 is the last entry, matching the final int? in the
                // constructor Type[] list.
                Name = "ObservedBuyers",
                ParameterType = typeof(int?),
                Position = 9,
                HasDefaultValue = false,
                DefaultValue = default(int?),
                IsNullable = true,
            },
        };

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudForceBuyKind> HudForceBuyKind => _HudForceBuyKind ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudForceBuyKind>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.HudForceBuyKind));
        /// <summary>
        /// Builds a value contract for the HudForceBuyKind enum. JSON for it is produced by a
        /// single converter instead of by per-property metadata.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudForceBuyKind> Create_HudForceBuyKind(global::System.Text.Json.JsonSerializerOptions options)
        {
            // As with the assessment, a converter registered on the options at runtime takes
            // precedence over the HudEnumConverter set below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.HudForceBuyKind>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudForceBuyKind> jsonTypeInfo))
            {
                // A new HudEnumConverter<HudForceBuyKind> is passed through ExpandConverter
                // together with the options, with writeNull set to true. The result becomes the
                // converter behind the value info.
                var converter = ExpandConverter(typeof(global::DORVIDEX.Live.Contracts.HudForceBuyKind), new global::DORVIDEX.Live.Contracts.HudEnumConverter<global::DORVIDEX.Live.Contracts.HudForceBuyKind>(), options, writeNull: true);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::DORVIDEX.Live.Contracts.HudForceBuyKind>(options, converter);
            }

            // OriginatingResolver is assigned on both paths, the same way as in
            // Create_HudForceBuyAssessment.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// On first access, the HudGameV3 contract is resolved through Options.GetTypeInfo and
        /// stored in _HudGameV3. Later reads return the stored instance without resolving it again.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudGameV3> HudGameV3 => _HudGameV3 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudGameV3>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.HudGameV3));
    }
}
#pragma warning restore CS0162 // Unreachable code
#pragma warning restore CS0219 // Variable assigned but never used
#pragma warning restore CS8507 // Warns about redundant nested nullable reference type modifiers, which are emitted by the C# 9 source generator.
