/*
 * Converts the store's watched snapshots into GameSnapshot items, dropping ones without game data
 * or a receive time and repeats of the last sequence, freshness and observer context. Each item
 * carries the serialised source blocks and an IsFresh flag.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using DORVIDEX.Live;
using DORVIDEX.Live.Contracts;
using Ralrolia.Hud;

namespace DORVIDEX.Local;

public sealed class RalroliaGameSource : IHudGameStateSource
{
    private readonly LiveStateStore store;

    public RalroliaGameSource(LiveStateStore store)
    {
        this.store = store;
    }

    public async IAsyncEnumerable<GameSnapshot> ReadAllAsync(
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        long lastGsiSequence = -1;
        DataFreshness? lastFreshness = null;
        string? lastObserverContext = null;
        long quarantinedGsiSequence = -1;
        await foreach (var snapshot in store.Watch(cancellationToken))
        {
            if (snapshot.Game is null || !snapshot.ReceivedAt.HasValue)
            {
                continue;
            }
            var context = store.ObserverContext;
            // None of sequence, freshness or context changed since the last yield, so this repeat
            // is dropped.
            if (lastGsiSequence == snapshot.GsiSequence
                && lastFreshness == snapshot.Freshness
                && lastObserverContext == context)
            {
                continue;
            }
            // The context switched while the GSI data stayed the same, so that sequence is
            // quarantined and reported as not fresh. For example, sequence 5 under context A is
            // fresh; under context B it is stale; sequence 6 clears it. The first context, seen
            // after null, does not quarantine.
            if (lastObserverContext is not null
                && lastObserverContext != context
                && lastGsiSequence == snapshot.GsiSequence)
            {
                quarantinedGsiSequence = lastGsiSequence;
            }
            lastObserverContext = context;
            lastGsiSequence = snapshot.GsiSequence;
            lastFreshness = snapshot.Freshness;
            yield return new GameSnapshot(
                lastGsiSequence,
                snapshot.ReceivedAt.Value,
                JsonSerializer.SerializeToElement(snapshot.Game.SourceBlocks))
            {
                SessionId = snapshot.SessionId.ToString(),
                ContextId = context,
                IsFresh = lastFreshness == DataFreshness.Live
                    && quarantinedGsiSequence != lastGsiSequence
                    && store.ObserverContextReady
            };
        }
    }
}
