/*
 * Supplies JSON contract metadata for KillParticipant and LiveSnapshot, and constructor-parameter
 * metadata for KillFeedEntry, inside a serializer context that also acts as a type-info resolver.
 * The public KillParticipant and LiveSnapshot properties resolve their type info through
 * Options.GetTypeInfo on first access and keep it in backing fields. Each Create_ method either
 * takes a runtime custom converter from the options or builds object metadata from a constructor
 * delegate, a property initializer, a constructor-parameter table and a direct write handler.
 * Deserialization goes through parameterized constructors because the property setters throw. Each
 * parameter table's positions must match the args indices its constructor delegate casts.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace DORVIDEX.Hud.Sdk;

public partial class HudSdkJson : System.Text.Json.Serialization.JsonSerializerContext, System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
{
    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.KillParticipant> KillParticipant => _KillParticipant ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.KillParticipant>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.KillParticipant));

    /// <summary>
    /// Defines the source generated JSON serialization contract metadata for a given type.
    /// </summary>
    public System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.LiveSnapshot> LiveSnapshot => _LiveSnapshot ??= (System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.LiveSnapshot>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.LiveSnapshot));

    #region KillParticipant
    /// <summary>
    /// Builds the type info for KillParticipant from these options; the result is tagged with this
    /// context as its originating resolver whichever branch produces it.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.KillParticipant> Create_KillParticipant(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A converter registered on the options at runtime takes precedence, so none of the
        // metadata below is built or used for KillParticipant in that case.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.KillParticipant>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.KillParticipant> jsonTypeInfo))
        {
            // Bundles the four pieces the library needs: how to construct, which properties exist,
            // which constructor parameters bind to them, and a direct writer.
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.KillParticipant> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.KillParticipant>
            {
                // Null creator means there is no parameterless path; reading JSON always ends in
                // the four-argument constructor, with args filled by the positions declared in
                // KillParticipantCtorParamInit (0 EntityIndex, 1 SteamId, 2 Name, 3 Side), so the
                // casts fail if those positions are reordered.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = args => new global::DORVIDEX.Live.Contracts.KillParticipant((int)args[0], (string?)args[1], (string?)args[2], (global::DORVIDEX.Live.Contracts.TeamSide?)args[3]),
                PropertyMetadataInitializer = _ => KillParticipantPropInit(options),
                ConstructorParameterMetadataInitializer = KillParticipantCtorParamInit,
                ConstructorAttributeProviderFactory = () => typeof(global::DORVIDEX.Live.Contracts.KillParticipant).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, [typeof(int), typeof(string), typeof(string), typeof(global::DORVIDEX.Live.Contracts.TeamSide?)], null),
                SerializeHandler = KillParticipantSerializeHandler
            };

            // Combines the options with the object info; property and parameter initializers are
            // passed as delegates, so they run when the library asks for that metadata.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::DORVIDEX.Live.Contracts.KillParticipant>(options, objectInfo);
            // Null leaves number handling unset at type level, so the options' setting applies to
            // the numeric members.
            jsonTypeInfo.NumberHandling = null;
        }

        // Set in both branches, so a converter-backed type info is also tied to this context.
        jsonTypeInfo.OriginatingResolver = this;
        return jsonTypeInfo;
    }
    /// <summary>
    /// Returns the property list in a fixed order (EntityIndex, SteamId, Name, Side); every entry
    /// reads through a cast getter and has no usable setter, because values reach the object only
    /// through the constructor.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] KillParticipantPropInit(global::System.Text.Json.JsonSerializerOptions options)
    {
        // Exactly four slots, one for each property filled below; adding a property to
        // KillParticipant needs a larger array and a new entry here.
        global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[4];

        // EntityIndex is a non-nullable int, matching the non-nullable constructor parameter at
        // position 0.
        var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<int>
        {
            // Setter throws InvalidOperationException: the property is init-only, so populating it
            // after construction is refused instead of silently ignored.
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::DORVIDEX.Live.Contracts.KillParticipant),
            Converter = null,
            Getter = static obj => ((global::DORVIDEX.Live.Contracts.KillParticipant)obj).EntityIndex,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "EntityIndex",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.KillParticipant).GetProperty("EntityIndex", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null)
        };

        // CreatePropertyInfo<int> fixes the property's value type; the generic argument must match
        // the getter's return type.
        properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<int>(options, info0);

        // SteamId may be null; its constructor parameter at position 1 is marked nullable.
        var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::DORVIDEX.Live.Contracts.KillParticipant),
            Converter = null,
            Getter = static obj => ((global::DORVIDEX.Live.Contracts.KillParticipant)obj).SteamId,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "SteamId",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.KillParticipant).GetProperty("SteamId", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
        };

        // Slot 1 holds SteamId; the slot index sets the order in the property list, not the JSON
        // name.
        properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);

        // Name is the second string property and maps to constructor position 2.
        var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::DORVIDEX.Live.Contracts.KillParticipant),
            Converter = null,
            Getter = static obj => ((global::DORVIDEX.Live.Contracts.KillParticipant)obj).Name,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Name",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.KillParticipant).GetProperty("Name", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
        };

        // Slot 2 holds Name.
        properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info2);

        // Side is a nullable TeamSide, so a missing team is represented as null rather than a
        // default enum value.
        var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.TeamSide?>
        {
            IsProperty = true,
            IsPublic = true,
            IsVirtual = false,
            DeclaringType = typeof(global::DORVIDEX.Live.Contracts.KillParticipant),
            Converter = null,
            Getter = static obj => ((global::DORVIDEX.Live.Contracts.KillParticipant)obj).Side,
            Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
            IgnoreCondition = default,
            HasJsonInclude = false,
            IsExtensionData = false,
            NumberHandling = default,
            PropertyName = "Side",
            JsonPropertyName = null,
            AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.KillParticipant).GetProperty("Side", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, typeof(global::DORVIDEX.Live.Contracts.TeamSide?), global::System.Array.Empty<global::System.Type>(), null)
        };

        // Slot 3 holds Side, the last of the four properties.
        properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::DORVIDEX.Live.Contracts.TeamSide?>(options, info3);

        // The array goes back to the library, which binds constructor parameters to these
        // properties by name.
        return properties;
    }

    /// <summary>
    /// Writes a KillParticipant straight to the writer as one object with four members in a fixed
    /// order, without going through per-property metadata.
    /// </summary>
    private void KillParticipantSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::DORVIDEX.Live.Contracts.KillParticipant? value)
    {
        // A null reference becomes the JSON literal null instead of an empty object.
        if (value == null)
        {
            writer.WriteNullValue();
            return;
        }

        // Member order here is the output order: entity index, SteamId, name, side.
        writer.WriteStartObject();
        // EntityIndex is always written as a JSON number; for example an index of 7 is emitted as
        // 7.
        writer.WriteNumber(PropName_entityIndex, value.EntityIndex);
        // Utf8JsonWriter.WriteString writes JSON null when the string is null, so a missing
        // SteamId still appears as a member.
        writer.WriteString(PropName_steamId, value.SteamId);
        writer.WriteString(PropName_name, value.Name);
        // The name is written separately because the value goes through the serializer rather than
        // a direct write call.
        writer.WritePropertyName(PropName_side);
        // Delegating to the NullableTeamSide type info lets that metadata decide how the enum, or
        // null, is rendered.
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.Side, NullableTeamSide);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Describes the four constructor parameters; Position is the index into the args array that
    /// the constructor delegate reads, so positions and casts in Create_KillParticipant must stay
    /// in step.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] KillParticipantCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            // Names match the property names so incoming JSON members can be routed to the right
            // constructor argument.
            Name = "EntityIndex",
            ParameterType = typeof(int),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new()
        {
            Name = "SteamId",
            ParameterType = typeof(string),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = true
        },
        new()
        {
            Name = "Name",
            ParameterType = typeof(string),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = true
        },
        new()
        {
            Name = "Side",
            ParameterType = typeof(global::DORVIDEX.Live.Contracts.TeamSide?),
            Position = 3,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = true
        }
    };
    #endregion

    #region LiveSnapshot
    /// <summary>
    /// Builds the type info for LiveSnapshot the same way as for KillParticipant, using
    /// LiveSnapshotPropInit, LiveSnapshotCtorParamInit and LiveSnapshotSerializeHandler.
    /// </summary>
    private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.LiveSnapshot> Create_LiveSnapshot(global::System.Text.Json.JsonSerializerOptions options)
    {
        // A runtime custom converter for LiveSnapshot on the options bypasses all of the metadata
        // below.
        if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.LiveSnapshot>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.LiveSnapshot> jsonTypeInfo))
        {
            // Same four-part bundle as KillParticipant, with a six-parameter constructor.
            global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.LiveSnapshot> objectInfo = new global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.LiveSnapshot>
            {
                // args carries seven values: indices 0 to 5 feed the constructor, and index 6 is
                // assigned to ManagedMatch through an object initializer, so ManagedMatch is bound
                // after construction even though the constructor does not take it.
                ObjectCreator = null,
                ObjectWithParameterizedConstructorCreator = args => new global::DORVIDEX.Live.Contracts.LiveSnapshot((int)args[0], (global::System.Guid)args[1], (long)args[2], (global::System.DateTimeOffset?)args[3], (global::DORVIDEX.Live.Contracts.DataFreshness)args[4], (global::DORVIDEX.Live.Contracts.GameState)args[5]) { ManagedMatch = (global::DORVIDEX.Live.Contracts.ManagedMatch?)args[6] },
                PropertyMetadataInitializer = _ => LiveSnapshotPropInit(options),
                ConstructorParameterMetadataInitializer = LiveSnapshotCtorParamInit,
                ConstructorAttributeProviderFactory = () => typeof(global::DORVIDEX.Live.Contracts.LiveSnapshot).GetConstructor(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, [typeof(int), typeof(global::System.Guid), typeof(long), typeof(global::System.DateTimeOffset?), typeof(global::DORVIDEX.Live.Contracts.DataFreshness), typeof(global::DORVIDEX.Live.Contracts.GameState)], null),
                SerializeHandler = LiveSnapshotSerializeHandler
            };

            // The metadata is built from the options passed in, so different options yield
            // separate type info instances.
            jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::DORVIDEX.Live.Contracts.LiveSnapshot>(options, objectInfo);
            // Type-level number handling stays unset and defers to the options.
            jsonTypeInfo.NumberHandling = null;
        }

        // Ties the result to this context in both the converter and the metadata branches.
        jsonTypeInfo.OriginatingResolver = this;
        // The caller receives the finished type info and caches it in the backing field behind the
        // LiveSnapshot property.
        return jsonTypeInfo;
    }
    #endregion

    #region KillFeedEntry
    /// <summary>
    /// Lists KillFeedEntry's fifteen constructor parameters at positions 0 to 14; a constructor
    /// delegate reading args by index depends on this exact order.
    /// </summary>
    private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] KillFeedEntryCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
    {
        new()
        {
            // Killer and Assister are marked nullable while Victim and Weapon are not; with
            // nullable annotations enforced in the options, a JSON null for a non-nullable
            // parameter is rejected.
            Name = "Id",
            ParameterType = typeof(long),
            Position = 0,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new()
        {
            Name = "ConnectionId",
            ParameterType = typeof(global::System.Guid),
            Position = 1,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new()
        {
            Name = "Epoch",
            ParameterType = typeof(long),
            Position = 2,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new()
        {
            Name = "GameTimeSeconds",
            ParameterType = typeof(double),
            Position = 3,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new()
        {
            Name = "Killer",
            ParameterType = typeof(global::DORVIDEX.Live.Contracts.KillParticipant),
            Position = 4,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = true
        },
        new()
        {
            Name = "Victim",
            ParameterType = typeof(global::DORVIDEX.Live.Contracts.KillParticipant),
            Position = 5,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new()
        {
            Name = "Assister",
            ParameterType = typeof(global::DORVIDEX.Live.Contracts.KillParticipant),
            Position = 6,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = true
        },
        new()
        {
            Name = "Weapon",
            ParameterType = typeof(string),
            Position = 7,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new()
        {
            Name = "WeaponKind",
            ParameterType = typeof(global::DORVIDEX.Live.Contracts.WeaponKind),
            Position = 8,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new()
        {
            Name = "FlashAssist",
            ParameterType = typeof(bool),
            Position = 9,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new()
        {
            Name = "Headshot",
            ParameterType = typeof(bool),
            Position = 10,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new()
        {
            Name = "Wallbang",
            ParameterType = typeof(bool),
            Position = 11,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new()
        {
            Name = "AttackerBlind",
            ParameterType = typeof(bool),
            Position = 12,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new()
        {
            Name = "ThroughSmoke",
            ParameterType = typeof(bool),
            Position = 13,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        },
        new()
        {
            Name = "NoScope",
            ParameterType = typeof(bool),
            Position = 14,
            HasDefaultValue = false,
            DefaultValue = null,
            IsNullable = false
        }
    };
    #endregion
}
