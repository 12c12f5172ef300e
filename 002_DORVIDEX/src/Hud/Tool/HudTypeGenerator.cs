namespace DORVIDEX.Hud.Tool;

/// <summary>Writes the live contract typings (contracts.d.ts, contracts.js) into a HUD's JavaScript folder.</summary>
public sealed class HudTypeGenerator
{
    /// <summary>Returns the line to print: where the generated files went.</summary>
    public string Write(string folder)
    {
        folder = Path.GetFullPath(folder);
        ContractTypes.Write(folder);
        return $"Wrote contracts.d.ts and contracts.js to {folder}";
    }
}
