/*
 * Keeps one server-time estimate pinned to a local monotonic timestamp and extrapolates the
 * current server time by adding local elapsed time. The estimate is refused when no sample exists
 * or the sample is older than MaximumSampleAge. A caller takes a request token from
 * BeginSynchronization before asking the server, then passes the response to TrySynchronize. All
 * shared fields are read and written under one lock. Generation and sequence counters let
 * Invalidate, or a later accepted request, reject responses to requests that began earlier.
 */
namespace DORVIDEX.Live.Contracts;

/// <summary>
/// Estimates the authoritative DORVIDEX event server's current time without requiring
/// synchronized machine clocks.
/// </summary>
public sealed class HudClock
{
    /// <summary>
    /// Rejects samples collected while the host or network was under load and
    /// therefore had an unreliable request-latency estimate.
    /// </summary>
    public static readonly TimeSpan MaximumRoundTrip = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Falls back to an unsynchronized/stale display instead of presenting a
    /// drift-extrapolated time as current indefinitely.
    /// </summary>
    public static readonly TimeSpan MaximumSampleAge = TimeSpan.FromSeconds(90);

    private readonly TimeProvider time;
    private readonly object gate;
    /// <summary>
    /// The server-time estimate and the local timestamp it belongs to are always replaced together,
    /// so the elapsed time measured from responseAt is added to the matching estimate.
    /// </summary>
    private DateTimeOffset serverAtResponse;
    private long responseAt;
    private long lastRequestAt;
    private long invalidatedAt;
    /// <summary>
    /// Captured into each request token; Invalidate increments it, so every request begun before
    /// the invalidation no longer matches.
    /// </summary>
    private long generation;
    private long requestSequence;
    /// <summary>
    /// Highest sequence accepted so far; it starts at 0, so the first token's sequence of 1 passes
    /// the check.
    /// </summary>
    private long acceptedSequence;
    private bool synchronized;
    private bool hasRequest;
    private bool hasInvalidation;

    /// <summary>
    /// A single-permit semaphore, kept separate from the lock because it is held across awaits
    /// while one HTTP synchronization runs.
    /// </summary>
    internal SemaphoreSlim SynchronizationGate { get; }

    public HudClock(TimeProvider? timeProvider = null)
    {
        time = timeProvider ?? TimeProvider.System;
        gate = new object();
        SynchronizationGate = new SemaphoreSlim(1, 1);
    }

    /// <summary>
    /// Reading this can clear the synchronized flag as a side effect once the sample has expired.
    /// </summary>
    public bool IsSynchronized => TryGetUtcNow(out _);

    public DateTimeOffset UtcNow
        => TryGetUtcNow(out DateTimeOffset value)
            ? value
            : throw new InvalidOperationException(
                "The HUD server clock has not been synchronized or its sample has expired.");

    public long GetTimestamp() => time.GetTimestamp();

    public TimeSpan GetElapsedTime(long startingTimestamp)
        => time.GetElapsedTime(startingTimestamp, time.GetTimestamp());

    public HudClockRequest BeginSynchronization()
    {
        lock (gate)
        {
            long timestamp = time.GetTimestamp();
            return new(timestamp, generation, ++requestSequence);
        }
    }

    public bool TryGetUtcNow(out DateTimeOffset now)
    {
        lock (gate)
        {
            now = default;
            if (!synchronized)
            {
                return false;
            }

            // A negative age can occur only if the time provider reports a timestamp earlier than
            // responseAt, and it is treated like an expired sample.
            TimeSpan age = time.GetElapsedTime(responseAt, time.GetTimestamp());
            if (age < TimeSpan.Zero || age > MaximumSampleAge)
            {
                synchronized = false;
                return false;
            }

            try
            {
                // Adding the age can run past DateTimeOffset.MaxValue, which throws; the catch
                // below then marks the clock unsynchronized.
                now = serverAtResponse + age;
                return true;
            }
            catch (ArgumentOutOfRangeException)
            {
                synchronized = false;
                return false;
            }
        }
    }

