/*
 * Simulates a live feed for developing a HUD package, keeping the current snapshot, panel state,
 * view route and options under one lock and streaming changes to subscribers over bounded
 * channels. A background worker calls Advance on a fixed timer; each advance either steps through
 * the fixture's snapshots or builds a synthetic one, and bumps the shared revision. Subscribers
 * first get a full baseline, then partial DevChange values in which the parts that did not change
 * are null. Commands pause, step, edit the panel, view or options, fire panel actions, replace the
 * recording snapshot, or force every subscriber to reconnect.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Hosting;
using DORVIDEX.Live.Contracts;
using DORVIDEX.Local;

namespace DORVIDEX.Hud.Tool;

public sealed class HudSimulator
{
    /// <summary>
    /// Field initializers run before this body, so sourceSession and revision already hold values
    /// when the first snapshot is stamped. With a fixture the feed starts at its snapshot 0;
    /// without one it starts at synthetic tick 0.
    /// </summary>
    public HudSimulator(InstalledHud package, HudFixture? fixture = null)
    {
        Package = package;
        this.fixture = fixture;
        recording = fixture?.RecordingSnapshot;
        current = fixture?.At(0, sourceSession, revision, DateTimeOffset.UtcNow)
            ?? HudFixture.Synthetic(0, DateTimeOffset.UtcNow) with { SessionId = sourceSession, Revision = revision };
    }

    /// <summary>
    /// Guards every mutable field below, including both listener lists; Publish takes no lock
    /// itself and relies on its callers holding this one.
    /// </summary>
    readonly object gate = new();
    readonly List<Channel<DevChange>> listeners = [];
    readonly List<Channel<HudRecordingSnapshot>> recordingListeners = [];
    readonly Guid sourceSession = Guid.NewGuid();
    HudRecordingSnapshot? recording;
    long revision = 1;
    HudPanelState panel = new(0, new());
    HudViewStateV3 view = new(Guid.NewGuid().ToString("N"), 0, string.Empty);
    JsonElement options = JsonSerializer.SerializeToElement(new DefaultHudOptions());
    public InstalledHud Package { get; }
    readonly HudFixture? fixture;
    internal (HudRecordingSnapshot? Snapshot, Channel<HudRecordingSnapshot> Channel) SubscribeRecording()
    {
        lock (gate)
        {
            // Capacity 1 with DropOldest means a slow reader only ever sees the newest recording,
            // and writes never fail.
            var channel = Channel.CreateBounded<HudRecordingSnapshot>(new BoundedChannelOptions(1)
            {
                FullMode = BoundedChannelFullMode.DropOldest,
                SingleReader = true,
            });
            recordingListeners.Add(channel);
            // The current recording, which may be null, is returned with the channel so the caller
            // has a starting value before any update arrives.
            return (recording, channel);
        }
    }
    internal void UnsubscribeRecording(Channel<HudRecordingSnapshot> channel)
    {
        lock (gate)
        {
            recordingListeners.Remove(channel);
            channel.Writer.TryComplete();
        }
    }
    long tick;
    int index;
    bool paused;
    /// <summary>
    /// The worker reads this once at startup, so the tick period does not change while it runs.
    /// </summary>
    internal int Interval => fixture?.IntervalMilliseconds ?? 100;
    LiveSnapshot current;

    internal (DevChange Baseline, Channel<DevChange> Channel) Subscribe()
    {
        lock (gate)
        {
            // In Wait mode TryWrite does not block; it returns false once 64 changes are queued,
            // which Publish treats as the subscriber falling behind.
            var channel = Channel.CreateBounded<DevChange>(new BoundedChannelOptions(64)
            {
                SingleReader = true,
                SingleWriter = false,
                FullMode = BoundedChannelFullMode.Wait,
            });
            listeners.Add(channel);
            // The baseline fills every part of the change; the options are cloned so the element
            // returned stays valid on its own.
            return (new DevChange(current, new HudPanelMessage(Package.Manifest.Id, Package.Manifest.Version, panel, null), view, options.Clone()), channel);
        }
    }
    internal void Unsubscribe(Channel<DevChange> channel)
    {
        lock (gate) { listeners.Remove(channel); channel.Writer.TryComplete(); }
    }
    void Publish(DevChange change)
    {
        // Iterates over a copy because lagging channels are removed from the list during the loop.
        foreach (var channel in listeners.ToArray())
            if (!channel.Writer.TryWrite(change))
            {
                // Completing with an exception ends the reader's stream; that client has to
                // subscribe again to get a fresh baseline.
                channel.Writer.TryComplete(new InvalidOperationException("Development subscriber fell behind; reconnect for a new baseline."));
                listeners.Remove(channel);
            }
    }
    public void Advance(bool force = false)
    {
        lock (gate)
        {
            if (paused && !force) return;
            // Without Loop the feed halts on the last snapshot. For example, with 3 snapshots and
            // index 2, 2 + 1 >= 3, so it pauses without bumping the revision, even on a forced
            // step.
            if (fixture is not null && index + 1 >= fixture.Snapshots.Length && !fixture.Loop) { paused = true; return; }
            tick++; revision++;
            if (fixture is not null)
            {
                // With Loop the index wraps, so from index 2 of 3 it goes back to 0.
                index = (index + 1) % fixture.Snapshots.Length;
                current = fixture.At(index, sourceSession, revision, DateTimeOffset.UtcNow);
            }
            else
            {
                current = HudFixture.Synthetic(tick, DateTimeOffset.UtcNow) with { SessionId = sourceSession, Revision = revision };
            }
            Publish(new DevChange(current, null, null, null));
        }
    }
    public void Command(DevCommand command)
    {
        lock (gate)
        {
            switch (command.Kind)
            {
                case "pause": paused = true; break;
                case "resume": paused = false; break;
                // Monitor locks are reentrant, so calling Advance while already holding gate does
                // not deadlock. Force lets a step run while the feed is paused.
                case "step": Advance(true); break;
                case "reconnect":
                    // Both lists are completed with errors and cleared. Clients must subscribe
                    // again; a later Unsubscribe of one of these channels finds nothing to remove.
                    foreach (var channel in recordingListeners) channel.Writer.TryComplete(new IOException("Requested recording reconnect."));
                    recordingListeners.Clear();
                    foreach (var channel in listeners) channel.Writer.TryComplete(new InvalidOperationException("Requested development reconnect."));
                    listeners.Clear();
                    break;
                case "recording":
                    var response = command.RecordingSnapshot ?? throw new ArgumentException("RecordingSnapshot is required.");
                    // The check runs before the snapshot is stored or sent to anyone.
                    HudRecordingSnapshotValidation.Response(response, response.MatchId, response.Map, 64);
                    recording = response;
                    foreach (var channel in recordingListeners) channel.Writer.TryWrite(response);
                    break;
                case "view":
                    // A null route is rejected and an empty route is accepted. Any other route
                    // must match a subview declared in the manifest.
                    if (command.Route is null || (command.Route is not "" && !Package.Manifest.Subviews.Any(value => value.Route == command.Route))) throw new ArgumentException("Choose a view declared by hud.json.");
                    view = view with { Revision = view.Revision + 1, Route = command.Route };
                    Publish(new DevChange(null, null, view, null));
                    break;
                case "options":
                    if (command.Options is not { ValueKind: JsonValueKind.Object }) throw new ArgumentException("Options must be a JSON object.");
                    options = command.Options.Value.Clone();
                    Publish(new DevChange(null, null, null, options));
                    break;
                case "panel":
                    var values = command.Values ?? throw new ArgumentException("Panel values are required.");
                    // Every field is checked before the panel is replaced, so one bad field
                    // rejects the whole update and leaves the panel unchanged. Checkboxes need a
                    // boolean, other fields need a string or null, and a select value must name a
                    // declared choice.
                    foreach (var section in values)
                        foreach (var field in section.Value)
                        {
                            var input = Package.Panel.FirstOrDefault(item => item.Name == section.Key)?.Inputs
                                .FirstOrDefault(item => item.Name == field.Key);
                            if (input is null or { Type: HudPanelFieldType.Action })
                                throw new ArgumentException($"Unknown panel field: {section.Key}.{field.Key}");
                            var expected = input.Type == HudPanelFieldType.Checkbox
                                ? field.Value.ValueKind is JsonValueKind.True or JsonValueKind.False
                                : field.Value.ValueKind is JsonValueKind.String or JsonValueKind.Null;
                            if (!expected) throw new ArgumentException($"Wrong value type for {section.Key}.{field.Key}.");
                            if (input.Type == HudPanelFieldType.Select &&
                                !input.Values.Any(choice => choice.Name == field.Value.GetString()))
                                throw new ArgumentException($"Unknown selection for {section.Key}.{field.Key}.");
                        }
                    // The panel is replaced as a whole rather than merged, with its revision
                    // bumped and each value cloned.
                    panel = new(panel.Revision + 1, values.ToDictionary(pair => pair.Key, pair => pair.Value.ToDictionary(field => field.Key, field => field.Value.Clone())));
                    Publish(new DevChange(null, new HudPanelMessage(Package.Manifest.Id, Package.Manifest.Version, panel, null), null, null));
                    break;
                case "action":
                    var actionInput = Package.Panel.FirstOrDefault(item => item.Name == command.Section)?.Inputs
                        .FirstOrDefault(item => item.Name == command.Name && item.Type == HudPanelFieldType.Action);
                    // If an action declares values, the command's value must match one of them; an
                    // action with no declared values accepts any value.
                    if (actionInput is null || (actionInput.Values is { Length: > 0 } choices && !choices.Any(choice => choice.Name == command.Value)))
                        throw new ArgumentException("Choose a declared panel action/value.");
                    // Each action gets a fresh Guid, and its panel state is null so subscribers'
                    // panel values stay as they are.
                    Publish(new DevChange(null, new HudPanelMessage(Package.Manifest.Id, Package.Manifest.Version, null, new HudPanelAction(Guid.NewGuid(), command.Section, command.Name, command.Value)), null, null));
                    break;
                default:
                    throw new ArgumentException("Unknown development command.");
            }
        }
    }
}

internal sealed class SimulatorWorker(HudSimulator simulator) : BackgroundService
{
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Cancelling the stopping token ends the wait and the loop. While the simulator is paused,
        // each tick's Advance returns without doing anything.
        using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(simulator.Interval));
        while (await timer.WaitForNextTickAsync(stoppingToken)) simulator.Advance();
    }
}
