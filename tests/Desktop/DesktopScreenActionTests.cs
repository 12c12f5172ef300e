/*
 * Tests that run each desktop screen's main action and then check its effect in the runtime or the
 * cast library, on the same DesktopApp instance as DesktopJobTests. xUnit creates a new instance
 * for each test, so each test gets its own bUnit context, and Dispose ends it and clears the
 * active match. Most tests first save a new match with SaveMatch, whose team and player names
 * carry a fresh suffix, so entries left by earlier tests don't collide with them. Steps that
 * depend on loading or rendering that happens asynchronously are retried with WaitForElement or
 * WaitForAssertion.
 */
using Bunit;
using Microsoft.AspNetCore.Components.Forms;
using DORVIDEX.Live.Contracts;
using DORVIDEX.Local;
using DORVIDEX.Maui;
using DORVIDEX.Maui.Components;
using DORVIDEX.Maui.Updates;

namespace Dorvidex.Tests.Desktop;

/// <summary>The main action of each desktop screen, run with the app's services against its started runtime.</summary>
[Collection(nameof(DesktopApp))]
public sealed class DesktopScreenActionTests(DesktopApp app) : IDisposable
{
    /// <summary>
    /// Created once for each test instance; Dispose disposes it.
    /// </summary>
    readonly BunitContext screens = app.Screens();
    /// <summary>
    /// Resolved on each access from the app's shared provider, so every test reaches the same
    /// runtime and store.
    /// </summary>
    LocalRuntime Runtime => app.Get<LocalRuntime>();
    CastLibraryStore Store => app.Get<CastLibraryStore>();
    /// <summary>
    /// SaveMatch gives each new team exactly one player, so this returns that player; First throws
    /// for a team with none.
    /// </summary>
    CastPlayer Player(string team) => Store.Load().Players.First(p => p.TeamId == team);

    [Fact]
    public void AVetoOnTheActiveMatchIsSavedAtOnce()
    {
        var match = app.SaveMatch(active: true);
        var library = Store.Load();
        // The map to ban is the first map in the new match's pool.
        var map = library.Maps.First(m => m.Id == library.MapPools.Single(p => p.Id == match.MapPoolId).MapIds[0]);
        var active = screens.Render<ActiveMatch>();

        active.Button("Maps & Veto").Click();
        // The ban button is found by an aria-label built from the map's name and team A's name.
        active.WaitForElement($"button[aria-label='{map.Name}: Ban für {library.Teams.Single(t => t.Id == match.TeamA).Name}']").Click();
        // No save button is pressed: the veto must reach the store on the click alone, as the only
        // veto of that match.
        active.WaitForAssertion(() =>
        {
            var veto = Assert.Single(Store.Load().Matches.Single(m => m.Id == match.Id).Vetos);
            Assert.Equal((map.Id, MapDecisionKind.Ban, match.TeamA), (veto.MapId, veto.Type, veto.TeamId));
        });
    }

    [Fact]
    public async Task PlayercamsTakeAWholeDelayOfAtMostTenMinutes()
    {
        var match = app.SaveMatch(active: true);
        var library = Store.Load();
        // The component receives the match, one player from each team and the two teams of the
        // match.
        var cameras = screens.Render<DORVIDEX.Maui.Components.Playercams>(p => p.Add(c => c.MatchId, match.Id)
            .Add(c => c.Players, [Player(match.TeamA), Player(match.TeamB)]).Add(c => c.Teams, [.. library.Teams.Where(t => t.Id == match.TeamA || t.Id == match.TeamB)]));
        // The cameras load after the first render and render again; finding and clicking on the
        // renderer's thread keeps that render from replacing the button's handler in between.
        await cameras.InvokeAsync(() => cameras.Button("Delay & OBS").Click());

        // 601 seconds is one second over ten minutes and is refused with the 0 to 600 message.
        cameras.WaitForElement("input[type=number]").Change("601");
        cameras.WaitForAssertion(() => Assert.Contains("Gib eine ganze Zahl zwischen 0 und 600 ein.", cameras.Markup));
        cameras.Find("input[type=number]").Change("7");
        // An accepted value reaches the runtime's playercam status as its delay.
        cameras.WaitForAssertion(() => Assert.Equal(7, Runtime.Playercams!.GetStatus().DelaySeconds));
    }

