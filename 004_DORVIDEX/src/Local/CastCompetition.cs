/*
 * A competition with a name, an optional logo and sponsors; each new instance gets a fresh
 * 32-hex-digit GUID id.
 */
namespace DORVIDEX.Local;

public sealed class CastCompetition
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public string? Logo { get; set; }
    public List<CastCompetitionSponsor> Sponsors { get; set; } = [];
}
