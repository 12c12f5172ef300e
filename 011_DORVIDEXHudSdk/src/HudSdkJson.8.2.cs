/*
 * Describes three contract types, PlayerState, ProviderState and RadarPlayer, to System.Text.Json
 * as fixed metadata instead of runtime reflection. Each public type-info property caches on first
 * use what Options.GetTypeInfo returns, and that lookup reaches the matching Create_ method. The
 * Create_ method joins a property initializer, a constructor-parameter table and a serialize
 * handler. The serialize handlers write straight to a Utf8JsonWriter in a fixed property order.
 * They share the PropName_ names and the Nullable* type infos, and hand nested objects to the
 * other types' handlers. Constructor tables and creator lambdas must agree on parameter positions,
 * because deserialization fills an args array by position and the creator casts each slot by
 * index.
 */
#nullable enable annotations
#nullable disable warnings
#pragma warning disable CS0612, CS0618

namespace DORVIDEX.Hud.Sdk
{
    using global::System;
    using global::System.Buffers;
    using global::System.Collections.Generic;
    using global::System.Collections.Immutable;
    using global::System.Diagnostics;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Reflection;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Metadata;

    public partial class HudSdkJson : JsonSerializerContext, IJsonTypeInfoResolver
    {
        /// <summary>
        /// Writes a PlayerState as one JSON object with every property present, even when its value
        /// is null. Plain string properties go through WriteString. Nullable value properties go
        /// through JsonSerializer.Serialize with a nullable type info, so an empty value becomes a
        /// JSON null and a set one becomes a number or boolean. Nested contract objects are passed
        /// to their own serialize handlers, so all nesting stays on this same writer.
        /// </summary>
        private void PlayerStateSerializeHandler(Utf8JsonWriter writer, global::DORVIDEX.Live.Contracts.PlayerState value)
        {
            // A null PlayerState is written as the single token null, not an empty object. The
            // early return keeps the start and end object calls from running.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }
            // Must be balanced by the WriteEndObject at the end. A skipped end would leave the
            // writer expecting more properties and produce unterminated JSON.
            writer.WriteStartObject();
            // WriteString with a null string writes the literal null, so a missing SteamId still
            // appears as a key.
            writer.WriteString(PropName_steamId, value.SteamId);
            writer.WriteString(PropName_name, value.Name);
            // JsonSerializer.Serialize below writes only a value, so the property name has to be
            // written first. Without it the writer rejects a bare value inside an object.
            writer.WritePropertyName(PropName_side);
            JsonSerializer.Serialize(writer, value.Side, NullableTeamSide);
            writer.WritePropertyName(PropName_activity);
            JsonSerializer.Serialize(writer, value.Activity, NullablePlayerActivity);
            writer.WritePropertyName(PropName_health);
            JsonSerializer.Serialize(writer, value.Health, NullableInt32);
            writer.WritePropertyName(PropName_activeWeapon);
            // The nested weapon object is written by calling its handler directly with the same
            // writer. That handler owns the null case for ActiveWeapon.
            WeaponStateSerializeHandler(writer, value.ActiveWeapon);
            writer.WritePropertyName(PropName_isAlive);
            JsonSerializer.Serialize(writer, value.IsAlive, NullableBoolean);
            // Clan, like the other string properties, needs no type info because the writer
            // handles strings and nulls itself.
            writer.WriteString(PropName_clan, value.Clan);
            writer.WritePropertyName(PropName_xpOverloadLevel);
            JsonSerializer.Serialize(writer, value.XpOverloadLevel, NullableInt32);
            writer.WriteString(PropName_spectationTargetSteamId, value.SpectationTargetSteamId);
            writer.WritePropertyName(PropName_observerSlot);
            JsonSerializer.Serialize(writer, value.ObserverSlot, NullableInt32);
            writer.WritePropertyName(PropName_armor);
            JsonSerializer.Serialize(writer, value.Armor, NullableInt32);
            writer.WritePropertyName(PropName_helmet);
            JsonSerializer.Serialize(writer, value.Helmet, NullableBoolean);
            writer.WritePropertyName(PropName_defuseKit);
            JsonSerializer.Serialize(writer, value.DefuseKit, NullableBoolean);
            writer.WritePropertyName(PropName_money);
            JsonSerializer.Serialize(writer, value.Money, NullableInt32);
            writer.WritePropertyName(PropName_equipmentValue);
            JsonSerializer.Serialize(writer, value.EquipmentValue, NullableInt32);
            writer.WritePropertyName(PropName_flashed);
            JsonSerializer.Serialize(writer, value.Flashed, NullableInt32);
            writer.WritePropertyName(PropName_smoked);
            JsonSerializer.Serialize(writer, value.Smoked, NullableInt32);
            writer.WritePropertyName(PropName_burning);
            JsonSerializer.Serialize(writer, value.Burning, NullableInt32);
            writer.WritePropertyName(PropName_roundKills);
            JsonSerializer.Serialize(writer, value.RoundKills, NullableInt32);
            writer.WritePropertyName(PropName_roundHeadshotKills);
            JsonSerializer.Serialize(writer, value.RoundHeadshotKills, NullableInt32);
            writer.WritePropertyName(PropName_roundDamage);
            JsonSerializer.Serialize(writer, value.RoundDamage, NullableInt32);
            writer.WritePropertyName(PropName_position);
            // Position and Forward both use the Vector3State handler, so both vectors serialize
            // with the same shape.
            Vector3StateSerializeHandler(writer, value.Position);
            writer.WritePropertyName(PropName_forward);
            Vector3StateSerializeHandler(writer, value.Forward);
            writer.WritePropertyName(PropName_stats);
            MatchStatsSerializeHandler(writer, value.Stats);
            writer.WritePropertyName(PropName_recordedStats);
            RecordedPlayerStatsSerializeHandler(writer, value.RecordedStats);
            writer.WritePropertyName(PropName_weapons);
            // Weapons is a nullable ImmutableArray. When it has no value the type info writes
            // null; otherwise it writes a JSON array of weapon objects.
            JsonSerializer.Serialize(writer, value.Weapons, NullableImmutableArrayWeaponState);
            writer.WriteEndObject();
        }

