/*
 * Supplies System.Text.Json metadata for the HUD economy contract types, as one part of the
 * partial HudSdkJson context. Each public type-info property caches the result of
 * Options.GetTypeInfo in a backing field. The Create_ methods either adopt type info built from a
 * converter the options supply at runtime or build their own metadata, and on both paths they
 * record this context as the originating resolver. HudEconomyHistory is read back through its
 * eight-argument constructor, using the positions listed in HudEconomyHistoryCtorParamInit. It is
 * written through property getters or through HudEconomyHistorySerializeHandler, which emits the
 * fields in a fixed order. Every property setter throws, so values can enter an instance only as
 * constructor arguments.
 */
using System;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Hud.Sdk;

public partial class HudSdkJson {
    /// <summary>
    /// Describes the eight constructor parameters of HudEconomyEvent by name, type and position.
    /// During deserialization the arguments are gathered into an object array by Position, so each
    /// Position must match the constructor's argument order, or values land in the wrong slots.
    /// Phase is the only entry marked nullable. HasDefaultValue is false on all eight, so none of
    /// them has a default value to fall back on.
    /// </summary>
    private static JsonParameterInfoValues[] HudEconomyEventCtorParamInit() => new JsonParameterInfoValues[]{
        new JsonParameterInfoValues{ Name = "Id", ParameterType = typeof(string), Position = 0, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
        new JsonParameterInfoValues{ Name = "ReceivedAt", ParameterType = typeof(global::System.DateTimeOffset), Position = 1, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
        new JsonParameterInfoValues{ Name = "GameTimeSeconds", ParameterType = typeof(double), Position = 2, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
        new JsonParameterInfoValues{ Name = "Phase", ParameterType = typeof(global::DORVIDEX.Live.Contracts.RoundPhase?), Position = 3, HasDefaultValue = false, DefaultValue = null, IsNullable = true },
        new JsonParameterInfoValues{ Name = "Kind", ParameterType = typeof(global::DORVIDEX.Live.Contracts.HudEconomyEventKind), Position = 4, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
        new JsonParameterInfoValues{ Name = "SteamId", ParameterType = typeof(string), Position = 5, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
        new JsonParameterInfoValues{ Name = "Item", ParameterType = typeof(string), Position = 6, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
        new JsonParameterInfoValues{ Name = "Evidence", ParameterType = typeof(global::DORVIDEX.Live.Contracts.HudEvidence), Position = 7, HasDefaultValue = false, DefaultValue = null, IsNullable = false }
    };

    /// <summary>
    /// The first read pays for the Options.GetTypeInfo lookup, and later reads return the stored
    /// field. The `??` check and the assignment are separate steps, so two first reads at the same
    /// moment can each run the lookup. The cast assumes the options hand back metadata typed
    /// exactly for HudEconomyHistory's sibling enum, HudEconomyEventKind.
    /// </summary>
    public JsonTypeInfo<DORVIDEX.Live.Contracts.HudEconomyEventKind> HudEconomyEventKind => _HudEconomyEventKind ?? (_HudEconomyEventKind = (JsonTypeInfo<HudEconomyEventKind>)Options.GetTypeInfo(typeof(HudEconomyEventKind)));
    /// <summary>
    /// Builds metadata for the HudEconomyEventKind enum from the given options, preferring a
    /// converter the caller registered at runtime over HudEnumConverter.
    /// </summary>
    private JsonTypeInfo<DORVIDEX.Live.Contracts.HudEconomyEventKind> Create_HudEconomyEventKind(global::System.Text.Json.JsonSerializerOptions options) {
        // If the options carry a matching runtime custom converter, the out typeInfo from
        // TryGetTypeInfoForRuntimeCustomConverter is used as is. Otherwise a new HudEnumConverter
        // for the enum is passed through ExpandConverter together with the options.
        if (!TryGetTypeInfoForRuntimeCustomConverter<HudEconomyEventKind>(options, out JsonTypeInfo<DORVIDEX.Live.Contracts.HudEconomyEventKind>? typeInfo)) { JsonConverter converterForEnum = ExpandConverter(typeof(DORVIDEX.Live.Contracts.HudEconomyEventKind), new DORVIDEX.Live.Contracts.HudEnumConverter<DORVIDEX.Live.Contracts.HudEconomyEventKind>(), options, true);
        // CreateValueInfo treats the enum as a single JSON value handled wholly by that converter,
        // not as an object with properties.
        typeInfo = JsonMetadataServices.CreateValueInfo<HudEconomyEventKind>(options, converterForEnum); }
        // Set after either branch, so the info is tied to this context whichever path produced it.
        typeInfo.OriginatingResolver = this; return typeInfo; }

    /// <summary>
    /// Uses the same lazy cache-then-reuse pattern as HudEconomyEventKind, for the
    /// HudEconomyHistory record.
    /// </summary>
    public JsonTypeInfo<DORVIDEX.Live.Contracts.HudEconomyHistory> HudEconomyHistory => _HudEconomyHistory ?? (_HudEconomyHistory = (JsonTypeInfo<DORVIDEX.Live.Contracts.HudEconomyHistory>)Options.GetTypeInfo(typeof(DORVIDEX.Live.Contracts.HudEconomyHistory)));
    private JsonTypeInfo<DORVIDEX.Live.Contracts.HudEconomyHistory> Create_HudEconomyHistory(global::System.Text.Json.JsonSerializerOptions options) {
        // ObjectCreator is null, so instances can only be made through the parameterized creator.
        // That creator receives an object array ordered by constructor position and casts each
        // slot by index. Slots 4 and 5 are cast without `!` because Revision and UpdatedAt are
        // nullable. ConstructorAttributeProviderFactory looks up the constructor by its exact
        // eight parameter types. Any change to the constructor signature must therefore be
        // mirrored in this type list, in the lambda's casts, and in
        // HudEconomyHistoryCtorParamInit.
        if (!TryGetTypeInfoForRuntimeCustomConverter<HudEconomyHistory>(options, out JsonTypeInfo<DORVIDEX.Live.Contracts.HudEconomyHistory>? typeInfo)) { JsonObjectInfoValues<DORVIDEX.Live.Contracts.HudEconomyHistory> objectInfo = new JsonObjectInfoValues<DORVIDEX.Live.Contracts.HudEconomyHistory>{ ObjectCreator = null, ObjectWithParameterizedConstructorCreator = new Func<object[], DORVIDEX.Live.Contracts.HudEconomyHistory>(args => new DORVIDEX.Live.Contracts.HudEconomyHistory((int)args[0]!, (string)args[1]!, (string)args[2]!, (global::DORVIDEX.Live.Contracts.HudRoundHistoryStatus)args[3]!, (string?)args[4], (global::System.DateTimeOffset?)args[5], (global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyRound>)args[6]!, (global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudRecordingGap>)args[7]!)), PropertyMetadataInitializer = (JsonSerializerContext _) => HudEconomyHistoryPropInit(options), ConstructorParameterMetadataInitializer = HudEconomyHistoryCtorParamInit, ConstructorAttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudEconomyHistory).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, binder: null, new global::System.Type[]{ typeof(int), typeof(string), typeof(string), typeof(global::DORVIDEX.Live.Contracts.HudRoundHistoryStatus), typeof(string), typeof(global::System.DateTimeOffset?), typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyRound>), typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudRecordingGap>)}, modifiers: null)!, SerializeHandler = HudEconomyHistorySerializeHandler }; typeInfo = JsonMetadataServices.CreateObjectInfo<HudEconomyHistory>(options, objectInfo);
        // Leaves NumberHandling at its default, so number reading and writing for this type follow
        // whatever the options specify.
        typeInfo.NumberHandling = default; }
        typeInfo.OriginatingResolver = this; return typeInfo; }

    /// <summary>
    /// Returns eight property descriptors, indexed 0 to 7 in the same order as the constructor
    /// parameters. Each Getter casts the boxed object back to HudEconomyHistory. Each Setter throws
    /// InvalidOperationException because the properties are init-only. Deserialization therefore
    /// depends on matching JSON property names to constructor parameters.
    /// </summary>
    private static JsonPropertyInfo[] HudEconomyHistoryPropInit(JsonSerializerOptions options) {
        // SchemaVersion is an int with no converter override, so it is handled by the options'
        // default number converter.
        JsonPropertyInfo[] props = new JsonPropertyInfo[8]; var info0 = new JsonPropertyInfoValues<int>{ IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudEconomyHistory), Converter = null, Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudEconomyHistory)obj).SchemaVersion, Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."), IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default, PropertyName = "SchemaVersion", JsonPropertyName = null, AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudEconomyHistory).GetProperty("SchemaVersion", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(int), global::System.Type.EmptyTypes, null) }; props[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);
        var info1 = new JsonPropertyInfoValues<string>{ IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudEconomyHistory), Converter = null, Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudEconomyHistory)obj).MatchId, Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."), IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default, PropertyName = "MatchId", JsonPropertyName = null, AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudEconomyHistory).GetProperty("MatchId", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Type.EmptyTypes, null) }; props[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);
        // MatchId is flagged non-nullable for both reading and writing. When the options enforce
        // nullable annotations, a null MatchId is rejected in either direction.
        props[1].IsGetNullable = false;
        props[1].IsSetNullable = false;
        var info2 = new JsonPropertyInfoValues<string>{ IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudEconomyHistory), Converter = null, Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudEconomyHistory)obj).Map, Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."), IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default, PropertyName = "Map", JsonPropertyName = null, AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudEconomyHistory).GetProperty("Map", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Type.EmptyTypes, null) }; props[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);
        // Map receives the same non-nullable flags as MatchId.
        props[2].IsGetNullable = false;
        props[2].IsSetNullable = false;
        // Status has Converter set to null, so its JSON form comes from whatever converter the
        // options resolve for HudRoundHistoryStatus.
        var info3 = new JsonPropertyInfoValues<DORVIDEX.Live.Contracts.HudRoundHistoryStatus>{ IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudEconomyHistory), Converter = null, Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudEconomyHistory)obj).Status, Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."), IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default, PropertyName = "Status", JsonPropertyName = null, AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudEconomyHistory).GetProperty("Status", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::DORVIDEX.Live.Contracts.HudRoundHistoryStatus), global::System.Type.EmptyTypes, null) }; props[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);
        // Revision is declared string? and, unlike MatchId and Map, gets no IsGetNullable or
        // IsSetNullable flags, so null is accepted. The reflection lookup still passes
        // typeof(string), because nullable reference annotations do not change the runtime type.
        var info4 = new JsonPropertyInfoValues<string?>{ IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudEconomyHistory), Converter = null, Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudEconomyHistory)obj).Revision, Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."), IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default, PropertyName = "Revision", JsonPropertyName = null, AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudEconomyHistory).GetProperty("Revision", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(string), global::System.Type.EmptyTypes, null) }; props[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);
        // UpdatedAt is a nullable value type, so a missing timestamp is written and read as JSON
        // null.
        var info5 = new JsonPropertyInfoValues<global::System.DateTimeOffset?>{ IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudEconomyHistory), Converter = null, Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudEconomyHistory)obj).UpdatedAt, Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."), IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default, PropertyName = "UpdatedAt", JsonPropertyName = null, AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudEconomyHistory).GetProperty("UpdatedAt", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.DateTimeOffset?), global::System.Type.EmptyTypes, null) }; props[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);
        // Rounds and Gaps are ImmutableArray structs. Their element metadata is resolved
        // separately for HudEconomyRound and HudRecordingGap.
        var info6 = new JsonPropertyInfoValues<global::System.Collections.Immutable.ImmutableArray<DORVIDEX.Live.Contracts.HudEconomyRound>>{ IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudEconomyHistory), Converter = null, Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudEconomyHistory)obj).Rounds, Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."), IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default, PropertyName = "Rounds", JsonPropertyName = null, AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudEconomyHistory).GetProperty("Rounds", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyRound>), global::System.Type.EmptyTypes, null) }; props[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);
        var info7 = new JsonPropertyInfoValues<global::System.Collections.Immutable.ImmutableArray<DORVIDEX.Live.Contracts.HudRecordingGap>>{ IsProperty = true, IsPublic = true, IsVirtual = false, DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudEconomyHistory), Converter = null, Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudEconomyHistory)obj).Gaps, Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."), IgnoreCondition = default, HasJsonInclude = false, IsExtensionData = false, NumberHandling = default, PropertyName = "Gaps", JsonPropertyName = null, AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudEconomyHistory).GetProperty("Gaps", global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudRecordingGap>), global::System.Type.EmptyTypes, null) }; props[7] = JsonMetadataServices.CreatePropertyInfo(options, info7);
        return props;
    }

    /// <summary>
    /// Writes a HudEconomyHistory directly to the Utf8JsonWriter without going through property
    /// metadata, so any change here must keep the output consistent with the property descriptors
    /// above.
    /// </summary>
    private void HudEconomyHistorySerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::DORVIDEX.Live.Contracts.HudEconomyHistory? value) {
        // A null record becomes the JSON literal null, with no surrounding object.
        if (value == null) { writer.WriteNullValue(); return; }
        writer.WriteStartObject();
        // Properties are written in a fixed order, using names stored in the PropName_ fields
        // rather than the PropertyName strings. Renaming a property in the descriptors alone does
        // not change what this method writes.
        writer.WriteNumber(PropName_schemaVersion, value.SchemaVersion);
        writer.WriteString(PropName_matchId, value.MatchId);
        writer.WriteString(PropName_map, value.Map);
        writer.WritePropertyName(PropName_status);
        // Status is delegated to the HudRoundHistoryStatus type info, so its text matches whatever
        // that enum's converter produces.
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.Status, HudRoundHistoryStatus);
        // When Revision is null, WriteString writes a JSON null value. The property is always
        // emitted, never skipped.
        writer.WriteString(PropName_revision, value.Revision);
        writer.WritePropertyName(PropName_updatedAt);
        // Goes through the NullableDateTimeOffset metadata, which writes null when there is no
        // value and otherwise the timestamp through the DateTimeOffset converter.
        global::System.Text.Json.JsonSerializer.Serialize(writer, value.UpdatedAt, NullableDateTimeOffset);
        writer.WritePropertyName(PropName_rounds);
        // Each array uses its own handler, and these calls run after WritePropertyName, so each
        // handler must emit exactly one JSON value.
        ImmutableArrayHudEconomyRoundSerializeHandler(writer, value.Rounds);
        writer.WritePropertyName(PropName_gaps);
        ImmutableArrayHudRecordingGapSerializeHandler(writer, value.Gaps);
        writer.WriteEndObject();
    }

    /// <summary>
    /// Positions 0 to 7 here must line up with the args indices in the creator lambda, because the
    /// deserializer places each value by Position. Only Revision and UpdatedAt are marked nullable,
    /// matching the two casts that lack `!`.
    /// </summary>
    private static JsonParameterInfoValues[] HudEconomyHistoryCtorParamInit() => new JsonParameterInfoValues[]{
        new JsonParameterInfoValues{ Name = "SchemaVersion", ParameterType = typeof(int), Position = 0, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
        new JsonParameterInfoValues{ Name = "MatchId", ParameterType = typeof(string), Position = 1, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
        new JsonParameterInfoValues{ Name = "Map", ParameterType = typeof(string), Position = 2, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
        new JsonParameterInfoValues{ Name = "Status", ParameterType = typeof(global::DORVIDEX.Live.Contracts.HudRoundHistoryStatus), Position = 3, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
        new JsonParameterInfoValues{ Name = "Revision", ParameterType = typeof(string), Position = 4, HasDefaultValue = false, DefaultValue = null, IsNullable = true },
        new JsonParameterInfoValues{ Name = "UpdatedAt", ParameterType = typeof(global::System.DateTimeOffset?), Position = 5, HasDefaultValue = false, DefaultValue = null, IsNullable = true },
        new JsonParameterInfoValues{ Name = "Rounds", ParameterType = typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyRound>), Position = 6, HasDefaultValue = false, DefaultValue = null, IsNullable = false },
        new JsonParameterInfoValues{ Name = "Gaps", ParameterType = typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudRecordingGap>), Position = 7, HasDefaultValue = false, DefaultValue = null, IsNullable = false }
    };

    /// <summary>
    /// Caches HudEconomyPlayer type info the same way, fetching it from Options on first access and
    /// returning the stored field afterwards.
    /// </summary>
    public JsonTypeInfo<DORVIDEX.Live.Contracts.HudEconomyPlayer> HudEconomyPlayer => _HudEconomyPlayer ?? (_HudEconomyPlayer = (JsonTypeInfo<DORVIDEX.Live.Contracts.HudEconomyPlayer>)Options.GetTypeInfo(typeof(DORVIDEX.Live.Contracts.HudEconomyPlayer)));
}
