/*
 * Rejects a subscription target whose match id or map is blank, whitespace-only or longer than 256
 * characters.
 */
namespace DORVIDEX.Live.Contracts;

public static class HudRecordingRequest
{
    public static void Validate(string matchId, string map)
    {
        if (string.IsNullOrWhiteSpace(matchId) || matchId.Length > 256 || string.IsNullOrWhiteSpace(map) || map.Length > 256)
            throw new ArgumentException("Invalid recording subscription target.");
    }
}
