using System.Text.RegularExpressions;
using Bunit;
using Dorvidex.RemoteBridge;
using DORVIDEX.Local;
using DORVIDEX.Localization;
using DORVIDEX.Maui;
using DORVIDEX.Maui.Cloud;
using DORVIDEX.Maui.Components;
using DORVIDEX.Maui.Updates;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.WebView.Maui;

namespace Dorvidex.Tests.Desktop;

/// <summary>The desktop shell as MauiProgram builds it, and its screens rendered with its services.</summary>
[Collection(nameof(DesktopApp))]
public sealed class DesktopJobTests(DesktopApp app)
{
    [Fact]
    public async Task TheShellResolvesItsServicesHostsTheDesktopRootAndStartsTheLocalServer()
    {
        // GetService returns null for a type that is not registered, so a missing registration
        // fails this assertion instead of throwing from the provider.
        foreach (var type in new[] { typeof(IApplication), typeof(DesktopUpdates), typeof(CloudSession), typeof(CloudMatchImportService),
            typeof(WorkspaceSync), typeof(CloudHudAccess), typeof(PlayercamCasterBridge), typeof(HudAppLinks), typeof(UserPreferenceSync),
            typeof(MobileRemoteSession), typeof(LocalRuntime), typeof(CastEditorWindows), typeof(StartupConfigStore), typeof(DesktopOverlay),
            typeof(DORVIDEX.Maui.MobileHudPreview), typeof(CastLibraryStore) })
            Assert.NotNull(app.App.Services.GetService(type));
        // The page is built directly: its content must be a BlazorWebView, and Single fails if it
        // hosts no root component or more than one.
        Assert.Equal(typeof(DesktopRoot), Assert.IsType<BlazorWebView>(new MainPage().Content).RootComponents.Single().ComponentType);

        // The fixture's InitializeAsync already started the runtime, so it must be Running here
        // without another start.
        var runtime = app.Get<LocalRuntime>();
        Assert.Equal(LocalServiceState.Running, runtime.ServiceStatus.State);
        // The BaseUrl ends in a slash (the fixture appends "gsi" to it directly), so the relative
        // "health" resolves under it.
        using var http = new HttpClient { BaseAddress = new Uri(runtime.Settings.BaseUrl) };
        Assert.Equal("DORVIDEX Local ready", await http.GetStringAsync("health"));
    }

    [Fact]
    public async Task TheShellsScriptCallsReachFunctionsOfThePageScriptsTheBuildShips()
    {
        // An admitted session with the personal workspace selected lets the shell render past the
        // login screen, so the sidebar below exists.
        await app.SignInAsync();
        var screens = app.Screens();
        try
        {
            var shell = screens.Render<DesktopRoot>();
            // Opening a page focuses the workspace.
            shell.WaitForAssertion(() => shell.Find(".sidebar nav button").Click());
            // In loose mode bUnit answers every JS call without setup and records it, which is
            // what this assertion and the script check below read.
            shell.WaitForAssertion(() => Assert.Contains(screens.JSInterop.Invocations, call => call.Identifier == "focusWorkspace"));
            var markdown = screens.Render<MarkdownField>();
            // FlushAsync runs on the renderer's dispatcher, so the editor's script calls are
            // recorded along with the shell's.
            await markdown.InvokeAsync(markdown.Instance.FlushAsync);
        }
        finally
        {
            // Disposing detaches Studio's shortcuts and the markdown editor.
            await screens.DisposeAsync();
            // Forgetting the login puts the shell back on its sign-in screen, which
            // EachScreenRendersItsContent expects for DesktopRoot.
            app.Get<CloudSession>().ForgetLogin();
        }

        // The invocations recorded during rendering and disposal stay in the list after the
        // context is gone, so the check can run on them now.
        var root = Path.Combine(AppContext.BaseDirectory, "wwwroot");
        var page = File.ReadAllText(Path.Combine(root, "index.html"));
        Assert.Contains("<div id=\"app\">", page);
        // Every script the page loads whose path does not start with "_" is read and joined; a
        // listed file that is not in the build output throws here.
        var scripts = string.Concat(Regex.Matches(page, "<script src=\"([^_\"][^\"]*)\"").Select(m => File.ReadAllText(Path.Combine(root, m.Groups[1].Value))));
        var calls = screens.JSInterop.Invocations.ToList();
        // Each "import" call names a module file under wwwroot; their texts are joined so that
        // exported functions can be searched in them.
        var modules = string.Concat(calls.Where(c => c.Identifier == "import").Select(c => File.ReadAllText(Path.Combine(root, (string)c.Arguments[0]!))));
        // An identifier with exactly one dot, such as "a.b", must show up in the page scripts as
        // window.a followed later by b(; any other identifier, such as "focusWorkspace", must
        // appear in a module as "export function focusWorkspace(".
        foreach (var name in calls.Select(c => c.Identifier).Where(name => name != "import").Distinct())
            Assert.Matches(name.Split('.') is [var global, var function] ? $@"window\.{global}\b[\s\S]*\b{function}\(" : $@"export function {name}\(", name.Contains('.') ? scripts : modules);
    }

