/*
 * Server-time response payload, and a request's timestamp, generation and sequence.
 */
namespace DORVIDEX.Live.Contracts;

public sealed record HudClockSample(DateTimeOffset ServerTime);

public readonly record struct HudClockRequest(
    long Timestamp,
    long Generation,
    long Sequence);
