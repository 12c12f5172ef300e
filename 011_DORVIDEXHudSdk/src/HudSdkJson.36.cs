/*
 * Supplies System.Text.Json metadata for immutable arrays of int and string, DateTimeOffset, Guid,
 * JsonElement, int, long, uint, string and the nullable forms of several of these, inside the
 * HudSdkJson serializer context. Each public property reads its metadata once through
 * Options.GetTypeInfo and caches it in a backing field. Each Create_ method builds the metadata
 * for one type. It first asks TryGetTypeInfoForRuntimeCustomConverter whether a converter
 * registered in options.Converters accepts the type, and only if none does it falls back to a
 * built-in converter or collection description from JsonMetadataServices. Both paths end by
 * setting OriginatingResolver to this context, and GetTypeInfo answers lookups through
 * Options.TryGetTypeInfo.
 */
#nullable enable
#pragma warning disable CS0162, CS0219, CS1591

namespace DORVIDEX.Hud.Sdk
{
    public partial class HudSdkJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        /// <summary>
        /// Builds metadata for ImmutableArray&lt;int&gt;. A converter found in options takes
        /// precedence. Otherwise the array is described as an immutable collection: on read, the
        /// elements are gathered first and the array is built from them in one step, and on write,
        /// ImmutableArrayInt32SerializeHandler emits the elements directly.
        /// </summary>
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Immutable.ImmutableArray<int>> Create_ImmutableArrayInt32(global::System.Text.Json.JsonSerializerOptions options)
        {
            // The runtime-converter check runs first so that a converter the caller registered on
            // options overrides the built-in collection handling. When it succeeds, the whole
            // block below is skipped and only OriginatingResolver is set.
            if (!TryGetTypeInfoForRuntimeCustomConverter<System.Collections.Immutable.ImmutableArray<int>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Immutable.ImmutableArray<int>> jsonTypeInfo))
            {
                // ObjectCreator yields the default, uninitialized ImmutableArray. SerializeHandler
                // supplies the writer used on the serialize side.
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<System.Collections.Immutable.ImmutableArray<int>> objectInfo = new()
                {
                    ObjectCreator = static () => default(System.Collections.Immutable.ImmutableArray<int>),
                    SerializeHandler = ImmutableArrayInt32SerializeHandler
                };

                // The two type arguments name the collection type and its element type, so the
                // elements are read as int values before the range function runs.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateImmutableEnumerableInfo<System.Collections.Immutable.ImmutableArray<int>, int>(
                    options,
                    objectInfo,
                    createRangeFunc: static values => System.Collections.Immutable.ImmutableArray.CreateRange(values));

