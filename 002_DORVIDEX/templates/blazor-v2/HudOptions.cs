namespace DORVIDEXHudTemplate;

/// <summary>The host options this HUD reads; the legacy feed sends none, so defaults are shown.</summary>
public sealed class HudOptions
{
    public string? TournamentName { get; set; }
}
