/*
 * Tests for preparing a CS2 launch: finding the install through Steam library files, deploying the
 * GSI file and startup configs, building the HLAE launch command, remembering launch consent and
 * installing HLAE from a release. Each test works in its own temporary Steam root, which Cs2 fills
 * with a library list, an app manifest and a game tree, and which Dispose deletes. The HLAE
 * install gets its responses from a stub HttpMessageHandler rather than the network.
 */
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using DORVIDEX.Live.Client;
using DORVIDEX.Local;

namespace Dorvidex.Tests.Director;

public sealed class GameSetupTests : IDisposable
{
    /// <summary>
    /// xUnit creates one instance per test, so every test gets a fresh root.
    /// </summary>
    private readonly string root = Directory.CreateTempSubdirectory("dorvidex-steam-").FullName;

    /// <summary>A Steam root whose library list names a second library holding CS2.</summary>
    private string Cs2(string installdir = "Counter-Strike Global Offensive")
    {
        var library = Path.Combine(root, "library two");
        // The game tree is always created under the default folder name whatever installdir says,
        // so any other installdir makes the manifest point somewhere else.
        var cs2 = Path.Combine(library, "steamapps", "common", "Counter-Strike Global Offensive");
        Directory.CreateDirectory(Path.Combine(cs2, "game", "csgo", "cfg"));
        Directory.CreateDirectory(Path.Combine(cs2, "game", "bin", "win64"));
        File.WriteAllText(Path.Combine(cs2, "game", "bin", "win64", "cs2.exe"), "");
        Directory.CreateDirectory(Path.Combine(root, "steamapps"));
        // Backslashes in the library path are doubled because VDF strings escape them. The root's
        // list names the second library under key "1".
        File.WriteAllText(Path.Combine(root, "steamapps", "libraryfolders.vdf"), $"\"libraryfolders\"\n{{\n\t\"1\"\n\t{{\n\t\t\"path\"\t\t\"{library.Replace("\\", "\\\\")}\"\n\t}}\n}}");
        // installdir is written verbatim, so "../../../escaped" climbs from
        // library/steamapps/common up three levels to root/escaped.
        File.WriteAllText(Path.Combine(library, "steamapps", "appmanifest_730.acf"), $"\"AppState\"\n{{\n\t\"appid\"\t\t\"730\"\n\t\"installdir\"\t\t\"{installdir}\"\n}}");
        return cs2;
    }

    [Fact]
    public async Task LaunchIsPreparedForTheFoundInstallation()
    {
        var cs2 = Cs2();
        // Starting from the root alone, exactly one installation is found: the second library's
        // game folder.
        Assert.Equal([cs2], GsiInstaller.FindInstallations([root]));
        var settings = LocalSettings.LoadOrCreate(Path.Combine(root, "data"), 5085);
        // Install returns the path of the file it wrote, and that file's text must equal the
        // settings' GSI config for port 5085.
        Assert.Equal(settings.GsiConfig, File.ReadAllText(GsiInstaller.Install(cs2, settings)));

        var configs = new StartupConfigStore(Path.Combine(root, "account"));
        // A fresh store lists only the built-in default config.
        Assert.Equal(StartupConfigStore.Default(), Assert.Single(configs.List()));
        var caster = configs.Save(null, "Caster", "cl_showfps 1\n");
        // Deploy returns a file name relative to game/csgo/cfg, which later becomes the +exec
        // argument.
        var deployed = configs.Deploy(configs.Get(caster.Id), cs2);
        Assert.Equal("cl_showfps 1\n", File.ReadAllText(Path.Combine(cs2, "game", "csgo", "cfg", deployed)));

        new GameLaunchSettings { Cs2Path = cs2, WindowMode = GameWindowMode.Windowed, AdditionalArguments = "-novid", StartupConfigId = caster.Id }.Save(configs.SettingsDirectory);
        var saved = GameLaunchSettings.Load(configs.SettingsDirectory);
        Assert.Equal(caster, configs.Get(saved.StartupConfigId));
        // The secret is 64 hex characters, the form HlaeScript.Connect looks for.
        var script = HlaeSetup.WriteScript(Path.Combine(root, "data"), 5085, new string('A', 64));
        // The record copy sets Config to the deployed file name so that the launch execs it.
        var launch = HlaeSetup.LaunchInfo(Path.Combine(root, "hlae"), cs2, script, saved with { Config = deployed });
        // The value following -programPath must be the game's cs2.exe.
        Assert.Equal(Path.Combine(cs2, "game", "bin", "win64", "cs2.exe"), launch.ArgumentList[launch.ArgumentList.IndexOf("-programPath") + 1]);
        // The last argument is the game's own command line. It contains -windowed from WindowMode
        // and -novid from AdditionalArguments, then +exec of the deployed config and the script
        // path with backslashes turned into forward slashes.
        Assert.Equal($"-steam -insecure -console -windowed -novid +exec \"{deployed}\" +sv_lan 1 +mirv_script_load \"{script.Replace('\\', '/')}\"", launch.ArgumentList[^1]);

        var consent = new HlaeLaunchConsent(configs.SettingsDirectory);
        // Choosing ConfirmOnThisPc returns true, and the choice is stored in the settings
        // directory.
        Assert.True(await consent.ConfirmAsync(_ => Task.FromResult(HlaeConsentChoice.ConfirmOnThisPc), CancellationToken.None));
        // This prompt throws if it is ever called, so a true result proves the stored consent
        // answered without asking.
        Assert.True(await consent.ConfirmAsync(_ => throw new InvalidOperationException("asked again"), CancellationToken.None));
    }

