#pragma warning disable CS0162, CS0219, CS0612, CS0618, CS1591, CS8073, CS8619, CS8620, CS8631, CS8632, CS8669

namespace DORVIDEX.Hud.Sdk
{
    using System;
    using System.Collections.Generic;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    using System.Runtime.CompilerServices;
    using DORVIDEX.Live.Contracts;

    public partial class HudSdkJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] ManagedCompetitionPropInit(global::System.Text.Json.JsonSerializerOptions options)
        {
            var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[10];

            var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.ManagedCompetition),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.ManagedCompetition)obj).Id,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Id",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.ManagedCompetition).GetProperty("Id", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);
            properties[0].IsGetNullable = false;
            properties[0].IsSetNullable = false;

            var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.ManagedCompetition),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.ManagedCompetition)obj).Name,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Name",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.ManagedCompetition).GetProperty("Name", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info1);
            properties[1].IsGetNullable = false;
            properties[1].IsSetNullable = false;

            var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.ManagedCompetition),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.ManagedCompetition)obj).SeasonId,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "SeasonId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.ManagedCompetition).GetProperty("SeasonId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info2);

            var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.ManagedCompetition),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.ManagedCompetition)obj).SeasonName,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "SeasonName",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.ManagedCompetition).GetProperty("SeasonName", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info3);

            var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::DORVIDEX.Live.Contracts.ManagedCompetitionSection>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.ManagedCompetition),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.ManagedCompetition)obj).Sections,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Sections",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.ManagedCompetition).GetProperty("Sections", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::DORVIDEX.Live.Contracts.ManagedCompetitionSection>), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::DORVIDEX.Live.Contracts.ManagedCompetitionSection>>(options, info4);
            properties[4].IsGetNullable = false;
            properties[4].IsSetNullable = false;

            var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.ManagedCompetition),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.ManagedCompetition)obj).Round,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Round",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.ManagedCompetition).GetProperty("Round", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info5);

            var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.ManagedCompetition),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.ManagedCompetition)obj).Logo,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Logo",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.ManagedCompetition).GetProperty("Logo", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info6);

            var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Generic.IReadOnlyList<global::DORVIDEX.Live.Contracts.ManagedCompetitionSponsor>?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.ManagedCompetition),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.ManagedCompetition)obj).Sponsors,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Sponsors",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.ManagedCompetition).GetProperty("Sponsors", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Generic.IReadOnlyList<global::DORVIDEX.Live.Contracts.ManagedCompetitionSponsor>), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Generic.IReadOnlyList<global::DORVIDEX.Live.Contracts.ManagedCompetitionSponsor>?>(options, info7);

            var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.ManagedCompetition),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.ManagedCompetition)obj).SectionId,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "SectionId",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.ManagedCompetition).GetProperty("SectionId", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string?>(options, info8);

            var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.ManagedCompetitionStructure?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.ManagedCompetition),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.ManagedCompetition)obj).Structure,
                Setter = static (obj, value) => throw new System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                PropertyName = "Structure",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.ManagedCompetition).GetProperty("Structure", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::DORVIDEX.Live.Contracts.ManagedCompetitionStructure), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::DORVIDEX.Live.Contracts.ManagedCompetitionStructure?>(options, info9);

            return properties;
        }

        private void ManagedCompetitionSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::DORVIDEX.Live.Contracts.ManagedCompetition? value)
        {
            if (value == null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();
            writer.WriteString(PropName_id, value.Id);
            writer.WriteString(PropName_name, value.Name);
            writer.WriteString(PropName_seasonId, value.SeasonId);
            writer.WriteString(PropName_seasonName, value.SeasonName);
            writer.WritePropertyName(PropName_sections);
            IReadOnlyListManagedCompetitionSectionSerializeHandler(writer, value.Sections);
            writer.WriteString(PropName_round, value.Round);
            writer.WriteString(PropName_logo, value.Logo);
            writer.WritePropertyName(PropName_sponsors);
            IReadOnlyListManagedCompetitionSponsorSerializeHandler(writer, value.Sponsors);
            writer.WriteString(PropName_sectionId, value.SectionId);
            writer.WritePropertyName(PropName_structure);
            ManagedCompetitionStructureSerializeHandler(writer, value.Structure);
            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] ManagedCompetitionCtorParamInit() => new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
        {
            new()
            {
                Name = "Id",
                ParameterType = typeof(string),
                Position = 0,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Name",
                ParameterType = typeof(string),
                Position = 1,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "SeasonId",
                ParameterType = typeof(string),
                Position = 2,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "SeasonName",
                ParameterType = typeof(string),
                Position = 3,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Sections",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::DORVIDEX.Live.Contracts.ManagedCompetitionSection>),
                Position = 4,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = false,
            },
            new()
            {
                Name = "Round",
                ParameterType = typeof(string),
                Position = 5,
                HasDefaultValue = false,
                DefaultValue = null,
                IsNullable = true,
            },
            new()
            {
                Name = "Logo",
                ParameterType = typeof(string),
                Position = 6,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Sponsors",
                ParameterType = typeof(global::System.Collections.Generic.IReadOnlyList<global::DORVIDEX.Live.Contracts.ManagedCompetitionSponsor>),
                Position = 7,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "SectionId",
                ParameterType = typeof(string),
                Position = 8,
                IsNullable = true,
                IsMemberInitializer = true,
            },
            new()
            {
                Name = "Structure",
                ParameterType = typeof(global::DORVIDEX.Live.Contracts.ManagedCompetitionStructure),
                Position = 9,
                IsNullable = true,
                IsMemberInitializer = true,
            },
        };
        /// <summary>
        /// The JsonTypeInfo for global::DORVIDEX.Live.Contracts.ManagedCompetitionSeason.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.ManagedCompetitionSeason> ManagedCompetitionSeason
        {
            get => _ManagedCompetitionSeason ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.ManagedCompetitionSeason>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.ManagedCompetitionSeason));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.ManagedCompetitionSeason> Create_ManagedCompetitionSeason(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.ManagedCompetitionSeason>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::DORVIDEX.Live.Contracts.ManagedCompetitionSeason> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.ManagedCompetitionSeason> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::DORVIDEX.Live.Contracts.ManagedCompetitionSeason((string)args[0], (string?)args[1], (string?)args[2]),
                    PropertyMetadataInitializer = _ => ManagedCompetitionSeasonPropInit(options),
                    ConstructorParameterMetadataInitializer = ManagedCompetitionSeasonCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.ManagedCompetitionSeason).GetConstructor(global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(string), typeof(string), typeof(string) }, null),
                    SerializeHandler = ManagedCompetitionSeasonSerializeHandler
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateObjectInfo<global::DORVIDEX.Live.Contracts.ManagedCompetitionSeason>(options, objectInfo);
                jsonTypeInfo.NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
#pragma warning restore CS0162, CS0219, CS0612, CS0618, CS1591, CS8073, CS8619, CS8620, CS8631, CS8632, CS8669
