/*
 * Supplies System.Text.Json metadata and direct writers for the competition season, section,
 * sponsor and structure records in the HudSdkJson serializer context. Each record has a public
 * property that resolves its JsonTypeInfo once through Options and caches it. Each Create_ method
 * builds that metadata unless the options carry a custom converter for the type. The metadata ties
 * a positional constructor delegate to property and constructor-parameter descriptions.
 * Deserialization fills values only through that constructor, because every property setter
 * throws. Each serialize handler writes the fields in a fixed order, using the PropName_ names
 * shared across handlers.
 */
#nullable disable
#pragma warning disable CS0162
#pragma warning disable CS0219
#pragma warning disable CS0618
#pragma warning disable CS1591
#pragma warning disable SYSLIB1220
#pragma warning disable SYSLIB1224
#pragma warning disable IL2026
#pragma warning disable IL2067
#pragma warning disable IL2072
#pragma warning disable IL3050

namespace DORVIDEX.Hud.Sdk
{
    using System;
    using System.Buffers;
    using System.Buffers.Text;
    using System.Collections.Generic;
    using System.Numerics;
    using System.ComponentModel;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Nodes;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Converters;
    using System.Text.Json.Serialization.Metadata;

    using DORVIDEX.Live.Contracts;

    public partial class HudSdkJson : JsonSerializerContext
    {
        /// <summary>
        /// Writes a season as one JSON object with Id, CompetitionId and Name, in that order. A
        /// null season becomes a JSON null token rather than an empty object.
        /// </summary>
        private void ManagedCompetitionSeasonSerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::DORVIDEX.Live.Contracts.ManagedCompetitionSeason value)
        {
            // Returning right after WriteNullValue keeps the writer balanced, because no
            // start-object token was opened.
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            // Each string is written through a shared PropName_ field, so the handlers here that
            // write Id or Name all emit the same property name.
            writer.WriteStartObject();
            writer.WriteString(PropName_id, value.Id);
            writer.WriteString(PropName_competitionId, value.CompetitionId);
            writer.WriteString(PropName_name, value.Name);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Describes the three season constructor parameters, whose positions must match the
        /// indexes that the season constructor delegate casts from its args array. Reordering
        /// entries without changing that delegate would pass values into the wrong parameters.
        /// </summary>
        private static JsonParameterInfoValues[] ManagedCompetitionSeasonCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                // Position 0 means a value read for this parameter lands in args[0] before the
                // constructor is invoked.
                Name = "Id",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "CompetitionId",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
        };
        /// <summary>
        /// Resolves the section metadata on first access and stores it in the backing field through
        /// ??=, so later reads skip the Options lookup. The cast assumes Options returns the typed
        /// JsonTypeInfo for this exact type.
        /// </summary>
        public JsonTypeInfo<global::DORVIDEX.Live.Contracts.ManagedCompetitionSection> ManagedCompetitionSection
        {
            get => _ManagedCompetitionSection ??= (JsonTypeInfo<global::DORVIDEX.Live.Contracts.ManagedCompetitionSection>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.ManagedCompetitionSection));
        }

        /// <summary>
        /// Builds section metadata for the given options. When no runtime custom converter applies,
        /// it builds object metadata whose only way to create an instance is the three-argument
        /// constructor.
        /// </summary>
        private JsonTypeInfo<global::DORVIDEX.Live.Contracts.ManagedCompetitionSection> Create_ManagedCompetitionSection(JsonSerializerOptions options)
        {
            // If the options hold a converter for this type, the helper returns metadata built
            // around that converter, and the object description below is skipped entirely.
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.ManagedCompetitionSection>(options, out JsonTypeInfo<global::DORVIDEX.Live.Contracts.ManagedCompetitionSection> jsonTypeInfo))
            {
                // ObjectCreator stays null, so no parameterless creation path exists. For example,
                // reading a section object fills args as [Id, Name, Kind], and the delegate then
                // calls the constructor with those three values cast back to their types.
                JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.ManagedCompetitionSection> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = args => new global::DORVIDEX.Live.Contracts.ManagedCompetitionSection((string)args[0], (string)args[1], (global::DORVIDEX.Live.Contracts.CompetitionSectionKind)args[2]),
                    PropertyMetadataInitializer = _ => ManagedCompetitionSectionPropInit(options),
                    ConstructorParameterMetadataInitializer = ManagedCompetitionSectionCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(global::DORVIDEX.Live.Contracts.ManagedCompetitionSection).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[]{typeof(string), typeof(string), typeof(global::DORVIDEX.Live.Contracts.CompetitionSectionKind)}, null),
                    SerializeHandler = ManagedCompetitionSectionSerializeHandler,
                };

                // NumberHandling is reset to null after creation, so the type carries no
                // number-handling override of its own.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::DORVIDEX.Live.Contracts.ManagedCompetitionSection>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // Both branches set this context as the originating resolver, so metadata from the
            // converter branch is marked the same way as object metadata.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Builds the property list for Id, Name and Kind in that order. Each getter reads straight
        /// from the record, and each setter throws, so reads still succeed while values can only
        /// arrive through the constructor.
        /// </summary>
        private static JsonPropertyInfo[] ManagedCompetitionSectionPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[3];

            // The Id getter casts the boxed object to the section type. Passing an instance of any
            // other type would fail at that cast.
            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.ManagedCompetitionSection),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.ManagedCompetitionSection)obj).Id,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.ManagedCompetitionSection).GetProperty("Id", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Type.EmptyTypes, null),
            };
            // Marking both getter and setter as non-nullable records Id as a non-null string in
            // the metadata.
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.ManagedCompetitionSection),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.ManagedCompetitionSection)obj).Name,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.ManagedCompetitionSection).GetProperty("Name", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Type.EmptyTypes, null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            // Kind is described with its own enum type, so converting its value goes through the
            // metadata for that type rather than a string converter.
            var info2 = new JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.CompetitionSectionKind>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.ManagedCompetitionSection),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.ManagedCompetitionSection)obj).Kind,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Kind",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.ManagedCompetitionSection).GetProperty("Kind", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::DORVIDEX.Live.Contracts.CompetitionSectionKind), Type.EmptyTypes, null),
            };
            // Unlike the two string properties, Kind gets no nullability flags set here, since it
            // is typed as the enum itself.
            properties[2] = JsonMetadataServices.CreatePropertyInfo<global::DORVIDEX.Live.Contracts.CompetitionSectionKind>(options, info2);

            return properties;
        }

        /// <summary>
        /// Writes a section as an object with Id, Name and Kind. The first two are written inline
        /// as strings, and Kind is handed to the serializer with the context's
        /// CompetitionSectionKind metadata.
        /// </summary>
        private void ManagedCompetitionSectionSerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::DORVIDEX.Live.Contracts.ManagedCompetitionSection value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_id, value.Id);
            writer.WriteString(PropName_name, value.Name);
            // The name is written on its own first, because the nested Serialize call writes only
            // the value into the already open object.
            writer.WritePropertyName(PropName_kind);
            // Passing the CompetitionSectionKind member makes the enum's output format follow
            // whatever converter that metadata carries, instead of being fixed here.
            JsonSerializer.Serialize(writer, value.Kind, CompetitionSectionKind);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Lists Id, Name and Kind at positions 0 to 2, matching the casts in the section
        /// constructor delegate. Kind uses the enum type, so args[2] must hold a
        /// CompetitionSectionKind value.
        /// </summary>
        private static JsonParameterInfoValues[] ManagedCompetitionSectionCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "Id",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Kind",
                ParameterType = typeof(global::DORVIDEX.Live.Contracts.CompetitionSectionKind),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
        };
        /// <summary>
        /// Caches the sponsor metadata on first read, resolving it through Options, the same way as
        /// the section property.
        /// </summary>
        public JsonTypeInfo<global::DORVIDEX.Live.Contracts.ManagedCompetitionSponsor> ManagedCompetitionSponsor
        {
            get => _ManagedCompetitionSponsor ??= (JsonTypeInfo<global::DORVIDEX.Live.Contracts.ManagedCompetitionSponsor>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.ManagedCompetitionSponsor));
        }

        /// <summary>
        /// Builds sponsor metadata around a three-string constructor unless a runtime custom
        /// converter for the sponsor type is found.
        /// </summary>
        private JsonTypeInfo<global::DORVIDEX.Live.Contracts.ManagedCompetitionSponsor> Create_ManagedCompetitionSponsor(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.ManagedCompetitionSponsor>(options, out JsonTypeInfo<global::DORVIDEX.Live.Contracts.ManagedCompetitionSponsor> jsonTypeInfo))
            {
                // The constructor delegate reads args as [Id, Name, Image].
                // ConstructorAttributeProviderFactory looks up the matching (string, string,
                // string) constructor only when attribute data is requested.
                JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.ManagedCompetitionSponsor> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = args => new global::DORVIDEX.Live.Contracts.ManagedCompetitionSponsor((string)args[0], (string)args[1], (string)args[2]),
                    PropertyMetadataInitializer = _ => ManagedCompetitionSponsorPropInit(options),
                    ConstructorParameterMetadataInitializer = ManagedCompetitionSponsorCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(global::DORVIDEX.Live.Contracts.ManagedCompetitionSponsor).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[]{typeof(string), typeof(string), typeof(string)}, null),
                    SerializeHandler = ManagedCompetitionSponsorSerializeHandler,
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::DORVIDEX.Live.Contracts.ManagedCompetitionSponsor>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Describes Id, Name and Image as read-only string properties, each marked non-nullable
        /// for both getting and setting.
        /// </summary>
        private static JsonPropertyInfo[] ManagedCompetitionSponsorPropInit(JsonSerializerOptions options)
        {
            JsonPropertyInfo[] properties = new JsonPropertyInfo[3];

            var info0 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.ManagedCompetitionSponsor),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.ManagedCompetitionSponsor)obj).Id,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.ManagedCompetitionSponsor).GetProperty("Id", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Type.EmptyTypes, null),
            };
            properties[0] = JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.ManagedCompetitionSponsor),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.ManagedCompetitionSponsor)obj).Name,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.ManagedCompetitionSponsor).GetProperty("Name", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Type.EmptyTypes, null),
            };
            properties[1] = JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            // Image follows the same pattern as Id and Name: a getter cast to the sponsor type and
            // a setter that throws on any write.
            var info2 = new JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.ManagedCompetitionSponsor),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.ManagedCompetitionSponsor)obj).Image,
                Setter = static (obj, value) => throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Image",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.ManagedCompetitionSponsor).GetProperty("Image", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(string), Type.EmptyTypes, null),
            };
            properties[2] = JsonMetadataServices.CreatePropertyInfo<string>(options, info2);
            properties[2].IsGetNullable = false;
            properties[2].IsSetNullable = false;

            return properties;
        }

        /// <summary>
        /// Writes a sponsor object with Id, Name and Image as three plain strings, or a JSON null
        /// when the sponsor itself is null.
        /// </summary>
        private void ManagedCompetitionSponsorSerializeHandler(System.Text.Json.Utf8JsonWriter writer, global::DORVIDEX.Live.Contracts.ManagedCompetitionSponsor value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_id, value.Id);
            writer.WriteString(PropName_name, value.Name);
            writer.WriteString(PropName_image, value.Image);

            writer.WriteEndObject();
        }

        /// <summary>
        /// Positions 0 to 2 must stay aligned with the sponsor delegate's casts. Swapping Name and
        /// Image here would silently swap those values, because both are strings and no cast would
        /// fail.
        /// </summary>
        private static JsonParameterInfoValues[] ManagedCompetitionSponsorCtorParamInit() => new JsonParameterInfoValues[]
        {
            new JsonParameterInfoValues
            {
                Name = "Id",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
            new JsonParameterInfoValues
            {
                Name = "Image",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = default,
                IsNullable = false,
            },
        };
        /// <summary>
        /// Caches the structure metadata on first access, resolving it through Options the same way
        /// as the other records.
        /// </summary>
        public JsonTypeInfo<global::DORVIDEX.Live.Contracts.ManagedCompetitionStructure> ManagedCompetitionStructure
        {
            get => _ManagedCompetitionStructure ??= (JsonTypeInfo<global::DORVIDEX.Live.Contracts.ManagedCompetitionStructure>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.ManagedCompetitionStructure));
        }

        /// <summary>
        /// Builds structure metadata around a constructor that takes two read-only lists, one of
        /// seasons and one of structure sections.
        /// </summary>
        private JsonTypeInfo<global::DORVIDEX.Live.Contracts.ManagedCompetitionStructure> Create_ManagedCompetitionStructure(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.ManagedCompetitionStructure>(options, out JsonTypeInfo<global::DORVIDEX.Live.Contracts.ManagedCompetitionStructure> jsonTypeInfo))
            {
                // The delegate casts args[0] and args[1] to IReadOnlyList interfaces. Whatever
                // collection deserialization produces for those parameters must implement those
                // interfaces, or the casts throw.
                JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.ManagedCompetitionStructure> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = args => new global::DORVIDEX.Live.Contracts.ManagedCompetitionStructure((global::System.Collections.Generic.IReadOnlyList<global::DORVIDEX.Live.Contracts.ManagedCompetitionSeason>)args[0], (global::System.Collections.Generic.IReadOnlyList<global::DORVIDEX.Live.Contracts.ManagedCompetitionStructureSection>)args[1]),
                    PropertyMetadataInitializer = _ => ManagedCompetitionStructurePropInit(options),
                    ConstructorParameterMetadataInitializer = ManagedCompetitionStructureCtorParamInit,
                    ConstructorAttributeProviderFactory = () => typeof(global::DORVIDEX.Live.Contracts.ManagedCompetitionStructure).GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[]{typeof(global::System.Collections.Generic.IReadOnlyList<global::DORVIDEX.Live.Contracts.ManagedCompetitionSeason>), typeof(global::System.Collections.Generic.IReadOnlyList<global::DORVIDEX.Live.Contracts.ManagedCompetitionStructureSection>)}, null),
                    SerializeHandler = ManagedCompetitionStructureSerializeHandler,
                };

                // As with the other records, the created metadata has its number handling cleared,
                // so only the options decide how numbers are handled.
                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::DORVIDEX.Live.Contracts.ManagedCompetitionStructure>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            // Setting the resolver on this path as well keeps structure metadata attributed to
            // this context, even when it comes from a custom converter.
            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