    [Fact]
    public void PreparingAnotherMatchSetsAPlayersCameraForThatMatch()
    {
        // The match stays inactive, as this screen prepares a match other than the one being cast.
        var match = app.SaveMatch(active: false);
        var player = Player(match.TeamA);
        // The session carries the library's folder and the camera settings' current revision.
        var preparation = screens.Render<MatchPlayercamPreparation>(p => p.Add(c => c.Session, new CastEditorSession
            { Kind = "playercam-preparation", MatchId = match.Id, WorkspaceDirectory = Store.DataDirectory, WorkspaceRevision = Runtime.CameraInputs!.GetSettingsContext().Revision }));

        // Choosing "none" for the player's source is stored for that match only, under the
        // player's Steam ID.
        preparation.Find($"select[aria-label='Kameraquelle für {player.Name}']").Change("none");
        preparation.WaitForAssertion(() => Assert.Contains("Kameraquelle übernommen.", preparation.Markup));
        var inputs = Runtime.CameraInputs!;
        Assert.Equal("none", inputs.ReadPreparedMatch(inputs.GetSettingsContext(), match.Id).Choices[player.SteamId].Kind);
    }

    [Fact]
    public void APlayersCameraPresetIsSaved()
    {
        // The camera service reads its saved sources and presets only while a match is active.
        var player = Player(app.SaveMatch(active: true).TeamB);
        // Until the camera service has loaded, the preset is not "browser"; waiting for "browser"
        // waits for that load.
        var presets = screens.Render<PlayerCameraPreparation>(p => p.Add(c => c.Library, Store.Load()));
        presets.WaitForAssertion(() => Assert.Equal("browser", Runtime.CameraInputs!.ReadPlayerPreset(player.SteamId).Kind));

        // Searching for the player's name makes the preset select for that player appear.
        presets.Find("input[type=search]").Input(player.Name);
        presets.WaitForElement($"select[aria-label='Kameravorgabe für {player.Name}']").Change("none");
        presets.WaitForAssertion(() => Assert.Contains($"Kameravorgabe für {player.Name} gespeichert.", presets.Markup));
        Assert.Equal("none", Runtime.CameraInputs!.ReadPlayerPreset(player.SteamId).Kind);
    }

    [Fact]
    public async Task TheRosterOfTheRunningGameBecomesTwoTeams()
    {
        // The last four digits of a fresh Steam ID keep these team names distinct from those of
        // other runs of this test.
        var suffix = DesktopApp.Steam()[^4..];
        CastPlayer ct = new() { SteamId = DesktopApp.Steam(), Name = "Cy" }, t = new() { SteamId = DesktopApp.Steam(), Name = "Ty" };
        // These players are in no saved team, so the import has to create two new teams named
        // after the game's sides.
        await app.PostGsiAsync("Gamma " + suffix, "Delta " + suffix, ct, t);
        var import = screens.Render<LiveRosterImport>();

        import.Button("Aktuelles CS2-Match laden").Click();
        import.WaitForElement("select").Change("roster");
        import.Button("Weiter zur Importvorschau").Click();
        import.WaitForAssertion(() => import.Button("Kader importieren").Click());
        import.WaitForAssertion(() =>
        {
            var library = Store.Load();
            // The team names are sorted, so the result does not depend on which side is listed
            // first: Delta comes before Gamma.
            Assert.Equal(["Delta " + suffix, "Gamma " + suffix], library.Players.Where(p => p.SteamId == ct.SteamId || p.SteamId == t.SteamId)
                .Select(p => library.Teams.Single(team => team.Id == p.TeamId).Name).Order());
        });
    }

    [Fact]
    public async Task SidesRecognisedByTheirPlayersKeepTheirSavedTeamsUnderOtherGameNames()
    {
        var match = app.SaveMatch(active: true);
        // The game calls the sides "A" and "B", names no saved team has.
        await app.PostGsiAsync("A", "B", Player(match.TeamA), Player(match.TeamB));
        var import = screens.Render<LiveRosterImport>();

        import.Button("Aktuelles CS2-Match laden").Click();
        import.WaitForAssertion(() => Assert.Equal(("team:" + match.TeamA, "team:" + match.TeamB),
            (import.Find("section[aria-label=CT] select").GetAttribute("value"), import.Find("section[aria-label=T] select").GetAttribute("value"))));
    }