    [Theory]
    [InlineData("../../../escaped")]
    [InlineData("missing")]
    public void InstallationsOutsideTheLibraryOrWithoutTheGameAreIgnored(string installdir)
    {
        // Both rows leave the manifest pointing away from the game folder. "missing" names nothing
        // at all. "../../../escaped" names a complete game tree built below at root/escaped,
        // outside the library, which must still be ignored.
        Cs2(installdir);
        Directory.CreateDirectory(Path.Combine(root, "escaped", "game", "csgo", "cfg"));
        Directory.CreateDirectory(Path.Combine(root, "escaped", "game", "bin", "win64"));
        File.WriteAllText(Path.Combine(root, "escaped", "game", "bin", "win64", "cs2.exe"), "");
        Assert.Empty(GsiInstaller.FindInstallations([root]));
    }

    [Theory]
    [InlineData(HlaeConsentChoice.ConfirmOnce, true, true)]
    [InlineData(HlaeConsentChoice.Cancel, false, true)]
    public async Task OnlyAConsentForThisPcIsKept(HlaeConsentChoice choice, bool launches, bool asksAgain)
    {
        var consent = new HlaeLaunchConsent(root);
        // Only ConfirmOnThisPc is remembered. ConfirmOnce launches but the next call asks again,
        // and Cancel neither launches nor is kept.
        Assert.Equal(launches, await consent.ConfirmAsync(_ => Task.FromResult(choice), CancellationToken.None));
        var asked = false;
        await consent.ConfirmAsync(_ => { asked = true; return Task.FromResult(HlaeConsentChoice.Cancel); }, CancellationToken.None);
        Assert.Equal(asksAgain, asked);
    }

    /// <summary>
    /// The trueview line is appended with the config's own line ending. A missing final newline is
    /// added first, so "cl_showfps 1" gains "\n", and CRLF or lone CR endings are kept. Any
    /// case-insensitive mention, even inside a comment, counts as present, but the name must stand
    /// on its own, so my_cl_trueview_show_status does not count.
    /// </summary>
    [Theory]
    [InlineData("cl_showfps 1", "cl_showfps 1\ncl_trueview_show_status 0\n")]
    [InlineData("a\r\nb", "a\r\nb\r\ncl_trueview_show_status 0\r\n")]
    [InlineData("a\rb\r", "a\rb\rcl_trueview_show_status 0\r")]
    [InlineData("// CL_TRUEVIEW_SHOW_STATUS 1", "// CL_TRUEVIEW_SHOW_STATUS 1")]
    [InlineData("my_cl_trueview_show_status 1\n", "my_cl_trueview_show_status 1\ncl_trueview_show_status 0\n")]
    public void TrueViewLineIsAddedOnceInTheConfigsLineEnding(string content, string upgraded) =>
        Assert.Equal(upgraded, StartupConfigUpgrade.AddTrueViewIfMissing(content));

