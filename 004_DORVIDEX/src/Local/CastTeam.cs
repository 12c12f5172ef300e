namespace DORVIDEX.Local;

public sealed class CastTeam
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    /// <summary>At most 16 characters.</summary>
    public string ShortName { get; set; } = "";
    /// <summary>Local media path (/cast-media/…), or null.</summary>
    public string? Logo { get; set; }
    public string? FaceitId { get; set; }
    public string? DachcsId { get; set; }
}
