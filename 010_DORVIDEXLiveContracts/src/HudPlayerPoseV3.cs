/*
 * Two immutable records: a player's pose as optional position and forward vectors, and a radar
 * frame tying a player-name list to a connection, epoch, sequence, game time and receipt time.
 */
namespace DORVIDEX.Live.Contracts;

public sealed record HudPlayerPoseV3(
    Vector3State? Position,
    Vector3State? Forward);

public sealed record HudRadarV3(
    Guid ConnectionId,
    long Epoch,
    long Sequence,
    double GameTimeSeconds,
    DateTimeOffset ReceivedAt,
    System.Collections.Immutable.ImmutableArray<string> Players);