    /// <summary>
    /// Without a token there are no generation or sequence checks, so staleness is judged only
    /// against invalidatedAt and lastRequestAt.
    /// </summary>
    public bool TrySynchronize(
        HudClockSample sample,
        long requestTimestamp,
        long responseTimestamp)
        => TrySynchronize(
            sample,
            requestTimestamp,
            responseTimestamp,
            requestGeneration: null,
            sequence: null);

    public bool TrySynchronize(
        HudClockSample sample,
        HudClockRequest request,
        long responseTimestamp)
        => TrySynchronize(
            sample,
            request.Timestamp,
            responseTimestamp,
            request.Generation,
            request.Sequence);

    private bool TrySynchronize(
        HudClockSample sample,
        long requestTimestamp,
        long responseTimestamp,
        long? requestGeneration,
        long? sequence)
    {
        ArgumentNullException.ThrowIfNull(sample);

        TimeSpan roundTrip = time.GetElapsedTime(
            requestTimestamp,
            responseTimestamp);

        // MinValue is also the default value, so a sample whose time was never set is rejected. A
        // response stamped later than now is also refused.
        if (roundTrip < TimeSpan.Zero ||
            roundTrip > MaximumRoundTrip ||
            time.GetElapsedTime(
                responseTimestamp,
                time.GetTimestamp()) < TimeSpan.Zero ||
            sample.ServerTime == DateTimeOffset.MinValue ||
            sample.ServerTime == DateTimeOffset.MaxValue)
        {
            return false;
        }

        // Example: if the server reports 12:00:00.000 and the round trip was 400 ms, the estimate
        // at the response timestamp is 12:00:00.200.
        DateTimeOffset estimatedAtResponse;
        try
        {
            // The server stamps the response while the request is in flight.
            // The midpoint leaves at most RTT/2 error, which is more accurate
            // than treating the response instant as the whole clock.
            estimatedAtResponse =
                sample.ServerTime.ToUniversalTime()
                + TimeSpan.FromTicks(roundTrip.Ticks / 2);
        }
        catch (ArgumentOutOfRangeException)
        {
            return false;
        }

        lock (gate)
        {
            if (requestGeneration is not null &&
                requestGeneration.Value != generation)
            {
                return false;
            }

            // Rejects duplicates, and also responses to requests that started before an already
            // accepted one, even when they arrive later.
            if (sequence is not null && sequence.Value <= acceptedSequence)
            {
                return false;
            }

            // A request without a token that started at or before the last invalidation is
            // refused, including one with the same timestamp. For both overloads, a request that
            // started before the last accepted request is refused.
            if ((requestGeneration is null &&
                 hasInvalidation &&
                 time.GetElapsedTime(
                    invalidatedAt,
                    requestTimestamp) <= TimeSpan.Zero) ||
                (hasRequest &&
                 time.GetElapsedTime(
                    lastRequestAt,
                    requestTimestamp) < TimeSpan.Zero))
            {
                return false;
            }

            serverAtResponse = estimatedAtResponse;
            responseAt = responseTimestamp;
            lastRequestAt = requestTimestamp;
            hasRequest = true;
            // Only token-based calls advance acceptedSequence, but every acceptance moves
            // lastRequestAt.
            if (sequence is not null)
            {
                acceptedSequence = sequence.Value;
            }
            synchronized = true;
            return true;
        }
    }

    /// <summary>
    /// Prevents slower, older responses from resurrecting the estimate during
    /// an explicit refresh/reconnect.
    /// </summary>
    public void Invalidate()
    {
        // lastRequestAt and acceptedSequence are left as they are, so ordering against earlier
        // accepted requests still applies after an invalidation.
        lock (gate)
        {
            synchronized = false;
            generation++;
            invalidatedAt = time.GetTimestamp();
            hasInvalidation = true;
        }
    }
}
