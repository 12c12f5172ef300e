/*
 * Reads the embedded lifecycle script once, on first use, and reuses that text.
 */
namespace DORVIDEX.Local;

internal static class HudPackageLifecycle
{
    private static readonly Lazy<string> script = new(() =>
    {
        // A missing resource throws, and Lazy rethrows that cached exception on later reads.
        using var stream = typeof(HudPackageLifecycle).Assembly.GetManifestResourceStream("DORVIDEX.Local.hud-package-lifecycle.js")
            ?? throw new InvalidOperationException("The HUD package lifecycle resource is missing.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    });

    internal static string Script => script.Value;
}