    [Fact]
    public async Task ALiveRoundOfTheActiveMatchIsRecordedListedAndShown()
    {
        var match = app.SaveMatch(active: true);
        await app.PostGsiAsync("A", "B", Player(match.TeamA), Player(match.TeamB));
        // Flushing writes the live round to disk, so the list below can find the recording.
        await Runtime.Recordings!.FlushAsync();
        var list = screens.Render<MatchRecordings>();
        list.WaitForAssertion(() => Assert.Contains(match.Name, list.Markup));

        var recording = (await Runtime.Recordings.ListAsync(Store.DataDirectory)).Single(r => r.MatchId == match.Id);
        // The real recording shows team A's player, and an ID with no recording shows the
        // unavailable message.
        foreach (var (id, shown) in new[] { (recording.Id, Player(match.TeamA).Name), ("missing", "Diese Aufzeichnung ist nicht mehr verfügbar.") })
        {
            var viewer = screens.Render<MatchRecordingViewer>(p => p.Add(v => v.Session, new CastEditorSession { Kind = "recording", Id = id, WorkspaceDirectory = Store.DataDirectory }));
            viewer.WaitForAssertion(() => Assert.Contains(shown, viewer.Markup));
        }
    }

    [Fact]
    public void TheHudListOffersTheInstalledHudAndReportsTheOverlayUnavailable()
    {
        // The Score HUD is installed only if it is missing, so this test and the ones after it
        // share one installation.
        app.Hud();
        var huds = screens.Render<HudManagement>();
        // The button is disabled until the HUD list has loaded.
        huds.WaitForAssertion(() => Assert.False(huds.Button("Über CS2 anzeigen").HasAttribute("disabled")));

        huds.Button("Über CS2 anzeigen").Click();
        // The overlay does not start here, so the screen must say so and the overlay must stay
        // stopped.
        huds.WaitForAssertion(() => Assert.Contains("Overlay konnte nicht gestartet werden. Lokalen Dienst und WebView2 prüfen.", huds.Markup));
        Assert.False(app.Get<DesktopOverlay>().Running);
    }

    [Fact]
    public void CastOutputSwitchesTheHudViewAndReportsTheOverlayUnavailable()
    {
        var hud = app.Hud();
        var output = screens.Render<CastOutput>();

        output.Button("Stats").Click();
        // The Stats button sets the route of the score HUD's installed version.
        output.WaitForAssertion(() => Assert.Equal("views/stats", Runtime.HudViews.View("score", hud.Manifest.Version).Route));
        output.Button("Über CS2 anzeigen").Click();
        output.WaitForAssertion(() => Assert.Contains("Das Overlay konnte nicht geöffnet werden. Bitte Verbindungen und WebView2 prüfen.", output.Markup));
    }

    [Fact]
    public void ThePanelEditorSavesAFieldOfTheHudVersion()
    {
        var version = app.Hud().Manifest.Version;
        // The session ID is the HUD's ID and version joined by a slash.
        var editor = screens.Render<HudPanelEditor>(p => p.Add(e => e.Session, new CastEditorSession { Kind = "panel", Id = "score/" + version }));

        // The input with maxlength 4096 is the title field that is checked below.
        editor.Find("input[maxlength='4096']").Input("Grand Final");
        editor.Find("button[data-desktop-save]").Click();
        // The text is saved as the "title" field of the "main" panel for this HUD version.
        editor.WaitForAssertion(() => Assert.Equal("Grand Final", Runtime.HudPanels.Load("score", version).Text("main", "title")));
    }

    [Theory]
    [InlineData(typeof(CastEditor), "team", "Dieses Team existiert nicht mehr.")]
    [InlineData(typeof(CompetitionEditor), "competition", "Dieser Eintrag existiert nicht mehr.")]
    public void EditorsOfADeletedEntrySayItNoLongerExists(Type editor, string kind, string text)
    {
        // "deleted" is the ID of no saved entry, so the editor loads nothing and shows its
        // message.
        var screen = screens.Render(b => { b.OpenComponent(0, editor); b.AddComponentParameter(1, "Session", new CastEditorSession { Kind = kind, Id = "deleted" }); b.CloseComponent(); });
        screen.WaitForAssertion(() => Assert.Contains(text, screen.Markup));
    }