                // Leaving NumberHandling null sets no per-type number handling, so whatever the
                // options specify applies instead.
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }

            // Set on both branches, so metadata that wraps a custom converter is tagged with this
            // context exactly like the built-in metadata.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes the array as one JSON array of numbers, in element order. For example, an array
        /// holding 4 and 7 is written as [4,7], and an empty array is written as [].
        /// </summary>
        private void ImmutableArrayInt32SerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, System.Collections.Immutable.ImmutableArray<int> value)
        {
            writer.WriteStartArray();

            // foreach over an ImmutableArray uses its struct enumerator, so this loop does not
            // allocate an enumerator object.
            foreach (int item in value)
            {
                writer.WriteNumberValue(item);
            }

            writer.WriteEndArray();
        }
        /// <summary>
        /// The first read fetches the metadata from Options and stores it in _ImmutableArrayString,
        /// and later reads return that stored instance. The cast relies on Options returning
        /// metadata typed for ImmutableArray&lt;string&gt;.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Immutable.ImmutableArray<string>> ImmutableArrayString
        {
            get => _ImmutableArrayString ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Immutable.ImmutableArray<string>>)Options.GetTypeInfo(typeof(System.Collections.Immutable.ImmutableArray<string>));
        }

        /// <summary>
        /// Follows the same steps as Create_ImmutableArrayInt32, with string elements in place of
        /// int. The same createRangeFunc builds the array from the collected strings on read.
        /// </summary>
        private System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Immutable.ImmutableArray<string>> Create_ImmutableArrayString(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<System.Collections.Immutable.ImmutableArray<string>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<System.Collections.Immutable.ImmutableArray<string>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<System.Collections.Immutable.ImmutableArray<string>> objectInfo = new()
                {
                    ObjectCreator = static () => default(System.Collections.Immutable.ImmutableArray<string>),
                    SerializeHandler = ImmutableArrayStringSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateImmutableEnumerableInfo<System.Collections.Immutable.ImmutableArray<string>, string>(
                    options,
                    objectInfo,
                    createRangeFunc: static values => System.Collections.Immutable.ImmutableArray.CreateRange(values));

                // As in the int version, a null NumberHandling leaves number handling to the
                // options.
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Writes each element as a JSON string, in element order.
        /// </summary>
        private void ImmutableArrayStringSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, System.Collections.Immutable.ImmutableArray<string> value)
        {
            writer.WriteStartArray();

            // Elements are typed string? because the array may contain nulls. WriteStringValue
            // writes JSON null for them, so an array holding "a" and null is written as
            // ["a",null].
            foreach (string? item in value)
            {
                writer.WriteStringValue(item);
            }

            writer.WriteEndArray();
        }
        /// <summary>
        /// Cached on first read in _DateTimeOffset, in the same way as the other properties.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset> DateTimeOffset
        {
            get => _DateTimeOffset ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset>)Options.GetTypeInfo(typeof(global::System.DateTimeOffset));
        }

        /// <summary>
        /// DateTimeOffset is described as a plain value: without a custom converter, the built-in
        /// DateTimeOffsetConverter does all reading and writing, and no object or collection
        /// metadata is built.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset> Create_DateTimeOffset(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateTimeOffset>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.DateTimeOffset>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.DateTimeOffsetConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset?> NullableDateTimeOffset
        {
            // The runtime type is Nullable<DateTimeOffset>, which is distinct from DateTimeOffset,
            // so it has its own cache field and metadata.
            get => _NullableDateTimeOffset ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset?>)Options.GetTypeInfo(typeof(global::System.DateTimeOffset?));
        }

        /// <summary>
        /// For DateTimeOffset?, GetNullableConverter derives the converter from the underlying
        /// DateTimeOffset type. A JSON null maps to a null value, and any other token is read as a
        /// DateTimeOffset.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset?> Create_NullableDateTimeOffset(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.DateTimeOffset?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.DateTimeOffset?> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter<global::System.DateTimeOffset?> converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::System.DateTimeOffset>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.DateTimeOffset?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid> Guid
        {
            // Cached on first read in _Guid.
            get => _Guid ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid>)Options.GetTypeInfo(typeof(global::System.Guid));
        }

        /// <summary>
        /// Without a custom converter, Guid values go through the built-in GuidConverter as plain
        /// JSON values.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid> Create_Guid(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Guid>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Guid> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Guid>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GuidConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement> JsonElement
        {
            // Cached on first read in _JsonElement.
            get => _JsonElement ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement>)Options.GetTypeInfo(typeof(global::System.Text.Json.JsonElement));
        }

        /// <summary>
        /// JsonElement uses the built-in JsonElementConverter, which reads and writes an arbitrary
        /// JSON value as a JsonElement rather than mapping it to a typed object.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement> Create_JsonElement(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Text.Json.JsonElement>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Text.Json.JsonElement>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.JsonElementConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement?> NullableJsonElement
        {
            get => _NullableJsonElement ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement?>)Options.GetTypeInfo(typeof(global::System.Text.Json.JsonElement?));
        }

        /// <summary>
        /// JsonElement? gets a converter derived through GetNullableConverter from JsonElement,
        /// following the same steps as the other nullable value types.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement?> Create_NullableJsonElement(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Text.Json.JsonElement?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Text.Json.JsonElement?> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter<global::System.Text.Json.JsonElement?> converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<global::System.Text.Json.JsonElement>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<global::System.Text.Json.JsonElement?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Int32
        {
            // Cached on first read in _Int32.
            get => _Int32 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int>)Options.GetTypeInfo(typeof(int));
        }

        /// <summary>
        /// Without a custom converter, int values use the built-in Int32Converter.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> Create_Int32(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<int>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<int>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int32Converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> NullableInt32
        {
            get => _NullableInt32 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?>)Options.GetTypeInfo(typeof(int?));
        }

        /// <summary>
        /// int? wraps the int handling through GetNullableConverter, so a JSON null yields a null
        /// int?.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> Create_NullableInt32(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<int?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<int?> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter<int?> converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<int>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<int?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> Int64
        {
            get => _Int64 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long>)Options.GetTypeInfo(typeof(long));
        }

        /// <summary>
        /// Without a custom converter, long values use the built-in Int64Converter.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> Create_Int64(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<long>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<long>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.Int64Converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long?> NullableInt64
        {
            get => _NullableInt64 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long?>)Options.GetTypeInfo(typeof(long?));
        }

        /// <summary>
        /// long? is handled through GetNullableConverter over long, following the same steps as
        /// int?.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long?> Create_NullableInt64(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<long?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<long?> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.JsonConverter<long?> converter = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.GetNullableConverter<long>(options);
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<long?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// Nullable reference annotations do not exist at run time, so the lookup uses
        /// typeof(string) even though the property is typed as string?.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string?> String
        {
            get => _String ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string?>)Options.GetTypeInfo(typeof(string));
        }

        /// <summary>
        /// Without a custom converter, strings use the built-in StringConverter.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string?> Create_String(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<string?>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<string?> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<string?>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.StringConverter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<uint> UInt32
        {
            get => _UInt32 ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<uint>)Options.GetTypeInfo(typeof(uint));
        }

        /// <summary>
        /// Without a custom converter, uint values use the built-in UInt32Converter. Unlike int and
        /// long, uint has no nullable variant in this list.
        /// </summary>
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<uint> Create_UInt32(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<uint>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<uint> jsonTypeInfo))
            {
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<uint>(options, global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.UInt32Converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        /// <summary>
        /// The value is taken from s_defaultOptions once, when the instance is created.
        /// </summary>
        protected override global::System.Text.Json.JsonSerializerOptions GeneratedSerializerOptions { get; } = s_defaultOptions;
        /// <summary>
        /// The parameterless constructor passes null to the base, while the other constructor
        /// passes the caller's options.
        /// </summary>
        public HudSdkJson() : base(null) { }
        public HudSdkJson(global::System.Text.Json.JsonSerializerOptions options) : base(options) { }

        /// <summary>
        /// Returns true with value metadata that wraps the matching converter, or false when no
        /// registered converter accepts the type. On false, the out value is only a placeholder,
        /// and every Create_ method here assigns its own metadata in that case.
        /// </summary>
        private static bool TryGetTypeInfoForRuntimeCustomConverter<TJsonMetadataType>(global::System.Text.Json.JsonSerializerOptions options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<TJsonMetadataType> jsonTypeInfo)
        {
            global::System.Text.Json.Serialization.JsonConverter? converter = GetRuntimeConverterForType(typeof(TJsonMetadataType), options);
            if (converter != null)
            {
                // Value metadata treats the type as opaque: the custom converter handles all
                // reading and writing, so no collection or property metadata is built for it.
                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateValueInfo<TJsonMetadataType>(options, converter);
                return true;
            }

            // The null-forgiving null only satisfies the out assignment. Callers must not use it
            // when the method returns false.
            jsonTypeInfo = null!;
            return false;
        }

        /// <summary>
        /// Scans options.Converters in list order, and the first converter whose CanConvert accepts
        /// the type wins. For example, if converters A and B both accept Guid, A is used and B is
        /// ignored. Returns null when none match.
        /// </summary>
        private static global::System.Text.Json.Serialization.JsonConverter? GetRuntimeConverterForType(global::System.Type type, global::System.Text.Json.JsonSerializerOptions options)
        {
            for (int i = 0; i < options.Converters.Count; i++)
            {
                global::System.Text.Json.Serialization.JsonConverter? converter = options.Converters[i];
                // The null-conditional call skips null entries in the list, and comparing with
                // true treats those entries as non-matching.
                if (converter?.CanConvert(type) == true)
                {
                    // Validation is switched off because CanConvert was just checked on the line
                    // above.
                    return ExpandConverter(type, converter, options, validateCanConvert: false);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns a converter that can handle the type directly. A factory is asked to create the
        /// concrete converter for the type, and ordinary converters are returned as they are.
        /// </summary>
        private static global::System.Text.Json.Serialization.JsonConverter ExpandConverter(global::System.Type type, global::System.Text.Json.Serialization.JsonConverter converter, global::System.Text.Json.JsonSerializerOptions options, bool validateCanConvert = true)
        {
            // CanConvert is checked here only when the caller has not already done so.
            if (validateCanConvert && !converter.CanConvert(type))
            {
                throw new global::System.InvalidOperationException($"The converter '{converter.GetType()}' is not compatible with the type '{type}'.");
            }
            if (converter is global::System.Text.Json.Serialization.JsonConverterFactory factory)
            {
                // The null-forgiving operator only quiets the nullability warning. The next line
                // still checks for null.
                converter = factory.CreateConverter(type, options)!;
                // A factory that returns null or another factory cannot serialize anything itself,
                // so either result is rejected with an InvalidOperationException naming the
                // factory type.
                if (converter is null || converter is global::System.Text.Json.Serialization.JsonConverterFactory)
                    throw new global::System.InvalidOperationException($"The converter '{factory.GetType()}' cannot return null or a JsonConverterFactory instance.");
            }

            return converter!;
        }

        /// <summary>
        /// Looks the type up through Options and returns the result. The success flag from
        /// TryGetTypeInfo is discarded, so the method returns null when Options has no metadata for
        /// the type.
        /// </summary>
        public override global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? GetTypeInfo(global::System.Type type)
        {
            Options.TryGetTypeInfo(type, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo? typeInfo);
            return typeInfo;
        }
    }
}
