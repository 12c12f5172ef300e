/*
 * Projects incoming GameState and ManagedMatch values into canonical copies that drop whatever the
 * options exclude, while keeping earlier references wherever the content has not changed. Each
 * instance caches the last input (sourceGame, sourceMatch) and the projection built from it (game,
 * match), so passing the same reference again returns the cached projection. For a new input, each
 * sub-part that is the same reference as in the prior input reuses its earlier projection. Lists
 * and arrays with equal elements are swapped back to the earlier instance, and a rebuilt record
 * that equals the previous one is replaced by it. Reset clears both caches.
 */
using System.Collections.Immutable;
using System.Linq;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Hud.Sdk.Presentation;

/// <summary>
/// Adapts immutable V3 state into one canonical GameState instance.
/// Methods are synchronous and reusable; each widget owns its instance.
/// Reference equality is the primary comparison.
/// </summary>
public sealed partial class HudGameProjection
{
    private readonly HudProjectionOptions options;
    /// <summary>
    /// game and match hold the last returned projections; sourceGame and sourceMatch hold the
    /// inputs they came from and serve only for reference checks.
    /// </summary>
    private GameState? game, sourceGame;
    private ManagedMatch? match, sourceMatch;

    public HudGameProjection(HudProjectionOptions? options = null)
    {
        this.options = options ?? HudProjectionOptions.Default;
    }

    public void Reset()
    {
        game = sourceGame = null;
        match = sourceMatch = null;
    }

    public GameState? ForDisplay(GameState? incoming)
    {
        // A null input also clears the source, so the next non-null input is projected against a
        // null previous.
        if (incoming is null) { sourceGame = null; return game = null; }
        if (ReferenceEquals(incoming, sourceGame)) return game;
        var previous = game;
        // HudProjectionOptions is a record, so == compares values: any options with all six flags
        // true strip nothing, and the first input can be its own projection.
        if (previous is null && options == HudProjectionOptions.Default)
            return game = sourceGame = incoming;
        // Provider and bomb are rebuilt only when their reference differs from the prior input's;
        // with the option off, the field is nulled through a with-copy, e.g. a ProviderState
        // carrying a timestamp becomes one with TimestampUnixSeconds null.
        var provider = ReferenceEquals(incoming.Provider, sourceGame?.Provider)
            ? previous?.Provider
            : (options.IncludeProviderTimestamp
                ? incoming.Provider
                : incoming.Provider is ProviderState providerValue
                    ? providerValue with { TimestampUnixSeconds = null }
                    : null);
        var bomb = ReferenceEquals(incoming.Bomb, sourceGame?.Bomb)
            ? previous?.Bomb
            : (options.IncludeBombPosition
                ? incoming.Bomb
                : incoming.Bomb is BombState bombValue
                    ? bombValue with { Position = null }
                    : null);
        var result = incoming with
        {
            Radar = options.IncludeRadar ? Radar(incoming.Radar, previous?.Radar, sourceGame?.Radar) : null,
            Grenades = options.IncludeGrenades
                ? Grenades(incoming.Grenades, previous?.Grenades, sourceGame?.Grenades) : null,
            Provider = provider,
            Bomb = bomb,
            SourceBlocks = options.IncludeSourceBlocks
                ? incoming.SourceBlocks
                : ImmutableDictionary<string, System.Text.Json.JsonElement>.Empty,
            ManagedMatch = ReferenceEquals(incoming.ManagedMatch, sourceGame?.ManagedMatch)
                ? previous?.ManagedMatch : CanonicalMatch(incoming.ManagedMatch, previous?.ManagedMatch),
            Players = Players(incoming.Players, previous?.Players ?? default, sourceGame?.Players ?? default),
            ObservedPlayer = Player(incoming.ObservedPlayer, previous?.ObservedPlayer, sourceGame?.ObservedPlayer),
            CurrentPlayer = Player(incoming.CurrentPlayer, previous?.CurrentPlayer, sourceGame?.CurrentPlayer),
            KillFeed = Reuse(incoming.KillFeed, previous?.KillFeed ?? default),
            AvailableSections = Reuse(incoming.AvailableSections, previous?.AvailableSections ?? default),
            RoundWins = Reuse(incoming.RoundWins, previous?.RoundWins),
        };
        // Recorded only after projecting, so the sub-part checks above compare against the prior
        // input rather than this one.
        sourceGame = incoming;
        // Record equality compares ImmutableArray members by their underlying array, so the Reuse
        // calls above, which return the previous arrays when contents match, are what let this
        // test succeed and hand back the earlier reference to consumers that compare by reference.
        return game = result == previous ? previous : result;
    }

