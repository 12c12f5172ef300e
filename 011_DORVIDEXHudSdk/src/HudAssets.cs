/*
 * Exposes the HUD stylesheet and script embedded in this assembly as text, reading the manifest
 * resource again on every property access.
 */
using System.Reflection;

namespace DORVIDEX.Hud.Sdk;

public static class HudAssets
{
    public static string CssText => ReadResource("DORVIDEX.Hud.Sdk.Assets.hud.css");
    public static string ScriptText => ReadResource("DORVIDEX.Hud.Sdk.Assets.hud.js");

    private static string ReadResource(string name)
    {
        var assembly = Assembly.GetExecutingAssembly();
        // A missing resource name throws here instead of yielding null.
        using var stream = assembly.GetManifestResourceStream(name)
            ?? throw new InvalidOperationException($"Embedded HUD resource not found: {name}");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