    [Theory]
    [InlineData(typeof(CastEditor), "team")]
    [InlineData(typeof(CompetitionEditor), "competition")]
    public void EditorsRefuseALogoThatIsNoImageWithTheirMessage(Type editor, string kind)
    {
        var screen = screens.Render(b => { b.OpenComponent(0, editor); b.AddComponentParameter(1, "Session", new CastEditorSession { Kind = kind }); b.CloseComponent(); });
        // The file is named .png but holds text, so it is refused by its content, not by its name.
        screen.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromText("no image", "logo.png"));
        screen.WaitForAssertion(() => Assert.Contains("Bitte PNG/JPEG mit höchstens 4 MB wählen.", screen.Markup));
    }

    [Fact]
    public void ACameraSourceIsSavedInItsEditorAndRemovedOnTheCameraSourcesPage()
    {
        // An active match lets the camera service read and save its sources.
        app.SaveMatch(active: true);
        var inputs = Runtime.CameraInputs!;
        // Each editor gets a session for a new source of the given kind on the current camera
        // settings.
        IRenderedComponent<CameraSourceEditor> Editor(string kind) => screens.Render<CameraSourceEditor>(p => p.Add(e => e.Session,
            new CastEditorSession { Kind = "camera-source", CameraSource = new(inputs.GetSettingsContext(), kind, null!, false) }));
        var network = Editor("network");
        network.Find("input[type=url]").Input("rtsp://127.0.0.1/desk");
        // A URL without a name is refused with the name message.
        network.Find("form").Submit();
        network.WaitForAssertion(() => Assert.Contains("Gib einen Namen für die Netzwerkkamera ein.", network.Markup));
        network.Find("#camera-device-label").Input("Desk cam");
        network.Find("form").Submit();
        network.WaitForAssertion(() => Assert.Contains(inputs.NetworkSources, s => s.Name == "Desk cam"));

        var ndi = Editor("ndi");
        // The manual toggle shows the field for an NDI source key.
        ndi.Find("#camera-manual-toggle").Click();
        ndi.WaitForElement("#camera-ndi-key").Input("DESK (Cam 1)");
        ndi.Find("form").Submit();
        // The key entered becomes the saved source's name.
        ndi.WaitForAssertion(() => Assert.Contains(inputs.SavedPlayerSources, s => s.Name == "DESK (Cam 1)"));
        var cameras = screens.Render<NetworkCameraManager>();
        cameras.Button("NDI-Quellen").Click();
        cameras.WaitForElement("button[aria-label='Quelle DESK (Cam 1) entfernen']").Click();
        // Removing needs a second, confirming click, and that button appears only after the first.
        cameras.WaitForAssertion(() => cameras.Button("Entfernen bestätigen").Click());
        cameras.WaitForAssertion(() => Assert.DoesNotContain(inputs.SavedPlayerSources, s => s.Name == "DESK (Cam 1)"));
    }

    [Fact]
    public void TheCameraDirectorSavesItsFreezeTimeSwitch()
    {
        var observer = screens.Render<RalroliaObserver>();
        // The three switches appear only after the settings have loaded.
        observer.WaitForAssertion(() => Assert.Equal(3, observer.FindAll("input[role=switch]").Count));
        var freezetime = Runtime.Ralrolia.LoadSettings().Freezetime;

        // The second switch is freeze time; flipping the saved value lets the test pass whatever
        // an earlier run left there.
        observer.FindAll("input[role=switch]")[1].Change(!freezetime);
        observer.WaitForAssertion(() => Assert.Equal(!freezetime, Runtime.Ralrolia.LoadSettings().Freezetime));
    }

    [Fact]
    public void AboutFindsTheOfferedReleaseAndTheUpdatePanelRefusesADownloadFromAnUntrustedHost()
    {
        var about = screens.Render<AboutDorvidex>();
        // The check button stays disabled until the updates service is ready.
        about.WaitForAssertion(() => Assert.False(about.Button("Nach Updates suchen").HasAttribute("disabled")));
        about.Button("Nach Updates suchen").Click();
        about.WaitForAssertion(() => Assert.Contains("Version 99.0.0 ist verfügbar.", about.Markup));

        var panel = screens.Render<DesktopUpdatePanel>(p => p.Add(u => u.Visible, true));
        panel.WaitForAssertion(() => Assert.False(panel.Button("Update installieren").HasAttribute("disabled")));
        panel.Button("Update installieren").Click();
        // Installing the offered release is refused with the untrusted download source message.
        panel.WaitForAssertion(() => Assert.Contains("Downloadquelle nicht vertrauenswürdig.", panel.Markup));
    }

    [Fact]
    public async Task TheUpdateNoticeHoldsAReleaseBackWhileAHudIsLive()
    {
        app.Hud();
        var updates = app.Get<DesktopUpdates>();
        await updates.CheckAsync();
        // Without a connected HUD the check leaves a notice to show.
        Assert.NotNull(updates.NoticeFor(false));

        // The hub connection acts as a live HUD browser source and is closed when the test ends.
        await using var hud = await app.ConnectHudAsync();
        var notice = screens.Render<DesktopUpdateNotice>();
        // While a HUD is live the notice is withheld, so NoticeFor returns null.
        notice.WaitForAssertion(() => Assert.Null(updates.NoticeFor(false)));
    }

    public void Dispose()
    {
        // Disposing the context ends its components before the active match is cleared.
        screens.Dispose();
        // The shell's screens start without an active match.
        Store.SetActiveMatch(null);
    }
}
