/*
 * Builds temporary zip archives for the HUD install tests. Native and Lhm pass named text entries
 * to Zip, which writes each one into a uniquely named file inside the given folder and returns the
 * file's path. Manifest produces a hud.json whose version can vary, and Stamp holds the format,
 * SDK and requirement fields that the rule tests replace or remove.
 */
using System.IO.Compression;

namespace Dorvidex.Tests.HudPackages;

/// <summary>HUD archives as the install path expects them: a native package (hud.json and wwwroot) and an LHM zip.</summary>
internal static class Archives
{
    public const string Panel = """[{"name":"main","label":"Main","inputs":[{"name":"title","label":"Title","type":"text"}]}]""";
    /// <summary>
    /// Kept as one fragment so a test can swap out the whole stamp with a single Replace.
    /// </summary>
    public const string Stamp = "\"formatVersion\":2,\"sdkVersion\":\"1.0.0\",\"requirements\":{\"requiredFeatures\":[\"host.compatibility.v1\",\"game.v3\"],\"optionalFeatures\":[]}";

    public static string Manifest(string version = "1.0.0") => $$"""
        {"id":"score","version":"{{version}}","name":"Score","apiVersion":3,"runtime":"web","entryPoint":"index.html",
         "subviews":[{"name":"Stats","route":"views/stats"}],{{Stamp}}}
        """;

    /// <summary>A native HUD whose hud.json is <paramref name="manifest"/> (none when null), with any further entries.</summary>
    public static string Native(string folder, string? manifest, params (string Name, string Text)[] more) => Zip(folder,
        [.. manifest is null ? [] : new[] { ("hud.json", manifest) }, ("wwwroot/index.html", "<!doctype html><html><head></head><body>Score HUD</body></html>"),
         ("wwwroot/app.js", "export const score = 1;"), ("wwwroot/panel.json", Panel), .. more]);

    public static string Lhm(string folder) => Zip(folder, [("hud.json", """{"name":"Arena","version":"2.1.0","game":"cs2"}"""),
        ("index.html", "<!doctype html><html><head></head><body>Arena HUD</body></html>"), ("app.js", "console.log('arena');"), ("panel.json", Panel)]);

    static string Zip(string folder, (string Name, string Text)[] entries)
    {
        // A new GUID name on every call lets several archives share one folder without clashing.
        var path = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(text);
        return path;
    }
}
