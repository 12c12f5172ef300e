namespace DORVIDEX.Hud.Sdk
{
    using System.Buffers;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Metadata;
    using System.Diagnostics.CodeAnalysis;
    using global::DORVIDEX.Live.Contracts;

    public partial class HudSdkJson : JsonSerializerContext
    {
        [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.2326")]
        private JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3>?> Create_NullableImmutableArrayHudWeaponDefinitionV3(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3>?>(options, out JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3>?> jsonTypeInfo))
            {
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3>>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudWeaponDefinitionV3>?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        /// <summary>
        /// Defines the source generated JSON serialization contract metadata for a given type.
        /// </summary>
        [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.2326")]
        public JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudWeaponRuntimeV3>?> NullableImmutableArrayHudWeaponRuntimeV3
        {
            get => _NullableImmutableArrayHudWeaponRuntimeV3 ??= (JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudWeaponRuntimeV3>?>)Options.GetTypeInfo(typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudWeaponRuntimeV3>?));
        }

        [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.2326")]
        private JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudWeaponRuntimeV3>?> Create_NullableImmutableArrayHudWeaponRuntimeV3(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudWeaponRuntimeV3>?>(options, out JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudWeaponRuntimeV3>?> jsonTypeInfo))
            {
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudWeaponRuntimeV3>>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudWeaponRuntimeV3>?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.2326")]
        public JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudWeaponRuntimeV3>> ImmutableArrayHudWeaponRuntimeV3
        {
            get => _ImmutableArrayHudWeaponRuntimeV3 ??= (JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudWeaponRuntimeV3>>)Options.GetTypeInfo(typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudWeaponRuntimeV3>));
        }

        [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.2326")]
        private JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudWeaponRuntimeV3>> Create_ImmutableArrayHudWeaponRuntimeV3(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudWeaponRuntimeV3>>(options, out JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudWeaponRuntimeV3>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudWeaponRuntimeV3>> collectionInfo = new()
                {
                    ObjectCreator = static () => default,
                    SerializeHandler = (writer, value) =>
                    {
                        writer.WriteStartArray();
                        foreach (global::DORVIDEX.Live.Contracts.HudWeaponRuntimeV3 i in value) {{ HudWeaponRuntimeV3SerializeHandler(writer, i); }}
                        writer.WriteEndArray();
                    },
                };
                jsonTypeInfo = JsonMetadataServices.CreateImmutableEnumerableInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudWeaponRuntimeV3>, global::DORVIDEX.Live.Contracts.HudWeaponRuntimeV3>(
                    options,
                    collectionInfo,
                    global::System.Collections.Immutable.ImmutableArray.CreateRange<global::DORVIDEX.Live.Contracts.HudWeaponRuntimeV3>);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.2326")]
        public JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.KillFeedEntry>> ImmutableArrayKillFeedEntry
        {
            get => _ImmutableArrayKillFeedEntry ??= (JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.KillFeedEntry>>)Options.GetTypeInfo(typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.KillFeedEntry>));
        }

        [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.2326")]
        private JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.KillFeedEntry>> Create_ImmutableArrayKillFeedEntry(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.KillFeedEntry>>(options, out JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.KillFeedEntry>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.KillFeedEntry>> collectionInfo = new()
                {
                    ObjectCreator = static () => default,
                    SerializeHandler = (writer, value) =>
                    {
                        writer.WriteStartArray();
                        foreach (global::DORVIDEX.Live.Contracts.KillFeedEntry i in value) {{ KillFeedEntrySerializeHandler(writer, i); }}
                        writer.WriteEndArray();
                    },
                };
                jsonTypeInfo = JsonMetadataServices.CreateImmutableEnumerableInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.KillFeedEntry>, global::DORVIDEX.Live.Contracts.KillFeedEntry>(
                    options,
                    collectionInfo,
                    global::System.Collections.Immutable.ImmutableArray.CreateRange<global::DORVIDEX.Live.Contracts.KillFeedEntry>);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.2326")]
        public JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.PlayerState>> ImmutableArrayPlayerState
        {
            get => _ImmutableArrayPlayerState ??= (JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.PlayerState>>)Options.GetTypeInfo(typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.PlayerState>));
        }

        [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.2326")]
        private JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.PlayerState>> Create_ImmutableArrayPlayerState(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.PlayerState>>(options, out JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.PlayerState>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.PlayerState>> collectionInfo = new()
                {
                    ObjectCreator = static () => default,
                    SerializeHandler = (writer, value) =>
                    {
                        writer.WriteStartArray();
                        foreach (global::DORVIDEX.Live.Contracts.PlayerState i in value) {{ PlayerStateSerializeHandler(writer, i); }}
                        writer.WriteEndArray();
                    },
                };
                jsonTypeInfo = JsonMetadataServices.CreateImmutableEnumerableInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.PlayerState>, global::DORVIDEX.Live.Contracts.PlayerState>(
                    options,
                    collectionInfo,
                    global::System.Collections.Immutable.ImmutableArray.CreateRange<global::DORVIDEX.Live.Contracts.PlayerState>);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.2326")]
        public JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.RadarPlayer>> ImmutableArrayRadarPlayer
        {
            get => _ImmutableArrayRadarPlayer ??= (JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.RadarPlayer>>)Options.GetTypeInfo(typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.RadarPlayer>));
        }

        [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.2326")]
        private JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.RadarPlayer>> Create_ImmutableArrayRadarPlayer(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.RadarPlayer>>(options, out JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.RadarPlayer>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.RadarPlayer>> collectionInfo = new()
                {
                    ObjectCreator = static () => default,
                    SerializeHandler = (writer, value) =>
                    {
                        writer.WriteStartArray();
                        foreach (global::DORVIDEX.Live.Contracts.RadarPlayer i in value) {{ RadarPlayerSerializeHandler(writer, i); }}
                        writer.WriteEndArray();
                    },
                };
                jsonTypeInfo = JsonMetadataServices.CreateImmutableEnumerableInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.RadarPlayer>, global::DORVIDEX.Live.Contracts.RadarPlayer>(
                    options,
                    collectionInfo,
                    global::System.Collections.Immutable.ImmutableArray.CreateRange<global::DORVIDEX.Live.Contracts.RadarPlayer>);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.2326")]
        public JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.RoundResult>?> NullableImmutableArrayRoundResult
        {
            get => _NullableImmutableArrayRoundResult ??= (JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.RoundResult>?>)Options.GetTypeInfo(typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.RoundResult>?));
        }

        [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.2326")]
        public JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.RoundResult>> ImmutableArrayRoundResult
        {
            get => _ImmutableArrayRoundResult ??= (JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.RoundResult>>)Options.GetTypeInfo(typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.RoundResult>));
        }

        [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.2326")]
        private JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.RoundResult>?> Create_NullableImmutableArrayRoundResult(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.RoundResult>?>(options, out JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.RoundResult>?> jsonTypeInfo))
            {
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.RoundResult>>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.RoundResult>?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.2326")]
        private JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.RoundResult>> Create_ImmutableArrayRoundResult(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.RoundResult>>(options, out JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.RoundResult>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.RoundResult>> collectionInfo = new()
                {
                    ObjectCreator = static () => default,
                    SerializeHandler = (writer, value) =>
                    {
                        writer.WriteStartArray();
                        foreach (global::DORVIDEX.Live.Contracts.RoundResult i in value) {{ RoundResultSerializeHandler(writer, i); }}
                        writer.WriteEndArray();
                    },
                };
                jsonTypeInfo = JsonMetadataServices.CreateImmutableEnumerableInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.RoundResult>, global::DORVIDEX.Live.Contracts.RoundResult>(
                    options,
                    collectionInfo,
                    global::System.Collections.Immutable.ImmutableArray.CreateRange<global::DORVIDEX.Live.Contracts.RoundResult>);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.2326")]
        public JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.WeaponState>?> NullableImmutableArrayWeaponState
        {
            get => _NullableImmutableArrayWeaponState ??= (JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.WeaponState>?>)Options.GetTypeInfo(typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.WeaponState>?));
        }

        [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.2326")]
        public JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.WeaponState>> ImmutableArrayWeaponState
        {
            get => _ImmutableArrayWeaponState ??= (JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.WeaponState>>)Options.GetTypeInfo(typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.WeaponState>));
        }

        [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.2326")]
        private JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.WeaponState>> Create_ImmutableArrayWeaponState(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.WeaponState>>(options, out JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.WeaponState>> jsonTypeInfo))
            {
                JsonCollectionInfoValues<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.WeaponState>> collectionInfo = new()
                {
                    ObjectCreator = static () => default,
                    SerializeHandler = (writer, value) =>
                    {
                        writer.WriteStartArray();
                        foreach (global::DORVIDEX.Live.Contracts.WeaponState i in value) {{ WeaponStateSerializeHandler(writer, i); }}
                        writer.WriteEndArray();
                    },
                };
                jsonTypeInfo = JsonMetadataServices.CreateImmutableEnumerableInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.WeaponState>, global::DORVIDEX.Live.Contracts.WeaponState>(
                    options,
                    collectionInfo,
                    global::System.Collections.Immutable.ImmutableArray.CreateRange<global::DORVIDEX.Live.Contracts.WeaponState>);
                jsonTypeInfo.NumberHandling = default;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.2326")]
        private JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.WeaponState>?> Create_NullableImmutableArrayWeaponState(JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.WeaponState>?>(options, out JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.WeaponState>?> jsonTypeInfo))
            {
                JsonConverter converter = JsonMetadataServices.GetNullableConverter<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.WeaponState>>(options);
                jsonTypeInfo = JsonMetadataServices.CreateValueInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.WeaponState>?>(options, converter);
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }
        [global::System.CodeDom.Compiler.GeneratedCode("System.Text.Json.SourceGeneration", "10.0.15.2326")]
        public JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<int>> ImmutableArrayInt32
        {
            get => _ImmutableArrayInt32 ??= (JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<int>>)Options.GetTypeInfo(typeof(global::System.Collections.Immutable.ImmutableArray<int>));
        }

    }
}
