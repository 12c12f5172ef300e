namespace DORVIDEX.Hud.Sdk
{
    using System.Buffers;
    using System.Collections.Immutable;
    using System.Diagnostics.CodeAnalysis;
    using System.Numerics;
    using System.Text.Encodings.Web;
    using System.Text.Json;
    using System.Text.Json.Serialization;
    using System.Text.Json.Serialization.Converters;
    using System.Text.Json.Serialization.Metadata;

    public partial class HudSdkJson : global::System.Text.Json.Serialization.JsonSerializerContext, global::System.Text.Json.Serialization.Metadata.IJsonTypeInfoResolver
    {
        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCarriedWeapon>> Create_ImmutableArrayHudCarriedWeapon(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCarriedWeapon>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCarriedWeapon>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCarriedWeapon>> objectInfo = new()
                {
                    ObjectCreator = static () => default(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCarriedWeapon>),
                    SerializeHandler = ImmutableArrayHudCarriedWeaponSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateImmutableEnumerableInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCarriedWeapon>, global::DORVIDEX.Live.Contracts.HudCarriedWeapon>(
                    options,
                    objectInfo,
                    static values => global::System.Collections.Immutable.ImmutableArray.CreateRange(values));
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ImmutableArrayHudCarriedWeaponSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCarriedWeapon> value)
        {
            writer.WriteStartArray();
            foreach (global::DORVIDEX.Live.Contracts.HudCarriedWeapon typedValue in value)
            {
                HudCarriedWeaponSerializeHandler(writer, typedValue);
            }
            writer.WriteEndArray();
        }

        /// <summary>
        /// The JsonTypeInfo for global::System.Collections.Immutable.ImmutableArray{global::DORVIDEX.Live.Contracts.HudCombatDuel}.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatDuel>> ImmutableArrayHudCombatDuel
        {
            get => _ImmutableArrayHudCombatDuel ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatDuel>>)Options.GetTypeInfo(typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatDuel>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatDuel>> Create_ImmutableArrayHudCombatDuel(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatDuel>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatDuel>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatDuel>> objectInfo = new()
                {
                    ObjectCreator = static () => default(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatDuel>),
                    SerializeHandler = ImmutableArrayHudCombatDuelSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateImmutableEnumerableInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatDuel>, global::DORVIDEX.Live.Contracts.HudCombatDuel>(
                    options,
                    objectInfo,
                    static values => global::System.Collections.Immutable.ImmutableArray.CreateRange(values));
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ImmutableArrayHudCombatDuelSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatDuel> value)
        {
            writer.WriteStartArray();
            foreach (global::DORVIDEX.Live.Contracts.HudCombatDuel typedValue in value)
            {
                HudCombatDuelSerializeHandler(writer, typedValue);
            }
            writer.WriteEndArray();
        }

        /// <summary>
        /// The JsonTypeInfo for global::System.Collections.Immutable.ImmutableArray{global::DORVIDEX.Live.Contracts.HudCombatEvent}.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatEvent>> ImmutableArrayHudCombatEvent
        {
            get => _ImmutableArrayHudCombatEvent ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatEvent>>)Options.GetTypeInfo(typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatEvent>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatEvent>> Create_ImmutableArrayHudCombatEvent(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatEvent>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatEvent>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatEvent>> objectInfo = new()
                {
                    ObjectCreator = static () => default(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatEvent>),
                    SerializeHandler = ImmutableArrayHudCombatEventSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateImmutableEnumerableInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatEvent>, global::DORVIDEX.Live.Contracts.HudCombatEvent>(
                    options,
                    objectInfo,
                    static values => global::System.Collections.Immutable.ImmutableArray.CreateRange(values));
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ImmutableArrayHudCombatEventSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatEvent> value)
        {
            writer.WriteStartArray();
            foreach (global::DORVIDEX.Live.Contracts.HudCombatEvent typedValue in value)
            {
                HudCombatEventSerializeHandler(writer, typedValue);
            }
            writer.WriteEndArray();
        }

        /// <summary>
        /// The JsonTypeInfo for global::System.Collections.Immutable.ImmutableArray{global::DORVIDEX.Live.Contracts.HudCombatPlayer}.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatPlayer>> ImmutableArrayHudCombatPlayer
        {
            get => _ImmutableArrayHudCombatPlayer ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatPlayer>>)Options.GetTypeInfo(typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatPlayer>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatPlayer>> Create_ImmutableArrayHudCombatPlayer(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatPlayer>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatPlayer>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatPlayer>> objectInfo = new()
                {
                    ObjectCreator = static () => default(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatPlayer>),
                    SerializeHandler = ImmutableArrayHudCombatPlayerSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateImmutableEnumerableInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatPlayer>, global::DORVIDEX.Live.Contracts.HudCombatPlayer>(
                    options,
                    objectInfo,
                    static values => global::System.Collections.Immutable.ImmutableArray.CreateRange(values));
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ImmutableArrayHudCombatPlayerSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatPlayer> value)
        {
            writer.WriteStartArray();
            foreach (global::DORVIDEX.Live.Contracts.HudCombatPlayer typedValue in value)
            {
                HudCombatPlayerSerializeHandler(writer, typedValue);
            }
            writer.WriteEndArray();
        }

        /// <summary>
        /// The JsonTypeInfo for global::System.Collections.Immutable.ImmutableArray{global::DORVIDEX.Live.Contracts.HudCombatTrade}.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatTrade>> ImmutableArrayHudCombatTrade
        {
            get => _ImmutableArrayHudCombatTrade ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatTrade>>)Options.GetTypeInfo(typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatTrade>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatTrade>> Create_ImmutableArrayHudCombatTrade(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatTrade>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatTrade>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatTrade>> objectInfo = new()
                {
                    ObjectCreator = static () => default(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatTrade>),
                    SerializeHandler = ImmutableArrayHudCombatTradeSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateImmutableEnumerableInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatTrade>, global::DORVIDEX.Live.Contracts.HudCombatTrade>(
                    options,
                    objectInfo,
                    static values => global::System.Collections.Immutable.ImmutableArray.CreateRange(values));
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ImmutableArrayHudCombatTradeSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudCombatTrade> value)
        {
            writer.WriteStartArray();
            foreach (global::DORVIDEX.Live.Contracts.HudCombatTrade typedValue in value)
            {
                HudCombatTradeSerializeHandler(writer, typedValue);
            }
            writer.WriteEndArray();
        }

        /// <summary>
        /// The JsonTypeInfo for global::System.Collections.Immutable.ImmutableArray{global::DORVIDEX.Live.Contracts.HudEconomyEvent}.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyEvent>> ImmutableArrayHudEconomyEvent
        {
            get => _ImmutableArrayHudEconomyEvent ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyEvent>>)Options.GetTypeInfo(typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyEvent>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyEvent>> Create_ImmutableArrayHudEconomyEvent(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyEvent>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyEvent>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyEvent>> objectInfo = new()
                {
                    ObjectCreator = static () => default(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyEvent>),
                    SerializeHandler = ImmutableArrayHudEconomyEventSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateImmutableEnumerableInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyEvent>, global::DORVIDEX.Live.Contracts.HudEconomyEvent>(
                    options,
                    objectInfo,
                    static values => global::System.Collections.Immutable.ImmutableArray.CreateRange(values));
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ImmutableArrayHudEconomyEventSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyEvent> value)
        {
            writer.WriteStartArray();
            foreach (global::DORVIDEX.Live.Contracts.HudEconomyEvent typedValue in value)
            {
                HudEconomyEventSerializeHandler(writer, typedValue);
            }
            writer.WriteEndArray();
        }

        /// <summary>
        /// The JsonTypeInfo for global::System.Collections.Immutable.ImmutableArray{global::DORVIDEX.Live.Contracts.HudEconomyPlayer}.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyPlayer>> ImmutableArrayHudEconomyPlayer
        {
            get => _ImmutableArrayHudEconomyPlayer ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyPlayer>>)Options.GetTypeInfo(typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyPlayer>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyPlayer>> Create_ImmutableArrayHudEconomyPlayer(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyPlayer>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyPlayer>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyPlayer>> objectInfo = new()
                {
                    ObjectCreator = static () => default(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyPlayer>),
                    SerializeHandler = ImmutableArrayHudEconomyPlayerSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateImmutableEnumerableInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyPlayer>, global::DORVIDEX.Live.Contracts.HudEconomyPlayer>(
                    options,
                    objectInfo,
                    static values => global::System.Collections.Immutable.ImmutableArray.CreateRange(values));
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ImmutableArrayHudEconomyPlayerSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyPlayer> value)
        {
            writer.WriteStartArray();
            foreach (global::DORVIDEX.Live.Contracts.HudEconomyPlayer typedValue in value)
            {
                HudEconomyPlayerSerializeHandler(writer, typedValue);
            }
            writer.WriteEndArray();
        }

        /// <summary>
        /// The JsonTypeInfo for global::System.Collections.Immutable.ImmutableArray{global::DORVIDEX.Live.Contracts.HudEconomyRound}.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyRound>> ImmutableArrayHudEconomyRound
        {
            get => _ImmutableArrayHudEconomyRound ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyRound>>)Options.GetTypeInfo(typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyRound>));
        }

        private global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyRound>> Create_ImmutableArrayHudEconomyRound(global::System.Text.Json.JsonSerializerOptions options)
        {
            if (!TryGetTypeInfoForRuntimeCustomConverter<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyRound>>(options, out global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyRound>> jsonTypeInfo))
            {
                global::System.Text.Json.Serialization.Metadata.JsonCollectionInfoValues<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyRound>> objectInfo = new()
                {
                    ObjectCreator = static () => default(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyRound>),
                    SerializeHandler = ImmutableArrayHudEconomyRoundSerializeHandler,
                };

                jsonTypeInfo = global::System.Text.Json.Serialization.Metadata.JsonMetadataServices.CreateImmutableEnumerableInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyRound>, global::DORVIDEX.Live.Contracts.HudEconomyRound>(
                    options,
                    objectInfo,
                    static values => global::System.Collections.Immutable.ImmutableArray.CreateRange(values));
                jsonTypeInfo.NumberHandling = null;
            }

            jsonTypeInfo.OriginatingResolver = this;
            return jsonTypeInfo;
        }

        private void ImmutableArrayHudEconomyRoundSerializeHandler(global::System.Text.Json.Utf8JsonWriter writer, global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudEconomyRound> value)
        {
            writer.WriteStartArray();
            foreach (global::DORVIDEX.Live.Contracts.HudEconomyRound typedValue in value)
            {
                HudEconomyRoundSerializeHandler(writer, typedValue);
            }
            writer.WriteEndArray();
        }

        /// <summary>
        /// The JsonTypeInfo for global::System.Collections.Immutable.ImmutableArray{global::DORVIDEX.Live.Contracts.HudForceBuyAssessment}.
        /// </summary>
        public global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudForceBuyAssessment>> ImmutableArrayHudForceBuyAssessment
        {
            get => _ImmutableArrayHudForceBuyAssessment ??= (global::System.Text.Json.Serialization.Metadata.JsonTypeInfo<global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudForceBuyAssessment>>)Options.GetTypeInfo(typeof(global::System.Collections.Immutable.ImmutableArray<global::DORVIDEX.Live.Contracts.HudForceBuyAssessment>));
        }
    }
}
