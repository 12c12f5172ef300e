/*
 * Supplies System.Text.Json metadata for the HUD combat contracts: an enum handled by
 * HudEnumConverter, a hit record of three ints, and a kill record of six nullable booleans. Each
 * public property asks Options.GetTypeInfo for a type's metadata the first time it is read and
 * keeps the result in a backing field. The private Create_ methods build that metadata, but first
 * defer to any converter registered on the options at runtime. For the two records, property
 * getters serve writing and constructor parameter descriptions serve reading, because the
 * properties cannot be set after construction. The SerializeHandler methods give a direct write
 * path that emits each member in a fixed order.
 */
namespace DORVIDEX.Hud.Sdk {
    public partial class HudSdkJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds metadata for the enum as a single JSON value with no property list, so one
        /// converter reads and writes the whole value.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudCombatEventKind> Create_HudCombatEventKind(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A converter registered on the options at runtime for this type takes precedence;
            // HudEnumConverter is used only when no such converter is found.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.HudCombatEventKind>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudCombatEventKind> jsonTypeInfo))
            {
                // ExpandConverter turns a factory converter into the type-specific converter it
                // creates. With the final argument true, a converter that cannot convert
                // HudCombatEventKind is rejected here, when the metadata is created, rather than
                // later.
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(typeof(global::DORVIDEX.Live.Contracts.HudCombatEventKind), new global::DORVIDEX.Live.Contracts.HudEnumConverter<global::DORVIDEX.Live.Contracts.HudCombatEventKind>(), options, true);
                // CreateValueInfo wraps the converter as metadata for a plain value, so no
                // per-member handling applies to this type.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::DORVIDEX.Live.Contracts.HudCombatEventKind>(options, converter);
            }
            // This is set on both branches, including the runtime-converter one, so the returned
            // metadata always records this context as the resolver it came from.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// The first access asks Options.GetTypeInfo, which goes through the options' resolver, and
        /// stores the cast result in _HudCombatHit; later accesses return the stored instance. The
        /// cast succeeds only if the resolver returns metadata for exactly HudCombatHit.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudCombatHit> HudCombatHit => _HudCombatHit ?? (_HudCombatHit = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudCombatHit>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.HudCombatHit)));
        /// <summary>
        /// Describes HudCombatHit as an object built through its three-int constructor, written
        /// either through per-property getters or through the direct SerializeHandler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudCombatHit> Create_HudCombatHit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // As with the enum, a converter registered at runtime replaces all of the object
            // metadata below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.HudCombatHit>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudCombatHit> jsonTypeInfo))
            {
                // ObjectCreator is null because the type is never created without arguments. On
                // read, the serializer collects the three constructor arguments into an object
                // array ordered by the Position values in HudCombatHitCtorParamInit, and the
                // lambda casts args[0], args[1] and args[2] to int in that order. The attribute
                // lookup asks for a constructor taking exactly (int, int, int), so a changed
                // signature makes it find nothing.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.HudCombatHit> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static (object[] args) => new global::DORVIDEX.Live.Contracts.HudCombatHit((int)args[0], (int)args[1], (int)args[2]),
                    PropertyMetadataInitializer = _ => HudCombatHitPropInit(options),
                    ConstructorParameterMetadataInitializer = HudCombatHitCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudCombatHit).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, types: [typeof(int), typeof(int), typeof(int)], modifiers: null),
                    SerializeHandler = HudCombatHitSerializeHandler
                };
                // CreateObjectInfo combines the creator, the property and parameter initializers
                // and the serialize handler into one JsonTypeInfo; the initializers are handed
                // over as delegates rather than run here.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // Null means there is no type-level number-handling override, so the options'
                // NumberHandling setting applies to the int members.
                jsonTypeInfo.NumberHandling = null;
            }
            // As in the enum case, this context is recorded as the origin whichever branch
            // produced the metadata.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Returns one JsonPropertyInfo per HudCombatHit property, in the order HealthDamage,
        /// ArmorDamage, HitGroup. The array size of 3 must match the number of slots filled below,
        /// or a null slot is left in the result.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] HudCombatHitPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[3];

            // The getter casts the boxed object back to HudCombatHit and reads the value. The
            // setter throws because the property can only be set during construction, so reading
            // JSON goes through the constructor parameters and not through these setters.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                // With Converter and NumberHandling both null, the int gets the options' default
                // handling. With JsonPropertyName null, the JSON name comes from PropertyName
                // after any naming policy set on the options.
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudCombatHit),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudCombatHit)obj).HealthDamage,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HealthDamage",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudCombatHit).GetProperty("HealthDamage", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Turns the description into a JsonPropertyInfo tied to these options and stores it at
            // index 0.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info0);

            // ArmorDamage is described the same way as HealthDamage and differs only in its
            // getter, its name and its reflected property lookup.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudCombatHit),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudCombatHit)obj).ArmorDamage,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ArmorDamage",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudCombatHit).GetProperty("ArmorDamage", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info1);

            // HitGroup is also written and read as a plain int; no mapping of its values takes
            // place in this metadata.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudCombatHit),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudCombatHit)obj).HitGroup,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "HitGroup",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudCombatHit).GetProperty("HitGroup", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(int), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info2);

            return properties;
        }

        /// <summary>
        /// Gives a direct write path for HudCombatHit that emits a fixed object of three numbers
        /// instead of walking the property metadata. It must stay in step with
        /// HudCombatHitPropInit, because a property added there but not here would be missing from
        /// output written by this handler.
        /// </summary>
        private void HudCombatHitSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::DORVIDEX.Live.Contracts.HudCombatHit value)
        {
            // A null reference is written as a JSON null instead of an object.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // For HealthDamage 25, ArmorDamage 5 and HitGroup 1, this produces an object with the
            // numbers 25, 5 and 1 in that order, under the names held in PropName_healthDamage,
            // PropName_armorDamage and PropName_hitGroup.
            writer.WriteStartObject();
            // WriteNumber writes the int straight to the writer without consulting any converter
            // on the options.
            writer.WriteNumber(PropName_healthDamage, value.HealthDamage);
            writer.WriteNumber(PropName_armorDamage, value.ArmorDamage);
            writer.WriteNumber(PropName_hitGroup, value.HitGroup);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes the three constructor parameters used for reading. Position fixes each value's
        /// slot in the args array that the creator lambda indexes, and Name is what incoming JSON
        /// member names are matched against. With default options, a missing member leaves its slot
        /// at 0, and a JSON null cannot be read into one of these non-nullable ints.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] HudCombatHitCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                // Whether JSON member names must match these names in case depends on the options'
                // PropertyNameCaseInsensitive setting.
                Name = "HealthDamage",
                ParameterType = typeof(int),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "ArmorDamage",
                ParameterType = typeof(int),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
            new()
            {
                Name = "HitGroup",
                ParameterType = typeof(int),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false
            },
        };
        /// <summary>
        /// Reads and caches metadata for HudCombatKill in the same way as HudCombatHit, storing it
        /// in _HudCombatKill after the first access.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudCombatKill> HudCombatKill => _HudCombatKill ?? (_HudCombatKill = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudCombatKill>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.HudCombatKill)));
        /// <summary>
        /// Describes HudCombatKill as six optional flags, built through a six-parameter constructor
        /// whose arguments are all bool?.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudCombatKill> Create_HudCombatKill(global::System.Text.Json.JsonSerializerOptions options)
        {
            // A converter registered at runtime for HudCombatKill again bypasses everything built
            // in the block below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.HudCombatKill>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudCombatKill> jsonTypeInfo))
            {
                // The creator casts each args entry to bool?. A null slot, whether from a missing
                // JSON member or an explicit null, unboxes to a null bool? instead of failing, so
                // any flag can be absent. The argument order follows the Position values in
                // HudCombatKillCtorParamInit.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.HudCombatKill> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static (object[] args) => new global::DORVIDEX.Live.Contracts.HudCombatKill((bool?)args[0], (bool?)args[1], (bool?)args[2], (bool?)args[3], (bool?)args[4], (bool?)args[5]),
                    PropertyMetadataInitializer = _ => HudCombatKillPropInit(options),
                    ConstructorParameterMetadataInitializer = HudCombatKillCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudCombatKill).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, types: [typeof(bool?), typeof(bool?), typeof(bool?), typeof(bool?), typeof(bool?), typeof(bool?)], modifiers: null),
                    SerializeHandler = HudCombatKillSerializeHandler
                };
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // There is no type-level number-handling override here, and none of the six
                // members is numeric.
                jsonTypeInfo.NumberHandling = null;
            }
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds property metadata for the six flags in constructor order: Headshot, FlashAssist,
        /// Wallbang, AttackerBlind, ThroughSmoke, NoScope. The entries differ only in getter, name
        /// and the reflected property lookup, which asks for a bool? return type.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] HudCombatKillPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // There are six slots, one per flag, and each is filled below before the array is
            // returned.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[6];

            // The getter returns the stored bool? unchanged, so a null flag stays null on write.
            // IgnoreCondition null leaves it to the options whether null members are dropped when
            // writing through this metadata.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudCombatKill),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudCombatKill)obj).Headshot,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Headshot",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudCombatKill).GetProperty("Headshot", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(bool?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool?>(options, info0);

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudCombatKill),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudCombatKill)obj).FlashAssist,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "FlashAssist",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudCombatKill).GetProperty("FlashAssist", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(bool?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool?>(options, info1);

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudCombatKill),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudCombatKill)obj).Wallbang,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Wallbang",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudCombatKill).GetProperty("Wallbang", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(bool?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool?>(options, info2);

            // AttackerBlind, ThroughSmoke and NoScope follow the same pattern. The serializer
            // pairs these members with constructor parameters by name, so keeping both lists in
            // one order is for readability, not correctness.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudCombatKill),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudCombatKill)obj).AttackerBlind,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "AttackerBlind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudCombatKill).GetProperty("AttackerBlind", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(bool?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool?>(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudCombatKill),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudCombatKill)obj).ThroughSmoke,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "ThroughSmoke",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudCombatKill).GetProperty("ThroughSmoke", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(bool?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool?>(options, info4);

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<bool?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudCombatKill),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudCombatKill)obj).NoScope,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "NoScope",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudCombatKill).GetProperty("NoScope", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.NonPublic, binder: null, returnType: typeof(bool?), types: global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<bool?>(options, info5);

            return properties;
        }

        /// <summary>
        /// Gives a direct write path for HudCombatKill. Unlike the int handler, each flag goes
        /// through JsonSerializer.Serialize with the NullableBoolean metadata, because the value
        /// may be absent. Every member name is always written, followed by true, false or null.
        /// </summary>
        private void HudCombatKillSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::DORVIDEX.Live.Contracts.HudCombatKill value)
        {
            // A null kill record becomes JSON null, as in the hit handler.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            // For Headshot true, Wallbang false and the other four null, the output is an object
            // of six members in this order, where the first is true, the third is false and the
            // other four are null; no member is skipped.
            writer.WriteStartObject();
            // WritePropertyName must come right before each value, because the Serialize call that
            // follows writes only the value.
            writer.WritePropertyName(PropName_headshot);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Headshot, NullableBoolean);
            writer.WritePropertyName(PropName_flashAssist);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.FlashAssist, NullableBoolean);
            writer.WritePropertyName(PropName_wallbang);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.Wallbang, NullableBoolean);
            writer.WritePropertyName(PropName_attackerBlind);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.AttackerBlind, NullableBoolean);
            writer.WritePropertyName(PropName_throughSmoke);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.ThroughSmoke, NullableBoolean);
            writer.WritePropertyName(PropName_noScope);
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.NoScope, NullableBoolean);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Constructor parameter descriptions used for reading. Positions 0 to 5 line up with the
        /// casts in the creator lambda. IsNullable true lets a JSON null be read for any flag, and
        /// it reaches the constructor as a null bool?. HasDefaultValue false means a missing member
        /// falls back to the type's default, which for bool? is also null.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] HudCombatKillCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Headshot",
                ParameterType = typeof(bool?),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new()
            {
                Name = "FlashAssist",
                ParameterType = typeof(bool?),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new()
            {
                Name = "Wallbang",
                ParameterType = typeof(bool?),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new()
            {
                Name = "AttackerBlind",
                ParameterType = typeof(bool?),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new()
            {
                Name = "ThroughSmoke",
                ParameterType = typeof(bool?),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
            new()
            {
                Name = "NoScope",
                ParameterType = typeof(bool?),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true
            },
        };
        /// <summary>
        /// Reads and caches metadata for HudCombatPlayer in the same way as the two records above,
        /// storing it in _HudCombatPlayer after the first access; the cast requires the resolver to
        /// return metadata for exactly that type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudCombatPlayer> HudCombatPlayer => _HudCombatPlayer ?? (_HudCombatPlayer = (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudCombatPlayer>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.HudCombatPlayer)));
    }
}
