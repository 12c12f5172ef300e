#pragma warning disable CS0162 // Unreachable code
#pragma warning disable CS0219 // Variable assigned but never used

using System;
using System.Buffers;
using System.Collections.Immutable;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Schema;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Converters;
using System.Text.Json.Serialization.Metadata;
using DORVIDEX.Live.Contracts;
namespace DORVIDEX.Hud.Sdk
{
    public partial class HudSdkJson : global::System.Text.Json.Serialization.JsonSerializerContext, IJsonTypeInfoResolver
    {
        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] HudAnalyzedPlayerCtorParamInit()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new()
                {
                    Name = "SteamId",
                    ParameterType = typeof(string),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = false
                },
                new()
                {
                    Name = "Name",
                    ParameterType = typeof(string),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = true
                },
                new()
                {
                    Name = "Side",
                    ParameterType = typeof(global::DORVIDEX.Live.Contracts.TeamSide?),
                    Position = 2,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = true
                },
                new()
                {
                    Name = "TeamId",
                    ParameterType = typeof(string),
                    Position = 3,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = true
                },
                new()
                {
                    Name = "Kills",
                    ParameterType = typeof(int?),
                    Position = 4,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = true
                },
                new()
                {
                    Name = "HeadshotSampleKills",
                    ParameterType = typeof(int?),
                    Position = 5,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = true
                },
                new()
                {
                    Name = "HeadshotKills",
                    ParameterType = typeof(int?),
                    Position = 6,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = true
                },
                new()
                {
                    Name = "Damage",
                    ParameterType = typeof(int?),
                    Position = 7,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = true
                },
                new()
                {
                    Name = "BuyClass",
                    ParameterType = typeof(global::DORVIDEX.Live.Contracts.HudBuyClass),
                    Position = 8,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = false
                },
                new()
                {
                    Name = "BuyEquipmentValue",
                    ParameterType = typeof(int?),
                    Position = 9,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = true
                },
                new()
                {
                    Name = "Survived",
                    ParameterType = typeof(bool?),
                    Position = 10,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = true
                },
                new()
                {
                    Name = "SavedEquipmentValue",
                    ParameterType = typeof(int?),
                    Position = 11,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = true
                },
                new()
                {
                    Name = "SavedWeapons",
                    ParameterType = typeof(ImmutableArray<global::DORVIDEX.Live.Contracts.WeaponState>?),
                    Position = 12,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = true
                }
            };
        }

        public JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudAnalyzedRound> HudAnalyzedRound
        {
            get => _HudAnalyzedRound ??= (JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudAnalyzedRound>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.HudAnalyzedRound));
        }

        private JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudAnalyzedRound> Create_HudAnalyzedRound(JsonSerializerOptions options)
        {
        
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.HudAnalyzedRound>(options, out JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudAnalyzedRound> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.HudAnalyzedRound> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::DORVIDEX.Live.Contracts.HudAnalyzedRound(((int)args[0]), ((global::DORVIDEX.Live.Contracts.HudRecordedRoundStatus)args[1]), ((global::System.DateTimeOffset?)args[2]), ((global::System.DateTimeOffset?)args[3]), ((global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedPlayer>)args[4]), ((global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedTeam>)args[5])) { Combat = ((global::DORVIDEX.Live.Contracts.HudCombatRound)args[6]) },
                    PropertyMetadataInitializer = _ => HudAnalyzedRoundPropInit(options),
                    ConstructorParameterMetadataInitializer = HudAnalyzedRoundCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudAnalyzedRound).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[] { typeof(int), typeof(global::DORVIDEX.Live.Contracts.HudRecordedRoundStatus), typeof(global::System.DateTimeOffset?), typeof(global::System.DateTimeOffset?), typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedPlayer>), typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedTeam>) }, null),
                    SerializeHandler = HudAnalyzedRoundSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::DORVIDEX.Live.Contracts.HudAnalyzedRound>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private static JsonPropertyInfo[] HudAnalyzedRoundPropInit(JsonSerializerOptions options)

        {
            
            var properties = new JsonPropertyInfo[7];

            var info0 = new JsonPropertyInfoValues<int>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudAnalyzedRound),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudAnalyzedRound)obj).Number,
                Setter = static (obj, value) => { throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Number",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudAnalyzedRound).GetProperty("Number", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(int), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[0] = JsonMetadataServices.CreatePropertyInfo(options, info0);

            var info1 = new JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.HudRecordedRoundStatus>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudAnalyzedRound),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudAnalyzedRound)obj).Status,
                Setter = static (obj, value) => { throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Status",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudAnalyzedRound).GetProperty("Status", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::DORVIDEX.Live.Contracts.HudRecordedRoundStatus), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[1] = JsonMetadataServices.CreatePropertyInfo(options, info1);

            var info2 = new JsonPropertyInfoValues<global::System.DateTimeOffset?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudAnalyzedRound),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudAnalyzedRound)obj).BuyReceivedAt,
                Setter = static (obj, value) => { throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "BuyReceivedAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudAnalyzedRound).GetProperty("BuyReceivedAt", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.DateTimeOffset?), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[2] = JsonMetadataServices.CreatePropertyInfo(options, info2);

            var info3 = new JsonPropertyInfoValues<global::System.DateTimeOffset?>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudAnalyzedRound),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudAnalyzedRound)obj).EndReceivedAt,
                Setter = static (obj, value) => { throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "EndReceivedAt",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudAnalyzedRound).GetProperty("EndReceivedAt", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.DateTimeOffset?), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[3] = JsonMetadataServices.CreatePropertyInfo(options, info3);

            var info4 = new JsonPropertyInfoValues<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedPlayer>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudAnalyzedRound),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudAnalyzedRound)obj).Players,
                Setter = static (obj, value) => { throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Players",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudAnalyzedRound).GetProperty("Players", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedPlayer>), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[4] = JsonMetadataServices.CreatePropertyInfo(options, info4);

            var info5 = new JsonPropertyInfoValues<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedTeam>>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudAnalyzedRound),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudAnalyzedRound)obj).Teams,
                Setter = static (obj, value) => { throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = null,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Teams",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudAnalyzedRound).GetProperty("Teams", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedTeam>), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[5] = JsonMetadataServices.CreatePropertyInfo(options, info5);

            var info6 = new JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.HudCombatRound>
            {
                IsProperty = true,
                IsPublic = true,
                IsVirtual = false,
                DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudAnalyzedRound),
                Converter = null,
                Getter = static obj => ((global::DORVIDEX.Live.Contracts.HudAnalyzedRound)obj).Combat,
                Setter = static (obj, value) => { throw new InvalidOperationException("Setting init-only properties is not supported in source generation mode."); },
                IgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                HasJsonInclude = false,
                IsExtensionData = false,
                NumberHandling = null,
                PropertyName = "Combat",
                JsonPropertyName = null,
                AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudAnalyzedRound).GetProperty("Combat", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, typeof(global::DORVIDEX.Live.Contracts.HudCombatRound), global::System.Array.Empty<global::System.Type>(), null),
            };

            properties[6] = JsonMetadataServices.CreatePropertyInfo(options, info6);

            return properties;
        }

        private void HudAnalyzedRoundSerializeHandler(Utf8JsonWriter writer, global::DORVIDEX.Live.Contracts.HudAnalyzedRound? value)
        {
            if (value is null)
            {
                writer.WriteNullValue();
                return;
            }

            writer.WriteStartObject();

            writer.WriteNumber(PropName_number, value.Number);
            writer.WritePropertyName(PropName_status);
            JsonSerializer.Serialize(writer, value.Status, HudRecordedRoundStatus);
            writer.WritePropertyName(PropName_buyReceivedAt);
            JsonSerializer.Serialize(writer, value.BuyReceivedAt, NullableDateTimeOffset);
            writer.WritePropertyName(PropName_endReceivedAt);
            JsonSerializer.Serialize(writer, value.EndReceivedAt, NullableDateTimeOffset);
            writer.WritePropertyName(PropName_players);
            ImmutableArrayHudAnalyzedPlayerSerializeHandler(writer, value.Players);
            writer.WritePropertyName(PropName_teams);
            ImmutableArrayHudAnalyzedTeamSerializeHandler(writer, value.Teams);

            {
                global::DORVIDEX.Live.Contracts.HudCombatRound? __value = value.Combat;
                if (__value is not null)
                {
                    writer.WritePropertyName(PropName_combat);

                    HudCombatRoundSerializeHandler(writer, __value);

                }
            }

            writer.WriteEndObject();
        }

        private static global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[] HudAnalyzedRoundCtorParamInit()
        {
            return new global::System.Text.Json.Serialization.Metadata.JsonParameterInfoValues[]
            {
                new()
                {
                    Name = "Number",
                    ParameterType = typeof(int),
                    Position = 0,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = false
                },
                new()
                {
                    Name = "Status",
                    ParameterType = typeof(global::DORVIDEX.Live.Contracts.HudRecordedRoundStatus),
                    Position = 1,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = false
                },
                new()
                {
                    Name = "BuyReceivedAt",
                    ParameterType = typeof(global::System.DateTimeOffset?),
                    Position = 2,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = true
                },
                new()
                {
                    Name = "EndReceivedAt",
                    ParameterType = typeof(global::System.DateTimeOffset?),
                    Position = 3,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = true
                },
                new()
                {
                    Name = "Players",
                    ParameterType = typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedPlayer>),
                    Position = 4,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = false
                },
                new()
                {
                    Name = "Teams",
                    ParameterType = typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudAnalyzedTeam>),
                    Position = 5,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = false
                },
                new()
                {
                    Name = "Combat",
                    ParameterType = typeof(global::DORVIDEX.Live.Contracts.HudCombatRound),
                    Position = 6,
                    HasDefaultValue = false,
                    DefaultValue = default,
                    IsNullable = true,
                    IsMemberInitializer = true
                }
            };
        }

        public JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudAnalyzedTeam> HudAnalyzedTeam
        {
            get => _HudAnalyzedTeam ??= (JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudAnalyzedTeam>)Options.GetTypeInfo(typeof(global::DORVIDEX.Live.Contracts.HudAnalyzedTeam));
        }

        private JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudAnalyzedTeam> Create_HudAnalyzedTeam(JsonSerializerOptions options)
        {
        
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::DORVIDEX.Live.Contracts.HudAnalyzedTeam>(options, out JsonTypeInfo<global::DORVIDEX.Live.Contracts.HudAnalyzedTeam> jsonTypeInfo))
            {
                JsonObjectInfoValues<global::DORVIDEX.Live.Contracts.HudAnalyzedTeam> objectInfo = new()
                {
                    ObjectCreator = null,
                    ObjectWithParameterizedConstructorCreator = static args => new global::DORVIDEX.Live.Contracts.HudAnalyzedTeam(((global::DORVIDEX.Live.Contracts.TeamSide)args[0]), ((string)args[1]), ((int)args[2]), ((long?)args[3]), ((long?)args[4]), ((global::DORVIDEX.Live.Contracts.HudBuyClass)args[5]), ((int)args[6]), ((int?)args[7]), ((long?)args[8])),
                    PropertyMetadataInitializer = _ => HudAnalyzedTeamPropInit(options),
                    ConstructorParameterMetadataInitializer = HudAnalyzedTeamCtorParamInit,
                    ConstructorAttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudAnalyzedTeam).GetConstructor(global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic | global::System.Reflection.BindingFlags.Instance, null, new global::System.Type[] { typeof(global::DORVIDEX.Live.Contracts.TeamSide), typeof(string), typeof(int), typeof(long?), typeof(long?), typeof(global::DORVIDEX.Live.Contracts.HudBuyClass), typeof(int), typeof(int?), typeof(long?) }, null),
                    SerializeHandler = HudAnalyzedTeamSerializeHandler
                };

                jsonTypeInfo = JsonMetadataServices.CreateObjectInfo<global::DORVIDEX.Live.Contracts.HudAnalyzedTeam>(options, objectInfo);
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
    }
}
