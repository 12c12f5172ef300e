/*
 * Turns a match start time or a received countdown into the seconds left at now. The result is
 * never below zero, and it is null when there is nothing to count.
 */
namespace DORVIDEX.Hud.Sdk;

using DORVIDEX.Live.Contracts;

public static class HudCountdown
{
    public static double? MatchStartRemaining(ManagedMatch? match, DateTimeOffset now)
    {
        if (match?.EffectiveStartsAt is not { } startsAt)
        {
            return null;
        }

        return Math.Max(0, (startsAt - now).TotalSeconds);
    }

    public static double? Remaining(double? seconds, DateTimeOffset? receivedAt, DateTimeOffset now, bool paused = false)
    {
        if (seconds is not { } value || !double.IsFinite(value))
        {
            return null;
        }

        if (paused)
        {
            return Math.Max(0, value);
        }

        if (receivedAt is null)
        {
            return null;
        }

        // For example, 30 seconds received 12 seconds ago gives 18. A receivedAt later than now
        // counts as zero time elapsed.
        return Math.Max(0, value - Math.Max(0, (now - receivedAt.Value).TotalSeconds));
    }
}