    /// <summary>
    /// Each screen with a German text it must show in the default language; "&amp;amp;" stands for
    /// the ampersand because Markup is HTML-encoded.
    /// </summary>
    public static TheoryData<Type, string> Screens => new()
    {
        { typeof(DesktopRoot), "Bei dorviDex anmelden" },
        { typeof(LocalData), "Lokaler Dienst" },
        { typeof(CompetitionManagement), "Wettbewerbe" },
        { typeof(MapManagement), "Maps, Logos und Hintergründe" },
        { typeof(MapPoolManagement), "Mappools" },
        { typeof(DORVIDEX.Maui.Components.MatchImport), "Match importieren" },
        { typeof(ActiveMatch), "Wähle ein Match für deinen Cast" },
        { typeof(CastOutput), "HUD-Ausgabe" },
        { typeof(NetworkCameraManager), "Kameraquellen" },
        { typeof(RalroliaObserver), "Bei ralrolia anmelden" },
        { typeof(GameLauncher), "CS2 starten" },
        { typeof(HudManagement), "HUDs installieren" },
        { typeof(MatchRecordings), "Matchaufzeichnungen" },
        { typeof(MobileRemotePairing), "dorviDex Remote App" },
        { typeof(AboutDorvidex), "Über dorviDex" },
        { typeof(CloudManagement), "Konto &amp; Workspaces" },
    };

    [Theory, MemberData(nameof(Screens))]
    public void EachScreenRendersItsContent(Type screen, string text)
    {
        using var screens = app.Screens();
        // The screen type is known only at run time, so the component is opened through a render
        // tree builder rather than Render<T>.
        Assert.Contains(text, screens.Render(b => { b.OpenComponent(0, screen); b.CloseComponent(); }).Markup);
    }

    /// <summary>
    /// Each row pairs an editor with the kind its session opens and the message it shows when the
    /// name is left empty.
    /// </summary>
    public static TheoryData<Type, string, string> Editors => new()
    {
        { typeof(CastEditor), "team", "Teams brauchen einen Namen" },
        { typeof(CastEditor), "pool", "Mappools benötigen einen Namen" },
        { typeof(CompetitionEditor), "competition", "Wettbewerbe, Seasons und Bereiche benötigen einen Namen" },
    };

    [Theory, MemberData(nameof(Editors))]
    public void AnEditorSavesANewEntryIntoTheCastLibraryOrShowsWhyNot(Type editor, string kind, string emptyName)
    {
        using var screens = app.Screens();
        var store = app.Get<CastLibraryStore>();
        var screen = screens.Render(b =>
        {
            b.OpenComponent(0, editor);
            b.AddComponentParameter(1, "Session", new CastEditorSession { Kind = kind });
            b.CloseComponent();
        });

        // Saving with an empty name must show the message instead of saving.
        screen.Find("button[data-desktop-save]").Click();
        screen.WaitForAssertion(() => Assert.Contains(emptyName, screen.Markup));

        screen.Find("input[required]").Change("Desktop " + kind);
        screen.Find("button[data-desktop-save]").Click();
        screen.WaitForAssertion(() =>
        {
            var library = store.Load();
            // One assertion serves all three kinds, so the name is looked for among teams, map
            // pools and competitions together.
            Assert.Contains("Desktop " + kind, library.Teams.Select(t => t.Name).Concat(library.MapPools.Select(p => p.Name)).Concat(library.Competitions.Select(c => c.Name)));
        });
    }

