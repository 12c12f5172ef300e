/*
 * A sponsor with a name, an optional image and a fresh hyphen-free GUID id.
 */
namespace DORVIDEX.Local;

public sealed class CastCompetitionSponsor
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string? Image { get; set; }
}
