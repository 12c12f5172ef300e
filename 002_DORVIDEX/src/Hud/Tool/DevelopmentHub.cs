/*
 * Two SignalR hubs stream development HUD data from a shared simulator: one sends panel messages,
 * the other sends recording messages for a requested match and map. Each Watch compares the
 * caller's id and version with the simulator's package manifest. It then subscribes to get an
 * initial value plus a channel of later updates, yields the initial value and then each update,
 * and unsubscribes in a finally block when the stream ends or is cancelled.
 */
namespace DORVIDEX.Hud.Tool;

using System.Runtime.CompilerServices;
using Microsoft.AspNetCore.SignalR;
using DORVIDEX.Live.Contracts;

public sealed class DevelopmentPanelHub(HudSimulator simulator) : Hub
{
  public async IAsyncEnumerable<HudPanelMessage> Watch(
    string id,
    string version,
    [EnumeratorCancellation] CancellationToken token)
  {
    if (id != simulator.Package.Manifest.Id || version != simulator.Package.Manifest.Version)
      throw new HubException("HUD identity mismatch.");
    (DevChange initial, System.Threading.Channels.Channel<DevChange> channel) = simulator.Subscribe();
    try
    {
      // The current panel goes out before the channel is read, so the client has state without
      // waiting for a change.
      yield return initial.Panel;
      await foreach (DevChange change in channel.Reader.ReadAllAsync(token))
      {
        // Changes whose Panel is null are skipped rather than sent.
        if (change.Panel is not null)
          yield return change.Panel;
      }
    }
    finally
    {
      // Runs on cancellation or disconnect as well, releasing this stream's channel from the
      // simulator.
      simulator.Unsubscribe(channel);
    }
  }
}

public sealed class DevelopmentRecordingHub(HudSimulator simulator) : Hub
{
  private readonly record struct FixtureContext(
    string match,
    string? map,
    HudRecordingSelection selection);

  private readonly record struct EncoderContext(HudRecordingEncoder encoder);

  /// <summary>
  /// Stands in when the simulator has no recording yet. It reports NotRecorded with empty histories
  /// and reuses the context's match and map, so Project's check passes.
  /// </summary>
  private static HudRecordingSnapshot Empty(FixtureContext context) =>
    new(
      1,
      context.match,
      context.map,
      HudRoundHistoryStatus.NotRecorded,
      null,
      null,
      new HudRoundHistory(
        1,
        context.match,
        context.map,
        HudRoundHistoryStatus.NotRecorded,
        null,
        null,
        [],
        []),
      new HudMapAnalysis(
        1,
        context.match,
        context.map,
        HudRoundHistoryStatus.NotRecorded,
        null,
        null,
        null,
        [],
        [],
        []),
      new HudEconomyHistory(
        1,
        context.match,
        context.map,
        HudRoundHistoryStatus.NotRecorded,
        null,
        null,
        [],
        []));

  private static IEnumerable<HudRecordingMessage> Project(
    HudRecordingSnapshot snapshot,
    FixtureContext context,
    EncoderContext encoder)
  {
    // Every snapshot must belong to the requested match and map; a mismatch ends the stream with a
    // HubException.
    if (snapshot.MatchId != context.match || snapshot.Map != context.map)
      throw new HubException("Recording fixture context mismatch.");
    return encoder.encoder.Encode(
      HudRecordingProjection.Select(snapshot, context.selection));
  }

  public async IAsyncEnumerable<HudRecordingMessage> Watch(
    string id,
    string version,
    string match,
    string? map,
    HudRecordingSelection selection,
    [EnumeratorCancellation] CancellationToken token)
  {
    var context = new FixtureContext(match, map, selection);
    if (id != simulator.Package.Manifest.Id ||
        version != simulator.Package.Manifest.Version)
      throw new HubException("Recording package identity mismatch.");
    // Validation happens before subscribing, so a rejected request never opens a channel.
    HudRecordingRequest.Validate(context.match, context.map);
    context.selection.Validate();
    (HudRecordingSnapshot? initial, System.Threading.Channels.Channel<HudRecordingSnapshot> channel) =
      simulator.SubscribeRecording();
    // One encoder is shared by every Project call on this stream, so whatever it keeps carries
    // across snapshots.
    var encoderContext = new EncoderContext(new());
    try
    {
      foreach (HudRecordingMessage message in Project(
                 initial ?? Empty(context), context, encoderContext))
        yield return message;
      await foreach (HudRecordingSnapshot snapshot in channel.Reader.ReadAllAsync(token))
      {
        foreach (HudRecordingMessage message in Project(snapshot, context, encoderContext))
          yield return message;
      }
    }
    finally
    {
      simulator.UnsubscribeRecording(channel);
    }
  }
}