    [Fact]
    public void TheLauncherInstallsTheGameStateConfigIntoACs2Folder()
    {
        using var screens = app.Screens();
        var launcher = screens.Render<GameLauncher>();
        // The folder lies under the temporary home, so the config is written only there.
        var cs2 = Directory.CreateDirectory(Path.Combine(app.Home, "cs2")).FullName;
        void InstallGsi(string folder)
        {
            launcher.Find("#launcher-path").Input(folder);
            launcher.FindAll("button").First(b => b.TextContent.Contains("GSI einrichten")).Click();
        }

        // An empty folder is refused before any file is written.
        InstallGsi(cs2);
        launcher.WaitForAssertion(() => Assert.Contains("Bitte eine gültige CS2-Installation auswählen.", launcher.Markup));

        // With game/csgo/cfg and an empty game/bin/win64/cs2.exe in place the folder is accepted,
        // and the config is written into cfg.
        Directory.CreateDirectory(Path.Combine(cs2, "game", "csgo", "cfg"));
        Directory.CreateDirectory(Path.Combine(cs2, "game", "bin", "win64"));
        File.WriteAllText(Path.Combine(cs2, "game", "bin", "win64", "cs2.exe"), "");
        InstallGsi(cs2);
        var config = Path.Combine(cs2, "game", "csgo", "cfg", "gamestate_integration_dorvidex.cfg");
        // The config points CS2 at the runtime's own port, followed by /gsi.
        launcher.WaitForAssertion(() => Assert.Contains($":{app.Get<LocalRuntime>().Settings.Port}/gsi", File.ReadAllText(config)));
    }

    [Fact]
    public void StartupConfigsAreSaved()
    {
        using var screens = app.Screens();
        var list = screens.Render<StartupConfigManagement>();
        // The list's first button opens the form for a new config.
        list.Find("button").Click();
        list.WaitForElement("input[required]").Input("Caster");
        list.Find("textarea").Input("cl_hud_color 4");
        list.Find("button[data-desktop-save]").Click();

        list.WaitForAssertion(() => Assert.Contains("Config gespeichert.", list.Markup));
        // The save must reach the store with exactly the name and content entered.
        Assert.Contains(app.Get<StartupConfigStore>().List(), config => config is { Name: "Caster", Content: "cl_hud_color 4" });
    }

    [Fact]
    public void TheLanguagePickerSwitchesTheInterface()
    {
        using var screens = app.Screens();
        var preferences = app.Get<UserPreferenceSync>();
        try
        {
            var picker = screens.Render<LanguagePicker>();
            // The English button switches the interface language and the synced preference
            // together.
            picker.Find("button[aria-label=English]").Click();
            picker.WaitForAssertion(() => Assert.Equal(("en", "en"), (UiText.Language, preferences.Language)));
            // A screen rendered after the switch already shows English text.
            Assert.Contains("Teams &amp; players", screens.Render<DesktopNavigation>().Markup);
        }
        finally { preferences.SelectLanguage("de"); }
    }

    [Fact]
    public async Task TheMobileRemoteStartsAndShowsItsPairingCode()
    {
        using var screens = app.Screens();
        var runtime = app.Get<LocalRuntime>();
        // The remote gets a free port before it starts, and with keeps every other preference as
        // saved.
        await runtime.SaveMobileRemotePreferencesAsync(runtime.MobileRemotePreferences with { Port = DesktopApp.FreePort() });
        var pairing = screens.Render<MobileRemotePairing>();
        try
        {
            // Before starting, the screen offers to serve on all network interfaces.
            Assert.Equal("Auf allen Netzwerkschnittstellen bereitstellen", pairing.Find(".mobile-remote-option label").TextContent.Trim());
            pairing.FindAll("button").First(b => b.TextContent.Contains("Fernsteuerung starten")).Click();
            // Starting the remote can take a while, so this waits up to 20 seconds for a pairing
            // to exist.
            pairing.WaitForAssertion(() => Assert.NotNull(runtime.CurrentMobilePairing), TimeSpan.FromSeconds(20));
            // The pairing code is shown as an inline PNG image.
            pairing.WaitForAssertion(() => Assert.Contains("data:image/png;base64,", pairing.Markup));
        }
        finally { await runtime.StopMobileRemoteAsync(); }
    }
}