    /// <summary>
    /// Standalone match projections use their own cache, separate from ForDisplay's, and no option
    /// strips anything from a match.
    /// </summary>
    public ManagedMatch? Match(ManagedMatch? incoming)
    {
        if (ReferenceEquals(incoming, sourceMatch)) return match;
        sourceMatch = incoming;
        return match = CanonicalMatch(incoming, match);
    }

    /// <summary>
    /// The previous projection doubles as the reference check here, so passing an earlier result
    /// back returns it unchanged.
    /// </summary>
    private static ManagedMatch? CanonicalMatch(ManagedMatch? incoming, ManagedMatch? previous)
    {
        if (incoming is null) return null;
        if (ReferenceEquals(incoming, previous)) return previous;
        var result = incoming with
        {
            Maps = Reuse(incoming.Maps, previous?.Maps),
            Vetos = Reuse(incoming.Vetos, previous?.Vetos),
            Competition = Competition(incoming.Competition, previous?.Competition),
        };
        return result.Equals(previous) ? previous : result;
    }

    /// <summary>
    /// source is the prior input's value for the same slot; when it is the same reference, the
    /// prior projection is returned without rebuilding.
    /// </summary>
    private PlayerState? Player(PlayerState? incoming, PlayerState? previous, PlayerState? source)
    {
        if (incoming is null) return null;
        if (ReferenceEquals(incoming, source)) return previous;
        var result = incoming with
        {
            Position = options.IncludePlayerPose ? incoming.Position : null,
            Forward = options.IncludePlayerPose ? incoming.Forward : null,
            Weapons = Reuse(incoming.Weapons, previous?.Weapons),
        };
        return result.Equals(previous) ? previous : result;
    }

    private ImmutableArray<PlayerState> Players(
        ImmutableArray<PlayerState> incoming,
        ImmutableArray<PlayerState> previous,
        ImmutableArray<PlayerState> source)
    {
        // A default (uninitialised) array passes through untouched.
        if (incoming.IsDefault) return incoming;
        if (incoming == source && !previous.IsDefault) return previous;
        // Slots are matched by index, so comparison happens only when lengths agree; after a
        // length change every element is projected with no previous to reuse.
        var comparePrevious = !previous.IsDefault && incoming.Length == previous.Length;
        var compareSource = !source.IsDefault && incoming.Length == source.Length;
        ImmutableArray<PlayerState>.Builder? builder = null;
        for (var index = 0; index < incoming.Length; index++)
        {
            var old = comparePrevious ? previous[index] : null;
            var next = Player(incoming[index], old, compareSource ? source[index] : null);
            // The builder is created at the first slot whose projection is not the earlier
            // instance and is back-filled with earlier entries, which up to that slot are the same
            // references. Example: ten players with only slot 3 changed copy previous[0..2], then
            // add projections for slots 3 to 9.
            if (builder is null && (!comparePrevious || !ReferenceEquals(next, old)))
            {
                builder = ImmutableArray.CreateBuilder<PlayerState>(incoming.Length);
                for (var copy = 0; copy < index; copy++) builder.Add(previous[copy]);
            }
            builder?.Add(next!);
        }
        // The builder's capacity equals incoming.Length and every slot gets added, as
        // MoveToImmutable requires. Without a builder every slot was reused, so previous is
        // returned; incoming comes back only for an empty input with no comparable previous.
        return builder is null ? (comparePrevious ? previous : incoming) : builder.MoveToImmutable();
    }

