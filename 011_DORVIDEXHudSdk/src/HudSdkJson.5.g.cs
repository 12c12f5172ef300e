namespace DORVIDEX.Hud.Sdk
{
    using global::System;
    using global::System.Collections;
    using global::System.Collections.Generic;
    using global::System.Collections.Immutable;
    using global::System.Globalization;
    using global::System.Runtime.CompilerServices;
    using global::System.Diagnostics.CodeAnalysis;
    using global::System.Text.Json;
    using global::System.Text.Json.Serialization;
    using global::System.Text.Json.Serialization.Converters;
    using global::System.Text.Json.Serialization.Metadata;
    using global::DORVIDEX.Live.Contracts;

    public partial class HudSdkJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
    private static global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[] HudGameV3PropInit(global::System.Text.Json.JsonSerializerOptions options)
            {
                var properties = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfo[18];

                var info0 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<string>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudGameV3),
                    Converter = null,
                    Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.HudGameV3)obj).Map,
                    Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                    PropertyName = "Map",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudGameV3).GetProperty("Map", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(string), global::System.Array.Empty<global::System.Type>(), null)
                };

                properties[0] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<string>(options, info0);

                var info1 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.MatchPhase?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudGameV3),
                    Converter = null,
                    Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.HudGameV3)obj).Phase,
                    Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                    PropertyName = "Phase",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudGameV3).GetProperty("Phase", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::DORVIDEX.Live.Contracts.MatchPhase?), global::System.Array.Empty<global::System.Type>(), null)
                };

                properties[1] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::DORVIDEX.Live.Contracts.MatchPhase?>(options, info1);

                var info2 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Int32?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudGameV3),
                    Converter = null,
                    Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.HudGameV3)obj).RoundNumber,
                    Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                    PropertyName = "RoundNumber",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudGameV3).GetProperty("RoundNumber", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Int32?), global::System.Array.Empty<global::System.Type>(), null)
                };

                properties[2] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Int32?>(options, info2);

                var info3 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.RoundPhase?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudGameV3),
                    Converter = null,
                    Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.HudGameV3)obj).RoundPhase,
                    Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                    PropertyName = "RoundPhase",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudGameV3).GetProperty("RoundPhase", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::DORVIDEX.Live.Contracts.RoundPhase?), global::System.Array.Empty<global::System.Type>(), null)
                };

                properties[3] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::DORVIDEX.Live.Contracts.RoundPhase?>(options, info3);

                var info4 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.SideState>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudGameV3),
                    Converter = null,
                    Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.HudGameV3)obj).Ct,
                    Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                    PropertyName = "Ct",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudGameV3).GetProperty("Ct", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::DORVIDEX.Live.Contracts.SideState), global::System.Array.Empty<global::System.Type>(), null)
                };

                properties[4] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::DORVIDEX.Live.Contracts.SideState>(options, info4);

                var info5 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.SideState>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudGameV3),
                    Converter = null,
                    Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.HudGameV3)obj).T,
                    Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                    PropertyName = "T",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudGameV3).GetProperty("T", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::DORVIDEX.Live.Contracts.SideState), global::System.Array.Empty<global::System.Type>(), null)
                };

                properties[5] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::DORVIDEX.Live.Contracts.SideState>(options, info5);

                var info6 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.MapKind?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudGameV3),
                    Converter = null,
                    Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.HudGameV3)obj).MapKind,
                    Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                    PropertyName = "MapKind",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudGameV3).GetProperty("MapKind", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::DORVIDEX.Live.Contracts.MapKind?), global::System.Array.Empty<global::System.Type>(), null)
                };

                properties[6] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::DORVIDEX.Live.Contracts.MapKind?>(options, info6);

                var info7 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.ProviderState>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudGameV3),
                    Converter = null,
                    Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.HudGameV3)obj).Provider,
                    Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                    PropertyName = "Provider",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudGameV3).GetProperty("Provider", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::DORVIDEX.Live.Contracts.ProviderState), global::System.Array.Empty<global::System.Type>(), null)
                };

                properties[7] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::DORVIDEX.Live.Contracts.ProviderState>(options, info7);

                var info8 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.TournamentDraftState>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudGameV3),
                    Converter = null,
                    Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.HudGameV3)obj).TournamentDraft,
                    Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                    PropertyName = "TournamentDraft",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudGameV3).GetProperty("TournamentDraft", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::DORVIDEX.Live.Contracts.TournamentDraftState), global::System.Array.Empty<global::System.Type>(), null)
                };

                properties[8] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::DORVIDEX.Live.Contracts.TournamentDraftState>(options, info8);

                var info9 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Int32?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudGameV3),
                    Converter = null,
                    Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.HudGameV3)obj).MatchesToWinSeries,
                    Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                    PropertyName = "MatchesToWinSeries",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudGameV3).GetProperty("MatchesToWinSeries", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Int32?), global::System.Array.Empty<global::System.Type>(), null)
                };

                properties[9] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Int32?>(options, info9);

                var info10 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Int32?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudGameV3),
                    Converter = null,
                    Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.HudGameV3)obj).CurrentSpectators,
                    Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                    PropertyName = "CurrentSpectators",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudGameV3).GetProperty("CurrentSpectators", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Int32?), global::System.Array.Empty<global::System.Type>(), null)
                };

                properties[10] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Int32?>(options, info10);

                var info11 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Int32?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudGameV3),
                    Converter = null,
                    Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.HudGameV3)obj).SouvenirsTotal,
                    Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                    PropertyName = "SouvenirsTotal",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudGameV3).GetProperty("SouvenirsTotal", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Int32?), global::System.Array.Empty<global::System.Type>(), null)
                };

                properties[11] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Int32?>(options, info11);

                var info12 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.RoundWinReason?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudGameV3),
                    Converter = null,
                    Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.HudGameV3)obj).RoundWinReason,
                    Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                    PropertyName = "RoundWinReason",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudGameV3).GetProperty("RoundWinReason", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::DORVIDEX.Live.Contracts.RoundWinReason?), global::System.Array.Empty<global::System.Type>(), null)
                };

                properties[12] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::DORVIDEX.Live.Contracts.RoundWinReason?>(options, info12);

                var info13 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GsiSection>>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudGameV3),
                    Converter = null,
                    Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.HudGameV3)obj).AvailableSections,
                    Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                    PropertyName = "AvailableSections",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudGameV3).GetProperty("AvailableSections", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GsiSection>), global::System.Array.Empty<global::System.Type>(), null)
                };

                properties[13] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.GsiSection>>(options, info13);

                var info14 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.GameMode?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudGameV3),
                    Converter = null,
                    Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.HudGameV3)obj).Mode,
                    Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                    PropertyName = "Mode",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudGameV3).GetProperty("Mode", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::DORVIDEX.Live.Contracts.GameMode?), global::System.Array.Empty<global::System.Type>(), null)
                };

                properties[14] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::DORVIDEX.Live.Contracts.GameMode?>(options, info14);

                var info15 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.TeamSide?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudGameV3),
                    Converter = null,
                    Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.HudGameV3)obj).RoundWinner,
                    Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                    PropertyName = "RoundWinner",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudGameV3).GetProperty("RoundWinner", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::DORVIDEX.Live.Contracts.TeamSide?), global::System.Array.Empty<global::System.Type>(), null)
                };

                properties[15] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::DORVIDEX.Live.Contracts.TeamSide?>(options, info15);

                var info16 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::DORVIDEX.Live.Contracts.BombStatus?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudGameV3),
                    Converter = null,
                    Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.HudGameV3)obj).RoundBomb,
                    Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                    PropertyName = "RoundBomb",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudGameV3).GetProperty("RoundBomb", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::DORVIDEX.Live.Contracts.BombStatus?), global::System.Array.Empty<global::System.Type>(), null)
                };

                properties[16] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::DORVIDEX.Live.Contracts.BombStatus?>(options, info16);

                var info17 = new global::System.Text.Json.Serialization.Metadata.JsonPropertyInfoValues<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.RoundResult>?>
                {
                    IsProperty = true,
                    IsPublic = true,
                    IsVirtual = false,
                    DeclaringType = typeof(global::DORVIDEX.Live.Contracts.HudGameV3),
                    Converter = null,
                    Getter = static (obj) => ((global::DORVIDEX.Live.Contracts.HudGameV3)obj).RoundWins,
                    Setter = static (obj, value) => throw new global::System.InvalidOperationException("Setting init-only properties is not supported in source generation mode."),
                    IgnoreCondition = default(global::System.Text.Json.Serialization.JsonIgnoreCondition?),
                    HasJsonInclude = false,
                    IsExtensionData = false,
                    NumberHandling = default(global::System.Text.Json.Serialization.JsonNumberHandling?),
                    PropertyName = "RoundWins",
                    JsonPropertyName = null,
                    AttributeProviderFactory = static () => typeof(global::DORVIDEX.Live.Contracts.HudGameV3).GetProperty("RoundWins", global::System.Reflection.BindingFlags.Instance | global::System.Reflection.BindingFlags.Public | global::System.Reflection.BindingFlags.NonPublic, null, typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.RoundResult>?), global::System.Array.Empty<global::System.Type>(), null)
                };

                properties[17] = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreatePropertyInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.RoundResult>?>(options, info17);

                return properties;
            }
        }
    }
