/*
 * Supplies System.Text.Json metadata for the HudSdkJson serializer context, covering
 * HudAnalyzedTeam, HudBuyClass and HudCarriedWeapon. HudAnalyzedTeamPropInit describes nine
 * read-only properties, and HudAnalyzedTeamCtorParamInit describes the matching constructor
 * parameters. Because every property setter throws, reading JSON into a team has to go through
 * that constructor. HudAnalyzedTeamSerializeHandler writes a team straight to a Utf8JsonWriter and
 * hands enum and nullable members to the context's other type infos. Each Create_ method first
 * uses any converter registered on the options, otherwise builds its own metadata, and in both
 * cases marks this context as the originating resolver. The public properties resolve that
 * metadata once through Options and cache it.
 */
#pragma warning disable CS8618, CS9113 // Non-nullable field is uninitialized. Consider declaring as nullable.

namespace DORVIDEX.Hud.Sdk
{
    using global::System;
    using global::System.Runtime.CompilerServices;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;
    using global::DORVIDEX.Live.Contracts;

    public partial class HudSdkJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds the property list the serializer uses for HudAnalyzedTeam. Each entry has a typed
        /// getter, a setter that always throws, and a lazy reflection hook for attributes. The
        /// array order (Side, TeamId, BuyPlayers, Money, EquipmentValue, BuyClass, EndPlayers,
        /// Survivors, SavedEquipmentValue) matches the constructor Position values in
        /// HudAnalyzedTeamCtorParamInit, so index 3 is Money in both places.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] HudAnalyzedTeamPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The size of 9 must equal the number of info blocks below. Adding a property to
            // HudAnalyzedTeam means growing this array and filling the new slot, or the serializer
            // sees a null entry.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[9];
            // The generic argument fixes the property's CLR type. It must match both the Getter's
            // return type and the type passed to GetProperty in AttributeProviderFactory.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.TeamSide>()
            {
                // IsProperty and IsPublic mark a public property rather than a field. No
                // converter, ignore condition or number handling override is set, so options-level
                // behaviour applies.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudAnalyzedTeam),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudAnalyzedTeam)obj).Side,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Side",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudAnalyzedTeam).GetProperty("Side", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::DORVIDEX.Live.Contracts.TeamSide), global::System.Array.Empty<global::System.Type>(), null),
            };
            // CreatePropertyInfo binds the description to these options, which is how later
            // converter and naming choices get resolved for this property.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::DORVIDEX.Live.Contracts.TeamSide>(options, info0);
            // TeamId is a string, so it can be null. The constructor metadata below marks it
            // IsNullable = true to match.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudAnalyzedTeam),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudAnalyzedTeam)obj).TeamId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "TeamId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudAnalyzedTeam).GetProperty("TeamId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            // BuyPlayers is a non-nullable int. The serialize handler writes it as a raw number,
            // not through a type info.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudAnalyzedTeam),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudAnalyzedTeam)obj).BuyPlayers,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "BuyPlayers",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudAnalyzedTeam).GetProperty("BuyPlayers", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info2);
            // Money is long?, so a missing value comes out as JSON null rather than 0.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudAnalyzedTeam),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudAnalyzedTeam)obj).Money,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Money",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudAnalyzedTeam).GetProperty("Money", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(long?), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long?>(options, info3);
            // EquipmentValue has the same long? shape as Money and is serialized through the same
            // NullableInt64 metadata.
            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudAnalyzedTeam),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudAnalyzedTeam)obj).EquipmentValue,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "EquipmentValue",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudAnalyzedTeam).GetProperty("EquipmentValue", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(long?), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long?>(options, info4);
            // BuyClass is the enum whose type info Create_HudBuyClass builds further down around
            // HudEnumConverter.
            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.HudBuyClass>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudAnalyzedTeam),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudAnalyzedTeam)obj).BuyClass,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "BuyClass",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudAnalyzedTeam).GetProperty("BuyClass", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::DORVIDEX.Live.Contracts.HudBuyClass), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::DORVIDEX.Live.Contracts.HudBuyClass>(options, info5);
            // EndPlayers is the second non-nullable int, written directly by the handler like
            // BuyPlayers.
            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudAnalyzedTeam),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudAnalyzedTeam)obj).EndPlayers,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "EndPlayers",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudAnalyzedTeam).GetProperty("EndPlayers", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info6);
            // Survivors is int?, the only Int32 nullable here. The handler routes it through
            // NullableInt32 rather than NullableInt64.
            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudAnalyzedTeam),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudAnalyzedTeam)obj).Survivors,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "Survivors",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudAnalyzedTeam).GetProperty("Survivors", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(int?), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int?>(options, info7);
            // SavedEquipmentValue is the last slot and uses index 8, the highest valid index for
            // an array of nine.
            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<long?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudAnalyzedTeam),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudAnalyzedTeam)obj).SavedEquipmentValue,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default,
                PropertyName = "SavedEquipmentValue",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudAnalyzedTeam).GetProperty("SavedEquipmentValue", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(long?), global::System.Array.Empty<global::System.Type>(), null),
            };
            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<long?>(options, info8);
            // The caller receives the filled array. Every slot from 0 to 8 has been assigned by
            // this point.
            return properties;
        }

        /// <summary>
        /// Writes a HudAnalyzedTeam as one JSON object in a fixed key order, without going through
        /// the property array above. Keys come from the PropName_ fields. Enum and nullable values
        /// are delegated to their own type infos, so any converter behaviour attached to those type
        /// infos applies.
        /// </summary>
        private void HudAnalyzedTeamSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::DORVIDEX.Live.Contracts.HudAnalyzedTeam value)
        {
            // A null team becomes a bare JSON null instead of an object, so the handler never
            // dereferences value.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // Every key is written on every call, including nullable ones. For example, a team
            // with Money = null and Survivors = 5 yields a Money key holding null and a Survivors
            // key holding 5.
            writer.WriteStartObject();
            // Side is written as a name followed by a separate value call, because its text comes
            // from the TeamSide type info rather than from the writer.
            writer.WritePropertyName(PropName_side);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Side, TeamSide);
            // WriteString with a null string writes a JSON null for TeamId rather than failing.
            writer.WriteString(PropName_teamId, value.TeamId);
            // BuyPlayers and EndPlayers are plain ints, so they are written inline as numbers.
            writer.WriteNumber(PropName_buyPlayers, value.BuyPlayers);
            writer.WritePropertyName(PropName_money);
            // Serializing a long? through NullableInt64 writes the number when it has a value and
            // null when it does not. The same applies to EquipmentValue and SavedEquipmentValue
            // below.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Money, NullableInt64);
            writer.WritePropertyName(PropName_equipmentValue);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.EquipmentValue, NullableInt64);
            writer.WritePropertyName(PropName_buyClass);
            // BuyClass goes through the HudBuyClass type info, so its output is whatever the
            // converter picked in Create_HudBuyClass produces.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.BuyClass, HudBuyClass);
            writer.WriteNumber(PropName_endPlayers, value.EndPlayers);
            writer.WritePropertyName(PropName_survivors);
            // Survivors uses the Int32 nullable metadata to match its int? type. Passing the Int64
            // metadata here would not compile against the typed overload.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Survivors, NullableInt32);
            writer.WritePropertyName(PropName_savedEquipmentValue);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.SavedEquipmentValue, NullableInt64);
            // Closing the object here keeps the writer balanced. The early return for null never
            // opened an object, so it needs no matching end.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes the nine HudAnalyzedTeam constructor parameters in order. Names match the
        /// property names above so JSON values can be paired with arguments. None has a default
        /// value, and IsNullable is true only for the string and Nullable&lt;T&gt; parameters.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] HudAnalyzedTeamCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // Position 0 is the first constructor argument. Positions must stay contiguous and
                // in the same order as the constructor signature, or arguments would be handed to
                // the wrong parameters.
                Name = "Side",
                ParameterType = typeof(global::DORVIDEX.Live.Contracts.TeamSide),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "TeamId",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "BuyPlayers",
                ParameterType = typeof(int),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Money",
                ParameterType = typeof(long?),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "EquipmentValue",
                ParameterType = typeof(long?),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "BuyClass",
                ParameterType = typeof(global::DORVIDEX.Live.Contracts.HudBuyClass),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "EndPlayers",
                ParameterType = typeof(int),
                Position = 6,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Survivors",
                ParameterType = typeof(int?),
                Position = 7,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "SavedEquipmentValue",
                ParameterType = typeof(long?),
                Position = 8,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
        };

        /// <summary>
        /// On first access, asks Options for HudBuyClass metadata, casts it to the typed form and
        /// stores it in _HudBuyClass. Later reads return the stored instance without resolving
        /// again.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudBuyClass> HudBuyClass => _HudBuyClass ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudBuyClass>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.HudBuyClass));

        /// <summary>
        /// Builds the metadata for the HudBuyClass enum as a single JSON value rather than an
        /// object with properties.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudBuyClass> Create_HudBuyClass(global::System.Text.Json.JsonSerializerOptions options)
        {
            // If the options already provide a converter for HudBuyClass at runtime, that type
            // info is used as is and the enum converter below is not built.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.HudBuyClass>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudBuyClass> jsonTypeInfo))
            {
                // Otherwise a new HudEnumConverter for HudBuyClass is created and passed through
                // ExpandConverter with the options, and the result is the converter actually used.
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::DORVIDEX.Live.Contracts.HudBuyClass), new global::DORVIDEX.Live.Contracts.HudEnumConverter<global::DORVIDEX.Live.Contracts.HudBuyClass>(), options, true);
                // CreateValueInfo wraps the converter as value-style metadata, so reading and
                // writing HudBuyClass go entirely through that converter.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::DORVIDEX.Live.Contracts.HudBuyClass>(options, converter);
            }

            // Both paths stamp this context as the resolver that produced the metadata before it
            // is returned.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Lazily resolves and caches HudCarriedWeapon metadata in _HudCarriedWeapon, in the same
        /// way as HudBuyClass above.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudCarriedWeapon> HudCarriedWeapon => _HudCarriedWeapon ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudCarriedWeapon>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.HudCarriedWeapon));

        /// <summary>
        /// Builds object metadata for HudCarriedWeapon. Instances are created only through its
        /// four-argument constructor (string, string, int, HudEvidence), and property and parameter
        /// details come from the HudCarriedWeapon initializers.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudCarriedWeapon> Create_HudCarriedWeapon(global::System.Text.Json.JsonSerializerOptions options)
        {
            // As with HudBuyClass, a runtime converter registered on the options takes precedence
            // over the object metadata built below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.HudCarriedWeapon>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudCarriedWeapon> jsonTypeInfo))
            {
                // The object description is assembled only when no runtime converter exists, so
                // none of these delegates are created otherwise.
                var objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.HudCarriedWeapon>
                {
                    // ObjectCreator is null, so there is no parameterless path. The creator on the
                    // next line unpacks args[0] to args[3] by position into the constructor, so
                    // those indices must match the constructor parameter positions.
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::DORVIDEX.Live.Contracts.HudCarriedWeapon((string)args[0], (string)args[1], (int)args[2], (global::DORVIDEX.Live.Contracts.HudEvidence)args[3]),
                    PropertyMetadataInitializer = _ => HudCarriedWeaponPropInit(options),
                    ConstructorParameterMetadataInitializer = HudCarriedWeaponCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudCarriedWeapon).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new[]{typeof(string), typeof(string), typeof(int), typeof(global::DORVIDEX.Live.Contracts.HudEvidence)}, null),
                    SerializeHandler = HudCarriedWeaponSerializeHandler
                };

                // CreateObjectInfo combines the creator, the lazily run property and parameter
                // initializers and the fast-path serialize handler into one type info.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::DORVIDEX.Live.Contracts.HudCarriedWeapon>(options, objectInfo);
                // A null NumberHandling puts no type-level override on HudCarriedWeapon, so number
                // handling falls back to the setting on the options.
                jsonTypeInfo.NumberHandling = null;
            }

            // The resolver is stamped here on both the converter path and the object path,
            // matching Create_HudBuyClass.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
