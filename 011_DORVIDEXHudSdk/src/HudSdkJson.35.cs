/*
 * Provides System.Text.Json metadata and direct writers for the HUD contract types and the
 * collection shapes they use. Each collection type follows one pattern: a public property lazily
 * asks Options.GetTypeInfo for its JsonTypeInfo and caches it, and a private Create_ method builds
 * that metadata when TryGetTypeInfoForRuntimeCustomConverter returns false. In that case a private
 * SerializeHandler writes the collection straight to a Utf8JsonWriter as a JSON array. Each
 * element is written by a per-element handler or by the serializer. Nullable wrappers get no
 * handler and use a converter built around the underlying array's converter.
 */
#nullable enable annotations
#nullable disable warnings // Auto-generated code defaults to 'warnings disable'

namespace DORVIDEX.Hud.Sdk
{
    // Camel-case naming applies to property names that carry no name of their own, so a member
    // named RoundNumber is read and written as roundNumber. The serializable list names the root
    // types callers can pass to this context, including raw JsonElement and plain string.
    [global::System.Text.Json.Serialization.JsonSourceGenerationOptionsAttribute(PropertyNamingPolicy = global::System.Text.Json.Serialization.JsonKnownNamingPolicy.CamelCase)]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::DORVIDEX.Live.Contracts.LiveSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::DORVIDEX.Live.Contracts.HudMessageV3))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::DORVIDEX.Live.Contracts.KillFeedEntry))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::DORVIDEX.Live.Contracts.HudSessionMessageV3))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::DORVIDEX.Live.Contracts.HudRoundHistory))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::DORVIDEX.Live.Contracts.HudMapAnalysis))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::DORVIDEX.Live.Contracts.HudCombatRound))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::DORVIDEX.Live.Contracts.HudEconomyHistory))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::DORVIDEX.Live.Contracts.HudRecordingSnapshot))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::DORVIDEX.Live.Contracts.HudRecordingMessage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::DORVIDEX.Live.Contracts.HudRecordingSelection))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::DORVIDEX.Live.Contracts.HudRecordingState))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::System.Text.Json.JsonElement))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(global::DORVIDEX.Live.Contracts.HudPanelMessage))]
    [global::System.Text.Json.Serialization.JsonSerializableAttribute(typeof(string))]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.Json.SourceGeneration", "10.0.15.2326")]
    public partial class HudSdkJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        // Writes a list of ManagedMatchMap values as one JSON array. The list is a reference type,
        // so it may be null and needs the check below; a null list becomes the JSON literal null,
        // not an empty array.
        private void IReadOnlyListManagedMatchMapSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::DORVIDEX.Live.Contracts.ManagedMatchMap>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                // This return is needed: continuing would open an array for a null list, and the
                // foreach would then throw a NullReferenceException with the writer left
                // mid-array.
                return;
            }

            // Elements are written in the list's enumeration order. Each call to
            // ManagedMatchMapSerializeHandler has to emit exactly one JSON value, or the array
            // between the start and end tokens would be malformed.
            writer.WriteStartArray();
            foreach (global::DORVIDEX.Live.Contracts.ManagedMatchMap element in value)
            {
                ManagedMatchMapSerializeHandler(writer, element);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::DORVIDEX.Live.Contracts.ManagedVeto>> IReadOnlyListManagedVeto
        {
            // The field keyword refers to this property's own backing storage. The ??= assignment
            // keeps the first non-null JsonTypeInfo returned by Options.GetTypeInfo, so later
            // reads return that instance without another lookup. The cast is needed because
            // GetTypeInfo returns the non-generic JsonTypeInfo.
            get => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::DORVIDEX.Live.Contracts.ManagedVeto>>)Options.GetTypeInfo(typeof(global::System.Collections.Generic.IReadOnlyList<global::DORVIDEX.Live.Contracts.ManagedVeto>));
        }

        // Builds metadata for IReadOnlyList<ManagedVeto> against the options it will belong to. If
        // TryGetTypeInfoForRuntimeCustomConverter returns true, its out value is kept unchanged
        // and only the originating resolver is set. Otherwise, collection metadata is assembled
        // here from the handler below.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::DORVIDEX.Live.Contracts.ManagedVeto>> Create_IReadOnlyListManagedVeto(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Generic.IReadOnlyList<global::DORVIDEX.Live.Contracts.ManagedVeto>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Generic.IReadOnlyList<global::DORVIDEX.Live.Contracts.ManagedVeto>> jsonTypeInfo))
            {
                // ObjectCreator stays null because IReadOnlyList is an interface with no
                // constructor to call. SerializeHandler plugs in the array writer below, so
                // writing this list goes straight to the Utf8JsonWriter.
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Generic.IReadOnlyList<global::DORVIDEX.Live.Contracts.ManagedVeto>> objectInfo = new()
                {
                    ObjectCreator = null,
                    SerializeHandler = IReadOnlyListManagedVetoSerializeHandler
                };

                // CreateIEnumerableInfo takes both the collection type and its element type,
                // ManagedVeto, and combines them with the options and the creator/handler pair
                // above into one JsonTypeInfo.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateIEnumerableInfo<global::System.Collections.Generic.IReadOnlyList<global::DORVIDEX.Live.Contracts.ManagedVeto>, global::DORVIDEX.Live.Contracts.ManagedVeto>(options, objectInfo);
                // The zero value of JsonNumberHandling is Strict. Numbers inside this collection
                // are therefore read only from JSON number tokens and written as numbers, never as
                // quoted strings.
                jsonTypeInfo.NumberHandling = default;
            }

            // This assignment sits outside the if block, so it runs on both branches. Metadata
            // from the custom-converter path is also marked as coming from this context.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        // Same shape as the ManagedMatchMap writer. For a list of two vetoes the output is
        // [{...},{...}], an empty list gives [], and a null list gives null.
        private void IReadOnlyListManagedVetoSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Generic.IReadOnlyList<global::DORVIDEX.Live.Contracts.ManagedVeto>? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartArray();
            foreach (global::DORVIDEX.Live.Contracts.ManagedVeto element in value)
            {
                // ManagedVetoSerializeHandler writes one object per element directly, without
                // going back through JsonSerializer.
                ManagedVetoSerializeHandler(writer, element);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.FlamePoint>> ImmutableArrayFlamePoint
        {
            // Same lazy caching as the list property. The collection here is a struct, but the
            // cached JsonTypeInfo is a class, so ??= still works on the backing field.
            get => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.FlamePoint>>)Options.GetTypeInfo(typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.FlamePoint>));
        }

        // Unlike the list case, ImmutableArray<FlamePoint> is a value type, so this metadata
        // supplies a creator and a range factory instead of a null creator.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.FlamePoint>> Create_ImmutableArrayFlamePoint(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.FlamePoint>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.FlamePoint>> jsonTypeInfo))
            {
                // The creator returns default, the uninitialized ImmutableArray<FlamePoint>
                // struct. An immutable array cannot be filled item by item, so the final value
                // comes from the range factory passed below.
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.FlamePoint>> objectInfo = new()
                {
                    ObjectCreator = static () => default,
                    SerializeHandler = ImmutableArrayFlamePointSerializeHandler
                };

                // When reading, the items are gathered first and then handed to
                // ImmutableArray.CreateRange, which builds the array in one step. For the JSON [a,
                // b, c], the result holds a, b, c in that order with length 3.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateImmutableEnumerableInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.FlamePoint>, global::DORVIDEX.Live.Contracts.FlamePoint>(options, objectInfo, static sourceEnumerable => global::System.Collections.Immutable.ImmutableArray.CreateRange(sourceEnumerable));
                jsonTypeInfo.NumberHandling = default;
            }

            // Marks the metadata as coming from this context on both branches, as in the list
            // case.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        // There is no null check here: ImmutableArray<FlamePoint> is a struct and cannot be null,
        // so the writer always opens an array. The nullable form of this type has its own metadata
        // just below.
        private void ImmutableArrayFlamePointSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.FlamePoint> value)
        {
            writer.WriteStartArray();
            foreach (global::DORVIDEX.Live.Contracts.FlamePoint element in value)
            {
                // Each FlamePoint goes to FlamePointSerializeHandler, which writes directly to the
                // same writer, so the whole array is produced in one pass.
                FlamePointSerializeHandler(writer, element);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for using this context as the resolver for <see cref="global::System.Collections.Immutable.ImmutableArray&lt;global::DORVIDEX.Live.Contracts.FlamePoint&gt;" />
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.FlamePoint>>> NullableImmutableArrayFlamePoint
        {
            // Caches metadata for ImmutableArray<FlamePoint>? in the same lazy way. This is a
            // different type from the non-nullable array, so it gets its own cached instance.
            get => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.FlamePoint>>>)Options.GetTypeInfo(typeof(global::System.Nullable<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.FlamePoint>>));
        }

        // A nullable wrapper needs no creator, element handler or number setting. It is described
        // as a single value whose converter does all the reading and writing.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.FlamePoint>>> Create_NullableImmutableArrayFlamePoint(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Nullable<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.FlamePoint>>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.FlamePoint>>> jsonTypeInfo))
            {
                // GetNullableConverter wraps the converter these options hold for
                // ImmutableArray<FlamePoint>. A JSON null maps to a Nullable with no value, and an
                // array token is passed to the inner converter, so [p1, p2] becomes a two-element
                // array inside the Nullable.
                global::System.Text.Json.Serialization.JsonConverter converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.FlamePoint>>(options);
                // CreateValueInfo builds value metadata around that converter alone. Unlike the
                // collection branches, NumberHandling is left untouched on this path.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Nullable<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.FlamePoint>>>(options, converter);
            }

            // Set on both branches, so metadata from the custom-converter path carries this
            // context too.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GrenadeState>> ImmutableArrayGrenadeState
        {
            // Cached lookup for ImmutableArray<GrenadeState>, following the same
            // first-read-fills-the-field rule as the FlamePoint accessor.
            get => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GrenadeState>>)Options.GetTypeInfo(typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GrenadeState>));
        }

        // Same construction as the FlamePoint array, differing only in the element type,
        // GrenadeState.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GrenadeState>> Create_ImmutableArrayGrenadeState(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GrenadeState>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GrenadeState>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GrenadeState>> objectInfo = new()
                {
                    ObjectCreator = static () => default,
                    SerializeHandler = ImmutableArrayGrenadeStateSerializeHandler
                };

                // CreateRange keeps input order, so a JSON array of three grenade entries becomes
                // an immutable array of length 3 in the same order.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateImmutableEnumerableInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GrenadeState>, global::DORVIDEX.Live.Contracts.GrenadeState>(options, objectInfo, static sourceEnumerable => global::System.Collections.Immutable.ImmutableArray.CreateRange(sourceEnumerable));
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        // Writes the grenades as a JSON array with no null check, since the struct cannot be null.
        // An array with no elements produces [].
        private void ImmutableArrayGrenadeStateSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GrenadeState> value)
        {
            writer.WriteStartArray();
            foreach (global::DORVIDEX.Live.Contracts.GrenadeState element in value)
            {
                // GrenadeStateSerializeHandler emits one JSON value per element into the shared
                // writer.
                GrenadeStateSerializeHandler(writer, element);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for using this context as the resolver for <see cref="global::System.Collections.Immutable.ImmutableArray&lt;global::DORVIDEX.Live.Contracts.GrenadeState&gt;" />
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GrenadeState>>> NullableImmutableArrayGrenadeState
        {
            // Caches metadata for the nullable GrenadeState array separately from the non-nullable
            // one above.
            get => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GrenadeState>>>)Options.GetTypeInfo(typeof(global::System.Nullable<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GrenadeState>>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GrenadeState>>> Create_NullableImmutableArrayGrenadeState(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Nullable<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GrenadeState>>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Nullable<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GrenadeState>>> jsonTypeInfo))
            {
                // The inner converter for ImmutableArray<GrenadeState> comes from these options.
                // JSON null yields an empty Nullable, and any array is handed to that inner
                // converter.
                global::System.Text.Json.Serialization.JsonConverter converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GrenadeState>>(options);
                // The nullable array is described as one value handled entirely by the wrapping
                // converter.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Nullable<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GrenadeState>>>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GsiSection>> ImmutableArrayGsiSection
        {
            // Lazily caches metadata for ImmutableArray<GsiSection> on first read.
            get => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GsiSection>>)Options.GetTypeInfo(typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GsiSection>));
        }

        // Builds the GsiSection array metadata with the same creator, range factory and strict
        // number handling as the other immutable arrays.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GsiSection>> Create_ImmutableArrayGsiSection(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GsiSection>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GsiSection>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GsiSection>> objectInfo = new()
                {
                    ObjectCreator = static () => default,
                    SerializeHandler = ImmutableArrayGsiSectionSerializeHandler
                };

                // CreateRange builds the final array from the items read, keeping their order.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateImmutableEnumerableInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GsiSection>, global::DORVIDEX.Live.Contracts.GsiSection>(options, objectInfo, static sourceEnumerable => global::System.Collections.Immutable.ImmutableArray.CreateRange(sourceEnumerable));
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        // Writes the sections as a JSON array. It differs from its neighbours in how each element
        // is written.
        private void ImmutableArrayGsiSectionSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GsiSection> value)
        {
            writer.WriteStartArray();
            foreach (global::DORVIDEX.Live.Contracts.GsiSection element in value)
            {
                // Unlike the other handlers here, each element goes through
                // JsonSerializer.Serialize with the metadata returned by the GsiSection property.
                // Whatever converter or handler that metadata carries decides the output for each
                // section.
                global::System.Text.Json.JsonSerializer.Serialize(writer, element, GsiSection);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedPlayer>> ImmutableArrayHudAnalyzedPlayer
        {
            // Cached lookup for ImmutableArray<HudAnalyzedPlayer>, filled on first read.
            get => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedPlayer>>)Options.GetTypeInfo(typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedPlayer>));
        }

        // Builds the player array metadata; only the element type differs from the GrenadeState
        // case.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedPlayer>> Create_ImmutableArrayHudAnalyzedPlayer(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedPlayer>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedPlayer>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedPlayer>> objectInfo = new()
                {
                    ObjectCreator = static () => default,
                    SerializeHandler = ImmutableArrayHudAnalyzedPlayerSerializeHandler
                };

                // Items read from JSON are collected, then turned into one immutable array by
                // CreateRange.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateImmutableEnumerableInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedPlayer>, global::DORVIDEX.Live.Contracts.HudAnalyzedPlayer>(options, objectInfo, static sourceEnumerable => global::System.Collections.Immutable.ImmutableArray.CreateRange(sourceEnumerable));
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        // Writes the players in array order. Each element is one JSON value from
        // HudAnalyzedPlayerSerializeHandler, so two players give a two-item array.
        private void ImmutableArrayHudAnalyzedPlayerSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedPlayer> value)
        {
            writer.WriteStartArray();
            foreach (global::DORVIDEX.Live.Contracts.HudAnalyzedPlayer element in value)
            {
                HudAnalyzedPlayerSerializeHandler(writer, element);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedRound>> ImmutableArrayHudAnalyzedRound
        {
            // Cached lookup for ImmutableArray<HudAnalyzedRound>.
            get => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedRound>>)Options.GetTypeInfo(typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedRound>));
        }

        // Round array metadata follows the immutable-array pattern, with HudAnalyzedRound as the
        // element type.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedRound>> Create_ImmutableArrayHudAnalyzedRound(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedRound>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedRound>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedRound>> objectInfo = new()
                {
                    ObjectCreator = static () => default,
                    SerializeHandler = ImmutableArrayHudAnalyzedRoundSerializeHandler
                };

                // The range factory keeps the JSON order of rounds in the resulting array.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateImmutableEnumerableInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedRound>, global::DORVIDEX.Live.Contracts.HudAnalyzedRound>(options, objectInfo, static sourceEnumerable => global::System.Collections.Immutable.ImmutableArray.CreateRange(sourceEnumerable));
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        // Writes each round through HudAnalyzedRoundSerializeHandler between one start token and
        // one end token.
        private void ImmutableArrayHudAnalyzedRoundSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedRound> value)
        {
            writer.WriteStartArray();
            foreach (global::DORVIDEX.Live.Contracts.HudAnalyzedRound element in value)
            {
                HudAnalyzedRoundSerializeHandler(writer, element);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedTeam>> ImmutableArrayHudAnalyzedTeam
        {
            // Cached lookup for ImmutableArray<HudAnalyzedTeam>.
            get => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedTeam>>)Options.GetTypeInfo(typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedTeam>));
        }

        // Team array metadata uses the same creator, factory and strict number handling as the
        // other immutable arrays.
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedTeam>> Create_ImmutableArrayHudAnalyzedTeam(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedTeam>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedTeam>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedTeam>> objectInfo = new()
                {
                    ObjectCreator = static () => default,
                    SerializeHandler = ImmutableArrayHudAnalyzedTeamSerializeHandler
                };

                // CreateRange turns the collected teams into the final array, keeping their order.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateImmutableEnumerableInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedTeam>, global::DORVIDEX.Live.Contracts.HudAnalyzedTeam>(options, objectInfo, static sourceEnumerable => global::System.Collections.Immutable.ImmutableArray.CreateRange(sourceEnumerable));
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        // Writes teams as a JSON array with no null check, because the struct cannot be null.
        private void ImmutableArrayHudAnalyzedTeamSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedTeam> value)
        {
            writer.WriteStartArray();
            foreach (global::DORVIDEX.Live.Contracts.HudAnalyzedTeam element in value)
            {
                // HudAnalyzedTeamSerializeHandler writes each team as one JSON value.
                HudAnalyzedTeamSerializeHandler(writer, element);
            }

            writer.WriteEndArray();
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCarriedWeapon>> ImmutableArrayHudCarriedWeapon
        {
            // Lazily caches metadata for ImmutableArray<HudCarriedWeapon>. The first read stores
            // whatever Options.GetTypeInfo resolves for that type, and later reads reuse it.
            get => field ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCarriedWeapon>>)Options.GetTypeInfo(typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCarriedWeapon>));
        }
    }
}
