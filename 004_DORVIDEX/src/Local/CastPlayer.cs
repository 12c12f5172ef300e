namespace DORVIDEX.Local;

public sealed class CastPlayer
{
    /// <summary>SteamID64, 17 digits; the player's identity in the library.</summary>
    public string SteamId { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>Null or empty while the player belongs to no team.</summary>
    public string? TeamId { get; set; }
    public bool IsCoach { get; set; }
    public string? Avatar { get; set; }
}
