/*
 * Runs HudToolApplication commands as a command line would and checks the files they write, the
 * arguments they refuse and what HudPackageStore makes of the results. Each test works in its own
 * temp root: At resolves names inside it, and Install uses a store under root/server, so packed
 * archives go through the server's install rules. EditManifest rewrites an initialised HUD's
 * hud.json between init and pack or validate.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using DORVIDEX.Hud.Tool;
using DORVIDEX.Local;
using Xunit;

namespace Dorvidex.Tests.HudTool;

public sealed class HudToolTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory("hud-tool-").FullName;

    public void Dispose() => Directory.Delete(root, recursive: true);

    private string At(string name) => Path.Combine(root, name);

    private InstalledHud Install(string archive) => new HudPackageStore(At("server")).Install(archive);

    [Theory]
    [InlineData("3")]
    [InlineData("2")]
    public async Task InitValidateAndPackGiveAnArchiveTheServerInstalls(string api)
    {
        // init returns 0. API versions 2 and 3 both pack to format 2 with SDK 1.0.0, and the name
        // defaults to the folder name, score.
        Assert.Equal(0, await HudToolApplication.RunAsync(["init", "web", At("score"), "--id", "score-hud", "--api-version", api]));
        await HudToolApplication.RunAsync(["validate", At("score")]);
        await HudToolApplication.RunAsync(["pack", At("score"), At("out/score.souhud")]);

        var installed = Install(At("out/score.souhud"));
        Assert.Equal(("score-hud", "score", int.Parse(api), 2, "1.0.0"), (installed.Manifest.Id, installed.Manifest.Name,
            installed.Manifest.ApiVersion, installed.Manifest.FormatVersion, installed.Manifest.SdkVersion));
        // The web starter ships the SDK script under wwwroot/sdk, while the Blazor starter below
        // ships none.
        Assert.True(File.Exists(Path.Combine(installed.Directory, "wwwroot", "sdk", "dorvidex-hud.js")));
    }

    [Fact]
    public async Task InitBlazorRewritesTheStarterProject()
    {
        // The quoted name must reach hud.json as JSON text, unchanged, and _Imports.razor is
        // rewritten to a Hud namespace.
        await HudToolApplication.RunAsync(["init", "blazor", At("board"), "--id", "board", "--name", "Board \"1\""]);

        Assert.Equal("Board \"1\"", JsonNode.Parse(File.ReadAllText(At("board/hud.json")))!["name"]!.GetValue<string>());
        Assert.Contains("@namespace Hud", File.ReadAllText(At("board/_Imports.razor")));
        Assert.False(Directory.Exists(At("board/wwwroot/sdk")));
    }

    /// <summary>
    /// Rows: no arguments, ids with capitals or a leading digit, a missing or repeated --id, API
    /// version 4, init into the existing root, two refused dev ports, and pack without an output
    /// path.
    /// </summary>
    [Theory]
    [InlineData]
    [InlineData("init", "web", "{new}", "--id", "Score")]
    [InlineData("init", "web", "{new}", "--id", "1score")]
    [InlineData("init", "web", "{new}", "--id")]
    [InlineData("init", "web", "{new}", "--id", "a", "--id", "b")]
    [InlineData("init", "web", "{new}", "--id", "a", "--api-version", "4")]
    [InlineData("init", "web", "{root}", "--id", "a")]
    [InlineData("dev", "{root}", "--port", "80")]
    [InlineData("dev", "{root}", "--port", "5085")]
    [InlineData("pack", "{root}")]
    public async Task WrongArgumentsAreRefused(params string[] args)
    {
        // {new} becomes a folder that must never be created, and {root} the existing test root.
        args = args.Select(arg => arg.Replace("{new}", At("new")).Replace("{root}", root)).ToArray();

        var error = await Record.ExceptionAsync(() => HudToolApplication.RunAsync(args));

        // Either exception type counts, and the exception's text becomes the failure message.
        Assert.True(error is ArgumentException or IOException, error?.ToString());
        // A refused command leaves no new folder behind.
        Assert.False(Directory.Exists(At("new")));
    }

    /// <summary>
    /// Pack refuses an SDK version it did not write, the lhm runtime and a manifest without
    /// apiVersion, and in each case writes no archive.
    /// </summary>
    [Theory]
    [InlineData("sdkVersion", "\"9.9.9\"")]
    [InlineData("runtime", "\"lhm\"")]
    [InlineData("apiVersion", null)]
    public async Task PackRefusesManifestsItCannotStamp(string key, string? value)
    {
        await HudToolApplication.RunAsync(["init", "web", At("score"), "--id", "score"]);
        EditManifest(manifest =>
        {
            if (value is null) manifest.Remove(key);
            else manifest[key] = JsonNode.Parse(value);
        });

        await Assert.ThrowsAsync<InvalidDataException>(() => HudToolApplication.RunAsync(["pack", At("score"), At("score.souhud")]));
        Assert.False(File.Exists(At("score.souhud")));
    }

    [Fact]
    public async Task PackStampsWhatValidateRefusesUnstamped()
    {
        await HudToolApplication.RunAsync(["init", "web", At("score"), "--id", "score"]);
        EditManifest(manifest =>
        {
            manifest.Remove("formatVersion");
            manifest.Remove("sdkVersion");
            manifest.Remove("requirements");
        });

        await Assert.ThrowsAsync<InvalidDataException>(() => HudToolApplication.RunAsync(["validate", At("score")]));
        await HudToolApplication.RunAsync(["pack", At("score"), At("score.souhud")]);
        var manifest = Install(At("score.souhud")).Manifest;
        Assert.Equal("1.0.0", manifest.SdkVersion);
        Assert.Equal(["host.compatibility.v1", "game.v3", "session.v3"], manifest.Requirements!.RequiredFeatures);
    }

    [Fact]
    public async Task FixturesCreateWritesAFixtureThatValidates()
    {
        await HudToolApplication.RunAsync(["fixtures", "create", At("fixture.json")]);
        await HudToolApplication.RunAsync(["fixtures", "validate", At("fixture.json")]);
    }

    /// <summary>
    /// Empty snapshots, a zero interval and a snapshot missing its other fields all fail fixture
    /// validation.
    /// </summary>
    [Theory]
    [InlineData("snapshots", "[]")]
    [InlineData("intervalMilliseconds", "0")]
    [InlineData("snapshots", """[{"schemaVersion":2,"freshness":"live"}]""")]
    public async Task BrokenFixturesAreRefused(string key, string value)
    {
        await HudToolApplication.RunAsync(["fixtures", "create", At("fixture.json")]);
        var fixture = JsonNode.Parse(File.ReadAllText(At("fixture.json")))!;
        fixture[key] = JsonNode.Parse(value);
        File.WriteAllText(At("fixture.json"), fixture.ToJsonString());

        await Assert.ThrowsAsync<InvalidDataException>(() => HudToolApplication.RunAsync(["fixtures", "validate", At("fixture.json")]));
    }

    [Fact]
    public async Task NormalizeTurnsAnLhmZipIntoANativeArchiveTheServerInstalls()
    {
        using (var zip = ZipFile.Open(At("lhm.zip"), ZipArchiveMode.Create))
        {
            Write(zip, "hud.json", """{"name":"My HUD v2!","version":"1.0.0","game":"cs2"}""");
            Write(zip, "index.html", "<html></html>");
            Write(zip, "panel.json", """[{"name":"main","label":"Main","inputs":[{"type":"action","name":"swap"}]}]""");
        }

        // Lists the tool's scratch folders in the temp directory, so the test can show that
        // normalize removes them both on success and on failure.
        string[] Left() => Directory.GetDirectories(Path.GetTempPath(), "dorvidex-hud-*");
        var before = Left();
        await HudToolApplication.RunAsync(["normalize", At("lhm.zip"), At("lhm.souhud")]);
        await Assert.ThrowsAnyAsync<Exception>(() => HudToolApplication.RunAsync(["normalize", At("missing.zip"), At("missing.souhud")]));
        Assert.Equal(before, Left());

        using (var archive = ZipFile.OpenRead(At("lhm.souhud")))
            Assert.NotNull(archive.GetEntry("wwwroot/index.html"));
        var installed = Install(At("lhm.souhud"));
        // "My HUD v2!" becomes lhm-my-hud-v2: lowercased, other characters turned into hyphens
        // with the trailing one dropped, then prefixed with lhm-. An action input without a label
        // gets its name as the label.
        Assert.Equal(("lhm-my-hud-v2", "lhm", "swap"), (installed.Manifest.Id, installed.Manifest.Runtime, installed.Panel[0].Inputs[0].Label));
    }

    [Fact]
    public async Task TypesWritesTheContractTypings()
    {
        Directory.CreateDirectory(At("js"));

        await HudToolApplication.RunAsync(["types", At("js")]);

        // types writes contracts.d.ts and contracts.js into an existing folder.
        Assert.Contains("export interface LiveSnapshot {", File.ReadAllText(At("js/contracts.d.ts")));
        Assert.Contains("  seconds_remaining: number | null;", File.ReadAllText(At("js/contracts.d.ts")));
        Assert.Contains("export function normalize(", File.ReadAllText(At("js/contracts.js")));
    }

    /// <summary>
    /// Parses root/score/hud.json as an object, applies the edit and writes it back as compact
    /// JSON.
    /// </summary>
    private void EditManifest(Action<JsonObject> edit)
    {
        var manifest = JsonNode.Parse(File.ReadAllText(At("score/hud.json")))!.AsObject();
        edit(manifest);
        File.WriteAllText(At("score/hud.json"), manifest.ToJsonString());
    }

    /// <summary>
    /// Disposing the writer flushes the text into the entry before the next entry is created.
    /// </summary>
    private static void Write(ZipArchive zip, string name, string text)
    {
        using var writer = new StreamWriter(zip.CreateEntry(name).Open());
        writer.Write(text);
    }
}
