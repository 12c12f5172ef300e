/*
 * A named list of map ids, with a fresh hyphen-free GUID id.
 */
namespace DORVIDEX.Local;

public sealed class CastMapPool
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public List<string> MapIds { get; set; } = [];
}