    [Theory]
    [InlineData("dorviDex Standard (2)", true)]
    [InlineData("DORVIDEX STANDARD", true)]
    [InlineData("My Standard", false)]
    public void CopiesOfTheStandardConfigMergeIntoTheBuiltInOne(string name, bool merged)
    {
        var standard = StartupConfigStore.Default();
        // The copy differs only in BOM, line endings, blank lines, a comment and the trueview line.
        var copy = new StartupConfig("copy", name, "\uFEFF// mine\r\n\r\n" + standard.Content.Replace("cl_trueview_show_status 0", "").ReplaceLineEndings("\r\n"));
        // The copy comes before the standard. Names equal to the standard's when compared
        // case-insensitively, with or without a " (2)" suffix, are merged; "My Standard" is not.
        var (configs, aliases) = StandardStartupConfigs.Consolidate([copy, standard]);
        Assert.Equal(merged ? 1 : 2, configs.Length);
        // When the configs merge, the copy's id becomes an alias of the default id, and the
        // remaining default carries the copy's content, including its "// mine" comment.
        Assert.Equal(merged, aliases.GetValueOrDefault("copy") == StartupConfigStore.DefaultId);
        Assert.Equal(merged, configs.Single(c => c.Id == StartupConfigStore.DefaultId).Content.Contains("// mine"));
    }

    /// <summary>
    /// Each row is refused for a different reason: it leaves the cfg folder, puts a quote into the
    /// +exec argument, names a file that does not exist, or lacks the .cfg extension. Arguments
    /// must throw InvalidDataException for every one.
    /// </summary>
    [Theory]
    [InlineData("../autoexec.cfg")]
    [InlineData("caster\".cfg")]
    [InlineData("absent.cfg")]
    [InlineData("caster.txt")]
    public void LaunchRefusesConfigsOutsideTheGameConfigFolder(string config)
    {
        var cs2 = Cs2();
        Assert.Throws<InvalidDataException>(() => new GameLaunchSettings { Cs2Path = cs2, Config = config }.Arguments());
    }

    /// <summary>Answers the release lookup with v2.0.0 and every other request with the zip.</summary>
    sealed class Release(byte[] zip) : HttpMessageHandler
    {
        /// <summary>
        /// Requests to api.github.com get release v2.0.0 with one asset whose digest is the SHA-256
        /// of the zip, so a hash check against the download passes. Every other request, including
        /// the asset URL, gets the zip bytes.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = request.RequestUri!.Host == "api.github.com"
                ? new StringContent(JsonSerializer.Serialize(new { tag_name = "v2.0.0", assets = new[] { new { name = "hlae_2_0_0.zip",
                    browser_download_url = "https://github.com/advancedfx/advancedfx/releases/download/v2.0.0/hlae_2_0_0.zip",
                    digest = "sha256:" + Convert.ToHexString(SHA256.HashData(zip)) } } }))
                : new ByteArrayContent(zip) });
    }

    [Fact]
    public async Task InstallReplacesAVersionFolderMissingTheHookDll()
    {
        var zip = new MemoryStream();
        // leaveOpen keeps the stream usable, and the archive is disposed before ToArray so its
        // central directory gets written. Both entries are empty.
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
            foreach (var name in new[] { "hlae.exe", "x64/AfxHookSource2.dll" }) archive.CreateEntry(name);
        var hlae = Path.Combine(root, "hlae");
        // The existing v2.0.0 folder holds only hlae.exe and lacks x64/AfxHookSource2.dll.
        Directory.CreateDirectory(Path.Combine(hlae, "v2.0.0"));
        File.WriteAllText(Path.Combine(hlae, "v2.0.0", "hlae.exe"), "");
        // The install must replace that incomplete folder instead of accepting it, returning the
        // same version path with the hook DLL now present.
        var installed = await new HlaeSetup(hlae, () => new HttpClient(new Release(zip.ToArray()))).InstallAsync(false);
        Assert.Equal(Path.Combine(hlae, "v2.0.0"), installed);
        Assert.True(File.Exists(Path.Combine(installed, "x64", "AfxHookSource2.dll")));
    }

    public void Dispose() => Directory.Delete(root, true);
}
