/*
 * Supplies System.Text.Json metadata for bool, double, their nullable forms and the HUD contract
 * types BombState, BombStatus, CompetitionSectionKind, CountdownPhase and CountdownState. Each
 * public property asks Options for its JsonTypeInfo once and caches it in a backing field. Each
 * Create_ method builds that metadata for one options instance. It first lets a converter
 * registered on the options take over; otherwise it uses a built-in converter, HudEnumConverter
 * for enums, a nullable wrapper, or a full object description. Object types are read through their
 * parameterized constructors and written by handlers that emit properties in a fixed order.
 */
namespace DORVIDEX.Hud.Sdk
{
    public partial class HudSdkJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Boolean
        {
            // Options.GetTypeInfo resolves bool through the options' resolver and the cast narrows
            // the untyped result. The ??= stores the first result in _Boolean, so later reads
            // return the same instance without another lookup.
            get => _Boolean ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool>)Options.GetTypeInfo(typeof(bool));
        }

        /// <summary>
        /// Builds the bool metadata for the given options; the same two-branch shape recurs in
        /// every Create_ method below.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> Create_Boolean(global::System.Text.Json.JsonSerializerOptions options)
        {

            // A converter for bool registered on options wins; only when none exists does the
            // built-in BooleanConverter get used.
            if (!TryGetTypeInfoForRuntimeCustomConverter<bool>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.BooleanConverter);

            }

            // Set on both branches, so even metadata built around a user converter records this
            // context as the resolver it came from.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> NullableBoolean
        {
            // Same lazy lookup-and-cache pattern as Boolean, keyed on bool? and stored in
            // _NullableBoolean.
            get => _NullableBoolean ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?>)Options.GetTypeInfo(typeof(bool?));
        }

        /// <summary>
        /// Builds bool? metadata, where JSON null maps to a null value and any other token goes to
        /// the bool converter.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> Create_NullableBoolean(global::System.Text.Json.JsonSerializerOptions options)
        {

            if (!TryGetTypeInfoForRuntimeCustomConverter<bool?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<bool?> jsonTypeInfo))
            {
                // GetNullableConverter takes the bool converter known to options and wraps it, so
                // the nullable form follows any custom bool handling.
                global::System.Text.Json.Serialization.JsonConverter<bool?> converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<bool>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<bool?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double> Double
        {
            // Lazily resolves double metadata once and keeps it in _Double.
            get => _Double ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double>)Options.GetTypeInfo(typeof(double));
        }

        /// <summary>
        /// Builds double metadata, preferring a converter registered on options over the built-in
        /// one.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double> Create_Double(global::System.Text.Json.JsonSerializerOptions options)
        {

            if (!TryGetTypeInfoForRuntimeCustomConverter<double>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double> jsonTypeInfo))
            {
                // Fallback when no custom converter applies: the library's stock DoubleConverter.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<double>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DoubleConverter);

            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double?> NullableDouble
        {
            // Cached double? metadata; BombState's serialize handler uses it to write
            // SecondsRemaining.
            get => _NullableDouble ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double?>)Options.GetTypeInfo(typeof(double?));
        }

        /// <summary>
        /// Builds double? metadata so that a missing number can be written and read as JSON null.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double?> Create_NullableDouble(global::System.Text.Json.JsonSerializerOptions options)
        {

            if (!TryGetTypeInfoForRuntimeCustomConverter<double?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<double?> jsonTypeInfo))
            {
                // Wraps the double converter resolved from options, so a custom double converter
                // also governs double? values.
                global::System.Text.Json.Serialization.JsonConverter<double?> converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<double>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<double?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.BombState> BombState
        {
            // Cached BombState metadata, resolved once through Options and kept in _BombState.
            get => _BombState ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.BombState>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.BombState));
        }

        /// <summary>
        /// Builds object metadata for BombState: how to construct it, which properties it has, and
        /// a direct writer for serialization.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.BombState> Create_BombState(global::System.Text.Json.JsonSerializerOptions options)
        {

            // A converter registered for BombState on options replaces all of the object
            // description below.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.BombState>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.BombState> jsonTypeInfo))
            {
                // ObjectCreator is null because instances are made only through the four-argument
                // constructor. args arrive in the order set by BombStateCtorParamInit, for example
                // JSON holding only SecondsRemaining 12.5 yields a BombState(null, null, null,
                // 12.5) call when the other values take their defaults. The attribute provider
                // finds that same constructor by its exact parameter types.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.BombState> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.BombState>()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::DORVIDEX.Live.Contracts.BombState((global::DORVIDEX.Live.Contracts.BombStatus? )args[0], (string)args[1], (global::DORVIDEX.Live.Contracts.Vector3State)args[2], (double? )args[3]),
                    PropertyMetadataInitializer = _ => BombStatePropInit(options),
                    ConstructorParameterMetadataInitializer = BombStateCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.BombState).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[]{typeof(global::DORVIDEX.Live.Contracts.BombStatus?), typeof(string), typeof(global::DORVIDEX.Live.Contracts.Vector3State), typeof(double?)}, modifiers: null),
                    SerializeHandler = BombStateSerializeHandler
                };

                // CreateObjectInfo combines the creator, the lazily run property and parameter
                // initializers, and the serialize handler into one JsonTypeInfo.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::DORVIDEX.Live.Contracts.BombState>(options, objectInfo);
                // A null NumberHandling sets no type-level override, so the options' number
                // handling applies to BombState members.
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);

            }

            // Recorded after either branch, as in the other Create_ methods.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Describes the four BombState properties in declaration order; they are all public,
        /// non-virtual and have no JSON name override, so the JSON name comes from PropertyName and
        /// the options' naming policy.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] BombStatePropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            // Array length must match the four entries filled below; a new property needs both a
            // larger array and a new slot.
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

            // State is read through a typed getter. Its setter always throws, because the value
            // can only be supplied through the constructor.
            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.BombStatus?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.BombState),
                Converter = null,
                Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.BombState)obj).State,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "State",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.BombState).GetProperty("State", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::DORVIDEX.Live.Contracts.BombStatus?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // CreatePropertyInfo turns the description into live metadata bound to options,
            // resolving the BombStatus? converter there.
            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::DORVIDEX.Live.Contracts.BombStatus?>(options, info0);

            // PlayerSteamId is a string with the same constructor-only rule: reading works,
            // setting after construction throws InvalidOperationException.
            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.BombState),
                Converter = null,
                Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.BombState)obj).PlayerSteamId,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "PlayerSteamId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.BombState).GetProperty("PlayerSteamId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(string), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Slot 1 holds PlayerSteamId; slot order matches the constructor parameter positions.
            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

            // Position is a Vector3State; no converter is named here, so its own metadata decides
            // how it is read.
            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.Vector3State>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.BombState),
                Converter = null,
                Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.BombState)obj).Position,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Position",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.BombState).GetProperty("Position", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(global::DORVIDEX.Live.Contracts.Vector3State), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Slot 2 holds Position.
            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::DORVIDEX.Live.Contracts.Vector3State>(options, info2);

            // SecondsRemaining is a double?, so absence and null both leave the value null rather
            // than zero.
            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<double?>()
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.BombState),
                Converter = null,
                Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.BombState)obj).SecondsRemaining,
                Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "SecondsRemaining",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.BombState).GetProperty("SecondsRemaining", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, typeof(double?), global::System.Array.Empty<global::System.Type>(), modifiers: null),
            };

            // Slot 3 holds SecondsRemaining.
            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<double?>(options, info3);

            return properties;
        }

        /// <summary>
        /// Writes a BombState straight to the writer without going through property metadata.
        /// Output order is always State, PlayerSteamId, Position, SecondsRemaining.
        /// </summary>
        private void BombStateSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::DORVIDEX.Live.Contracts.BombState value)
        {
            // A null instance becomes the JSON literal null instead of an object.
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            // PropName_ fields hold the property names written here; they are not taken from the
            // metadata in BombStatePropInit, so a rename has to change both places.
            writer.WritePropertyName(PropName_state);
            // Written through NullableBombStatus so a null State becomes JSON null and a value
            // uses the enum converter chosen for BombStatus.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.State, NullableBombStatus);
            // Utf8JsonWriter.WriteString writes JSON null when the string is null, so a missing
            // PlayerSteamId still yields a property.
            writer.WriteString(PropName_playerSteamId, value.PlayerSteamId);
            writer.WritePropertyName(PropName_position);
            // Position is written inline through Vector3StateSerializeHandler rather than by a
            // JsonSerializer call.
            Vector3StateSerializeHandler(writer, value.Position);
            writer.WritePropertyName(PropName_secondsRemaining);
            // NullableDouble writes null for a missing time and the number otherwise.
            global::System.Text.Json.JsonSerializer.Serialize(writer, value.SecondsRemaining, NullableDouble);

            // Closes the object opened above; a return between the two calls would leave the
            // writer's output unbalanced.
            writer.WriteEndObject();
        }

        /// <summary>
        /// Lists the BombState constructor parameters. Each Name matches a property so incoming
        /// JSON values bind to the right argument, and each Position is the index the creator
        /// lambda reads from args.
        /// </summary>
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] BombStateCtorParamInit()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new()
                {
                    // No parameter has a default value and all accept null, so a property absent
                    // from the JSON reaches the constructor as its type's default.
                    Name = "State",
                    ParameterType = typeof(global::DORVIDEX.Live.Contracts.BombStatus?),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "PlayerSteamId",
                    ParameterType = typeof(string),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "Position",
                    ParameterType = typeof(global::DORVIDEX.Live.Contracts.Vector3State),
                    Position = 2,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = true,
                },
                new()
                {
                    Name = "SecondsRemaining",
                    ParameterType = typeof(double?),
                    Position = 3,
                    HasDefaultValue = false,
                    DefaultValue = null,
                    IsNullable = true,
                },
            };
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.BombStatus> BombStatus
        {
            // Cached metadata for the non-nullable BombStatus enum, kept in _BombStatus.
            get => _BombStatus ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.BombStatus>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.BombStatus));
        }

        /// <summary>
        /// Builds BombStatus metadata around HudEnumConverter unless options register another
        /// converter.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.BombStatus> Create_BombStatus(global::System.Text.Json.JsonSerializerOptions options)
        {

            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.BombStatus>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.BombStatus> jsonTypeInfo))
            {
                // ExpandConverter prepares the HudEnumConverter instance for BombStatus against
                // options; the final true asks it to check that the converter can handle that
                // type.
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(
                    typeof(global::DORVIDEX.Live.Contracts.BombStatus),
                    new global::DORVIDEX.Live.Contracts.HudEnumConverter<global::DORVIDEX.Live.Contracts.BombStatus>(),
                    options,
                    true);

                // Value metadata: the enum is written as a single token by the expanded converter,
                // not as an object.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::DORVIDEX.Live.Contracts.BombStatus>(options, converter);
            }

            // Marks the enum metadata as coming from this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.BombStatus?> NullableBombStatus
        {
            // Cached BombStatus? metadata, used when writing BombState.State.
            get => _NullableBombStatus ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.BombStatus?>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.BombStatus?));
        }

        /// <summary>
        /// Builds BombStatus? metadata that maps JSON null to a null enum.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.BombStatus?> Create_NullableBombStatus(global::System.Text.Json.JsonSerializerOptions options)
        {

            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.BombStatus?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.BombStatus?> jsonTypeInfo))
            {
                // Wraps the converter resolved for BombStatus on options, so the nullable form
                // shares HudEnumConverter or whatever converter replaced it.
                global::System.Text.Json.Serialization.JsonConverter<global::DORVIDEX.Live.Contracts.BombStatus?> converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::DORVIDEX.Live.Contracts.BombStatus>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::DORVIDEX.Live.Contracts.BombStatus?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.CompetitionSectionKind> CompetitionSectionKind
        {
            // Cached CompetitionSectionKind metadata in _CompetitionSectionKind.
            get => _CompetitionSectionKind ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.CompetitionSectionKind>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.CompetitionSectionKind));
        }

        /// <summary>
        /// Builds CompetitionSectionKind metadata in the same way as BombStatus.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.CompetitionSectionKind> Create_CompetitionSectionKind(global::System.Text.Json.JsonSerializerOptions options)
        {

            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.CompetitionSectionKind>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.CompetitionSectionKind> jsonTypeInfo))
            {
                // HudEnumConverter for CompetitionSectionKind, prepared and type-checked by
                // ExpandConverter.
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(
                    typeof(global::DORVIDEX.Live.Contracts.CompetitionSectionKind),
                    new global::DORVIDEX.Live.Contracts.HudEnumConverter<global::DORVIDEX.Live.Contracts.CompetitionSectionKind>(),
                    options,
                    true);

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::DORVIDEX.Live.Contracts.CompetitionSectionKind>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.CountdownPhase> CountdownPhase
        {
            // Cached CountdownPhase metadata in _CountdownPhase.
            get => _CountdownPhase ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.CountdownPhase>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.CountdownPhase));
        }

        /// <summary>
        /// Builds CountdownPhase metadata around HudEnumConverter unless options register another
        /// converter.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.CountdownPhase> Create_CountdownPhase(global::System.Text.Json.JsonSerializerOptions options)
        {

            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.CountdownPhase>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.CountdownPhase> jsonTypeInfo))
            {
                // Same enum converter setup as BombStatus, with CountdownPhase as the type
                // argument.
                global::System.Text.Json.Serialization.JsonConverter converter = ExpandConverter(
                    typeof(global::DORVIDEX.Live.Contracts.CountdownPhase),
                    new global::DORVIDEX.Live.Contracts.HudEnumConverter<global::DORVIDEX.Live.Contracts.CountdownPhase>(),
                    options,
                    true);

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::DORVIDEX.Live.Contracts.CountdownPhase>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.CountdownPhase?> NullableCountdownPhase
        {
            // Cached CountdownPhase? metadata, matching the first CountdownState constructor
            // argument.
            get => _NullableCountdownPhase ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.CountdownPhase?>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.CountdownPhase?));
        }

        /// <summary>
        /// Builds CountdownPhase? metadata where JSON null maps to a null phase.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.CountdownPhase?> Create_NullableCountdownPhase(global::System.Text.Json.JsonSerializerOptions options)
        {

            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.CountdownPhase?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.CountdownPhase?> jsonTypeInfo))
            {
                // Wraps the CountdownPhase converter resolved on options, so nullable phases use
                // the same enum text handling.
                global::System.Text.Json.Serialization.JsonConverter<global::DORVIDEX.Live.Contracts.CountdownPhase?> converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::DORVIDEX.Live.Contracts.CountdownPhase>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::DORVIDEX.Live.Contracts.CountdownPhase?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.CountdownState> CountdownState
        {
            // Cached CountdownState metadata in _CountdownState.
            get => _CountdownState ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.CountdownState>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.CountdownState));
        }

        /// <summary>
        /// Builds CountdownState object metadata: a two-argument constructor, property metadata,
        /// and a direct serialize handler.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.CountdownState> Create_CountdownState(global::System.Text.Json.JsonSerializerOptions options)
        {

            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.CountdownState>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.CountdownState> jsonTypeInfo))
            {
                // As with BombState, no parameterless creator exists. args[0] is cast to
                // CountdownPhase? and args[1] to double?, in the order set by
                // CountdownStateCtorParamInit, and the attribute provider looks up the constructor
                // with exactly those two types.
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.CountdownState> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.CountdownState>()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::DORVIDEX.Live.Contracts.CountdownState((global::DORVIDEX.Live.Contracts.CountdownPhase? )args[0], (double? )args[1]),
                    PropertyMetadataInitializer = _ => CountdownStatePropInit(options),
                    ConstructorParameterMetadataInitializer = CountdownStateCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.CountdownState).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[]{typeof(global::DORVIDEX.Live.Contracts.CountdownPhase?), typeof(double?)}, modifiers: null),
                    SerializeHandler = CountdownStateSerializeHandler
                };

                // Produces the JsonTypeInfo from the object description; property and parameter
                // initializers run lazily when the library first needs them.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::DORVIDEX.Live.Contracts.CountdownState>(options, objectInfo);
                // No type-level number handling override, so the options' setting applies to the
                // seconds value.
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);

            }

            // Records this context as the resolver of the CountdownState metadata, whichever
            // branch built it.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
