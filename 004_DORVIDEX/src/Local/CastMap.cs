namespace DORVIDEX.Local;

public sealed class CastMap
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    /// <summary>CS2 map name as the game reports it, e.g. de_dust2.</summary>
    public string GameName { get; set; } = "";
    public string? Logo { get; set; }
    public string? Background { get; set; }
}