    private static RadarState? Radar(RadarState? incoming, RadarState? previous, RadarState? source)
    {
        if (incoming is null) return null;
        if (ReferenceEquals(incoming, source)) return previous;
        var result = incoming with { Players = Reuse(incoming.Players, previous?.Players ?? default) };
        return result.Equals(previous) ? previous : result;
    }

    /// <summary>
    /// The same array as the source means its earlier projection still holds.
    /// </summary>
    private static ImmutableArray<GrenadeState>? Grenades(
        ImmutableArray<GrenadeState>? incoming, ImmutableArray<GrenadeState>? previous, ImmutableArray<GrenadeState>? source)
    {
        if (incoming is not { } next) return null;
        // ImmutableArray equality compares the underlying array reference, so this detects the
        // very array the prior input carried.
        if (source is { } old && next == old) return previous;
        return Reuse(incoming, previous);
    }

    private static ManagedCompetition? Competition(ManagedCompetition? incoming, ManagedCompetition? previous)
    {
        if (incoming is null) return null;
        if (ReferenceEquals(incoming, previous)) return previous;
        var result = incoming with
        {
            Sections = Reuse(incoming.Sections, previous?.Sections),
            Sponsors = Reuse(incoming.Sponsors, previous?.Sponsors),
            Structure = Structure(incoming.Structure, previous?.Structure),
        };
        return result.Equals(previous) ? previous : result;
    }

    private static ManagedCompetitionStructure? Structure(ManagedCompetitionStructure? incoming, ManagedCompetitionStructure? previous)
    {
        if (incoming is null) return null;
        if (ReferenceEquals(incoming, previous)) return previous;
        var result = incoming with
        {
            Seasons = Reuse(incoming.Seasons, previous?.Seasons),
            Sections = Reuse(incoming.Sections, previous?.Sections),
        };
        return result.Equals(previous) ? previous : result;
    }

    /// <summary>
    /// Returns previous when both are default or both hold equal elements in the same order; a
    /// default/non-default mismatch or any element difference returns incoming.
    /// </summary>
    private static ImmutableArray<T> Reuse<T>(ImmutableArray<T> incoming, ImmutableArray<T> previous) =>
        incoming.IsDefault != previous.IsDefault ||
        (!incoming.IsDefault && !incoming.SequenceEqual(previous)) ? incoming : previous;

    /// <summary>
    /// When either side is null no comparison happens and incoming is returned as is.
    /// </summary>
    private static ImmutableArray<T>? Reuse<T>(ImmutableArray<T>? incoming, ImmutableArray<T>? previous) =>
        incoming is ImmutableArray<T> next && previous is ImmutableArray<T> old ? Reuse(next, old) : incoming;

    private static IReadOnlyList<T>? Reuse<T>(IReadOnlyList<T>? incoming, IReadOnlyList<T>? previous) =>
        incoming is null || previous is null || !incoming.SequenceEqual(previous) ? incoming : previous;
}

/// <summary>
/// Every flag defaults to true, so Default strips nothing and takes ForDisplay's pass-through path;
/// WithoutMotion turns all six off.
/// </summary>
public sealed record HudProjectionOptions
{
    public static HudProjectionOptions Default { get; } = new();

    /// <summary>
    /// Projection without motion data, for renderers that do not own radar,
    /// bomb, grenade or player-pose presentation.
    /// </summary>
    public static HudProjectionOptions WithoutMotion { get; } = new()
    {
        IncludeRadar = false,
        IncludeGrenades = false,
        IncludePlayerPose = false,
        IncludeBombPosition = false,
        IncludeProviderTimestamp = false,
        IncludeSourceBlocks = false,
    };

    public bool IncludeRadar { get; init; } = true;
    public bool IncludeGrenades { get; init; } = true;
    public bool IncludePlayerPose { get; init; } = true;
    public bool IncludeBombPosition { get; init; } = true;
    public bool IncludeProviderTimestamp { get; init; } = true;
    public bool IncludeSourceBlocks { get; init; } = true;
}