        /// <summary>
        /// Lists the 25 constructor-parameter slots used when a PlayerState is read from JSON.
        /// Positions run from 0 to 24 with no gaps. Slots 0 to 4 (SteamId, Name, Side, Activity,
        /// Health) are real constructor parameters without defaults. Slots 5 to 24 are marked
        /// IsMemberInitializer, so their values are applied as init-only property assignments after
        /// the constructor call and are not passed to it. Every slot is nullable, so a JSON null is
        /// accepted for each one.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] PlayerStateCtorParamInit()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new()
                {
                    // Name is the member name the library uses to match an incoming JSON property
                    // to this slot. Position is the index into the argument array the creator
                    // reads.
                    Name = "SteamId",
                    ParameterType = typeof(string),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "Name",
                    ParameterType = typeof(string),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "Side",
                    ParameterType = typeof(global::DORVIDEX.Live.Contracts.TeamSide?),
                    Position = 2,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "Activity",
                    ParameterType = typeof(global::DORVIDEX.Live.Contracts.PlayerActivity?),
                    Position = 3,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "Health",
                    ParameterType = typeof(int?),
                    Position = 4,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "Clan",
                    ParameterType = typeof(string),
                    Position = 5,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = "XpOverloadLevel",
                    ParameterType = typeof(int?),
                    Position = 6,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = "SpectationTargetSteamId",
                    ParameterType = typeof(string),
                    Position = 7,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = "ObserverSlot",
                    ParameterType = typeof(int?),
                    Position = 8,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = "Armor",
                    ParameterType = typeof(int?),
                    Position = 9,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = "Helmet",
                    ParameterType = typeof(bool?),
                    Position = 10,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = "DefuseKit",
                    ParameterType = typeof(bool?),
                    Position = 11,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = "Money",
                    ParameterType = typeof(int?),
                    Position = 12,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = "EquipmentValue",
                    ParameterType = typeof(int?),
                    Position = 13,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = "Flashed",
                    ParameterType = typeof(int?),
                    Position = 14,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = "Smoked",
                    ParameterType = typeof(int?),
                    Position = 15,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = "Burning",
                    ParameterType = typeof(int?),
                    Position = 16,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = "RoundKills",
                    ParameterType = typeof(int?),
                    Position = 17,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = "RoundHeadshotKills",
                    ParameterType = typeof(int?),
                    Position = 18,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = "RoundDamage",
                    ParameterType = typeof(int?),
                    Position = 19,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = "Position",
                    ParameterType = typeof(global::DORVIDEX.Live.Contracts.Vector3State),
                    Position = 20,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = "Forward",
                    ParameterType = typeof(global::DORVIDEX.Live.Contracts.Vector3State),
                    Position = 21,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = "Stats",
                    ParameterType = typeof(global::DORVIDEX.Live.Contracts.MatchStats),
                    Position = 22,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = "RecordedStats",
                    ParameterType = typeof(global::DORVIDEX.Live.Contracts.RecordedPlayerStats),
                    Position = 23,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
                new()
                {
                    Name = "Weapons",
                    ParameterType = typeof(ImmutableArray<global::DORVIDEX.Live.Contracts.WeaponState>?),
                    Position = 24,
                    IsNullable = true,
                    IsMemberInitializer = true,
                },
            };
        }

