/*
 * Two SignalR hubs stream simulated HUD state from a shared HudSimulator to clients. Each stream
 * subscribes when it starts, yields the subscription's baseline first, then relays changes read
 * from the subscription's channel until the token is cancelled. It unsubscribes in a finally block
 * once enumeration ends. DevelopmentSessionHub wraps these in sequenced v3 session messages, while
 * DevelopmentGameHub forwards only game snapshots.
 */
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Microsoft.AspNetCore.SignalR;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Hud.Tool;

public sealed class DevelopmentSessionHub(HudSimulator simulator) : Hub
{
    public async IAsyncEnumerable<HudSessionMessageV3> WatchHud(
        string id,
        string version,
        [EnumeratorCancellation] CancellationToken token)
    {
        // The stream is refused unless the id and version match the loaded package and its
        // manifest declares API version 3.
        if (id != simulator.Package.Manifest.Id ||
            version != simulator.Package.Manifest.Version ||
            simulator.Package.Manifest.ApiVersion != 3)
        {
            throw new HubException("This development package is not the requested API v3 HUD.");
        }
        var subscription = simulator.Subscribe();
        var encoder = new HudV3Encoder();
        // Every message in this stream carries this id.
        var currentSession = Guid.NewGuid();
        var sequence = 1L;
        try
        {
            var baseline = subscription.Baseline;
            // The opening message is a full snapshot with sequence 1 and no previous sequence.
            yield return new HudSessionMessageV3(HudV3Protocol.SchemaVersion, HudSessionKindV3.Snapshot, currentSession, null, sequence)
            {
                Game = encoder.Encode(baseline.Game),
                Panel = baseline.Panel,
                View = baseline.View,
                Options = baseline.Options
            };
            await using var reader = subscription.Channel.Reader.ReadAllAsync(token).GetAsyncEnumerator();
            while (await reader.MoveNextAsync())
            {
                var change = reader.Current;
                // The kind is taken from the first non-null field in the order Game, Panel, View,
                // and a change with none of these is labelled Options.
                var kind = change.Game != null ? HudSessionKindV3.Game
                    : change.Panel != null ? HudSessionKindV3.Panel
                    : change.View != null ? HudSessionKindV3.View
                    : HudSessionKindV3.Options;
                // Each delta carries the prior sequence, so the first change has previous 1 and
                // sequence 2.
                long? previous = sequence;
                sequence++;
                yield return new HudSessionMessageV3(HudV3Protocol.SchemaVersion, kind, currentSession, previous, sequence)
                {
                    Game = change.Game == null ? null : encoder.Encode(change.Game),
                    Panel = change.Panel,
                    View = change.View,
                    Options = change.Options
                };
            }
        }
        finally
        {
            // This runs however the stream ends and detaches its channel from the simulator.
            simulator.Unsubscribe(subscription.Channel);
        }
    }
}

public sealed class DevelopmentGameHub(HudSimulator simulator) : Hub
{
    public async IAsyncEnumerable<LiveSnapshot> Watch([EnumeratorCancellation] CancellationToken token)
    {
        var subscription = simulator.Subscribe();
        try
        {
            yield return subscription.Baseline.Game;
            await using var reader = subscription.Channel.Reader.ReadAllAsync(token).GetAsyncEnumerator();
            while (await reader.MoveNextAsync())
            {
                var change = reader.Current;
                // Panel, view and options changes are skipped.
                if (change.Game == null) { continue; }
                yield return change.Game;
            }
        }
        finally
        {
            simulator.Unsubscribe(subscription.Channel);
        }
    }
}