        /// <summary>
        /// Returns the cached PlayerState-style metadata for ProviderState. The first access
        /// resolves it through Options.GetTypeInfo, which leads to Create_ProviderState, and stores
        /// it in the backing field. Later accesses return the stored object because of ??=.
        /// </summary>
        public JsonTypeInfo<global::DORVIDEX.Live.Contracts.ProviderState> ProviderState
        {
            // The cast is needed because GetTypeInfo returns the non-generic JsonTypeInfo for the
            // requested Type.
            get => _ProviderState ??= (JsonTypeInfo<global::DORVIDEX.Live.Contracts.ProviderState>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.ProviderState));
        }

        /// <summary>
        /// Builds the ProviderState metadata for the given options. If the options already hold a
        /// custom converter for ProviderState, the info built around that converter is used
        /// unchanged. Otherwise the object description below is assembled. In both cases this
        /// context is stamped as the originating resolver.
        /// </summary>
        private JsonTypeInfo<global::DORVIDEX.Live.Contracts.ProviderState> Create_ProviderState(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.ProviderState>(options, out JsonTypeInfo<global::DORVIDEX.Live.Contracts.ProviderState> jsonTypeInfo))
            {
                // ObjectCreator is null because ProviderState is built only through its
                // five-argument constructor. The creator lambda unboxes args[0] to args[4] as
                // string, int, int?, string and double?, matching the Position values in
                // ProviderStateCtorParamInit. For example, an AppId of 5 read from JSON sits boxed
                // in args[1] and is unboxed to int 5. The attribute factory finds that same
                // constructor by its exact parameter types, so the type list must stay in step
                // with the constructor signature.
                JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.ProviderState> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::DORVIDEX.Live.Contracts.ProviderState((string)args[0],(int)args[1],(int?)args[2],(string)args[3],(double?)args[4]),
                    PropertyMetadataInitializer = _ => ProviderStatePropInit(options),
                    ConstructorParameterMetadataInitializer = ProviderStateCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.ProviderState).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, [typeof(string), typeof(int), typeof(int?), typeof(string), typeof(double?)], modifiers: null),
                    SerializeHandler = ProviderStateSerializeHandler
                };

                // Combines the creator, the property initializer, the parameter table and the
                // serialize handler into one JsonTypeInfo tied to these options.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // A null NumberHandling leaves number handling to whatever the options specify.
                jsonTypeInfo.NumberHandling = null;
            }

            // Records this context as the source of the metadata, including when it came from a
            // custom converter.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes the five readable ProviderState properties in the order Name, AppId, Version,
        /// SteamId, TimestampUnixSeconds. Each getter casts the boxed object and reads one
        /// property. Each setter throws because the properties are init-only, so read values reach
        /// the object only through the constructor parameters. JsonPropertyName is null on every
        /// entry, so each JSON name comes from PropertyName and any naming policy set in the
        /// options. Each AttributeProviderFactory finds the property by reflection only when
        /// attributes are requested.
        /// </summary>
        private static JsonPropertyInfo[] ProviderStatePropInit(JsonSerializerOptions options)
        {
            return new JsonPropertyInfo[]
            {
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::DORVIDEX.Live.Contracts.ProviderState),
                    Converter = null,
                    Getter = static obj => ((global::DORVIDEX.Live.Contracts.ProviderState)obj).Name,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Name",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.ProviderState).GetProperty("Name", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(string), Type.EmptyTypes, modifiers: null),
                }),
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<int>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::DORVIDEX.Live.Contracts.ProviderState),
                    Converter = null,
                    Getter = static obj => ((global::DORVIDEX.Live.Contracts.ProviderState)obj).AppId,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "AppId",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.ProviderState).GetProperty("AppId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(int), Type.EmptyTypes, modifiers: null),
                }),
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<int?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::DORVIDEX.Live.Contracts.ProviderState),
                    Converter = null,
                    Getter = static obj => ((global::DORVIDEX.Live.Contracts.ProviderState)obj).Version,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "Version",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.ProviderState).GetProperty("Version", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(int?), Type.EmptyTypes, modifiers: null),
                }),
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<string?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::DORVIDEX.Live.Contracts.ProviderState),
                    Converter = null,
                    Getter = static obj => ((global::DORVIDEX.Live.Contracts.ProviderState)obj).SteamId,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "SteamId",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.ProviderState).GetProperty("SteamId", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(string), Type.EmptyTypes, modifiers: null),
                }),
                JsonMetadataServices.CreatePropertyInfo(options, new JsonPropertyInfoValues<double?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::DORVIDEX.Live.Contracts.ProviderState),
                    Converter = null,
                    Getter = static obj => ((global::DORVIDEX.Live.Contracts.ProviderState)obj).TimestampUnixSeconds,
                    Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = null,
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = null,
                    PropertyName = "TimestampUnixSeconds",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.ProviderState).GetProperty("TimestampUnixSeconds", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, typeof(double?), Type.EmptyTypes, modifiers: null),
                }),
            };
        }

        /// <summary>
        /// Writes a ProviderState as one JSON object with its five properties in fixed order.
        /// Non-nullable AppId goes straight to WriteNumber. The nullable Version and
        /// TimestampUnixSeconds go through their nullable type infos. For example, an AppId of 5
        /// with no Version writes the AppId key with 5 and the Version key with null.
        /// </summary>
        private void ProviderStateSerializeHandler(Utf8JsonWriter writer, global::DORVIDEX.Live.Contracts.ProviderState value)
        {
            // A null ProviderState becomes the single token null, and the early return skips both
            // object delimiters.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Opens the object that the WriteEndObject below closes.
            writer.WriteStartObject();

            writer.WriteString(PropName_name, value.Name);
            // AppId is an int, so it is always written as a number and never as null.
            writer.WriteNumber(PropName_appId, value.AppId);
            writer.WritePropertyName(PropName_version);
            // Serialize writes only the value, so the property name must already have been written
            // above.
            JsonSerializer.Serialize(writer, value.Version, NullableInt32);
            writer.WriteString(PropName_steamId, value.SteamId);
            writer.WritePropertyName(PropName_timestampUnixSeconds);
            // A missing timestamp is written as null. A present one is written as a JSON number
            // through the double type info.
            JsonSerializer.Serialize(writer, value.TimestampUnixSeconds, NullableDouble);

            // Closes the object opened by WriteStartObject, which leaves the writer ready for the
            // next sibling value.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Lists the five ProviderState constructor parameters by position. The positions must
        /// match the args indexes cast in Create_ProviderState. None of them is a member
        /// initializer, so every value read is passed to the constructor. AppId is the only slot
        /// with IsNullable false, because an int cannot hold null. HasDefaultValue is false
        /// throughout, so when the JSON omits a property the library supplies the type's default,
        /// such as 0 for AppId or null for Version, unless the options require constructor
        /// parameters.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ProviderStateCtorParamInit()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new()
                {
                    // Name must match the constructor parameter name, because the library matches
                    // incoming JSON properties to slots by this name.
                    Name = "Name",
                    ParameterType = typeof(string),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "AppId",
                    ParameterType = typeof(int),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = false,
                },
                new()
                {
                    Name = "Version",
                    ParameterType = typeof(int?),
                    Position = 2,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "SteamId",
                    ParameterType = typeof(string),
                    Position = 3,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "TimestampUnixSeconds",
                    ParameterType = typeof(double?),
                    Position = 4,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = true,
                },
            };
        }

        /// <summary>
        /// Caches the RadarPlayer metadata using the same lazy pattern as ProviderState. The first
        /// read resolves it through Options.GetTypeInfo, and later reads return the stored field.
        /// </summary>
        public JsonTypeInfo<global::DORVIDEX.Live.Contracts.RadarPlayer> RadarPlayer
        {
            get => _RadarPlayer ??= (JsonTypeInfo<global::DORVIDEX.Live.Contracts.RadarPlayer>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.RadarPlayer));
        }

        /// <summary>
        /// Builds the RadarPlayer metadata for the given options. A custom converter registered in
        /// the options takes precedence; otherwise an object description is built around the
        /// five-argument constructor. In both cases this context is recorded as the originating
        /// resolver.
        /// </summary>
        private JsonTypeInfo<global::DORVIDEX.Live.Contracts.RadarPlayer> Create_RadarPlayer(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.RadarPlayer>(options, out JsonTypeInfo<global::DORVIDEX.Live.Contracts.RadarPlayer> jsonTypeInfo))
            {
                // The creator unboxes args[0] to args[4] as string, uint, two Vector3State values
                // and int, so RadarPlayerCtorParamInit must list its parameters at those same
                // positions. The uint cast means a boxed value of any other numeric type in
                // args[1] would fail to unbox. The attribute factory looks up the constructor by
                // that exact type list.
                JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.RadarPlayer> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::DORVIDEX.Live.Contracts.RadarPlayer((string)args[0],(uint)args[1],(global::DORVIDEX.Live.Contracts.Vector3State)args[2],(global::DORVIDEX.Live.Contracts.Vector3State)args[3],(int)args[4]),
                    PropertyMetadataInitializer = _ => RadarPlayerPropInit(options),
                    ConstructorParameterMetadataInitializer = RadarPlayerCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.RadarPlayer).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, binder: null, [typeof(string), typeof(uint), typeof(global::DORVIDEX.Live.Contracts.Vector3State), typeof(global::DORVIDEX.Live.Contracts.Vector3State), typeof(int)], modifiers: null),
                    SerializeHandler = RadarPlayerSerializeHandler
                };

                // Combines the RadarPlayer creator, its property and parameter initializers and
                // its serialize handler into one JsonTypeInfo bound to these options.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo(options, objectInfo);
                // A null NumberHandling leaves number handling to the options' own setting.
                jsonTypeInfo.NumberHandling = null;
            }

            // Stamped on both paths, including when a custom converter supplied the info.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
