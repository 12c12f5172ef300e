/*
 * Runs the desktop's cloud services against a cloud stand that each test starts and disposes on
 * its own. The stand is used through a signed-in session or through one or more desks built on it.
 * Its stub endpoints seed HUD releases, imported matches and offered updates, and the tests read
 * the results back through the session's API or the local stores. The tests cover sign-in and
 * token refresh, workspace sync between two desks with a field conflict, preference sync, HUD
 * download and install, roster and preset playercam links, match import with its failure messages,
 * and the update check's version and signature rules.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using Bunit;
using DORVIDEX.ApiClient;
using DORVIDEX.Contracts;
using DORVIDEX.Hud.Tool;
using DORVIDEX.Local;
using DORVIDEX.Maui.Cloud;
using DORVIDEX.Maui.Components;
using DORVIDEX.Maui.Updates;
using Dorvidex.Tests.Playercams;
using Microsoft.Extensions.DependencyInjection;

namespace Dorvidex.Tests.Cloud;

// Shares a collection with the director tests: both change the user's trusted roots, and .NET drops
// trust for a moment after each change, so they must not run side by side.
[Collection("Trusted roots")]
public sealed class CloudJobTests
{
    /// <summary>
    /// Steam ids for the rosters: A1 and A2 play for Alpha and B1 for Beta in the playercam test;
    /// in the import test A2 is marked as a substitute.
    /// </summary>
    const string A1 = "76561198000000011", A2 = "76561198000000012", B1 = "76561198000000021";

    [Fact]
    public async Task SignInReadsTheAccountAndSignOutForgetsIt()
    {
        await using var cloud = await CloudStand.StartAsync();
        var session = await cloud.SignInAsync();
        // Admitted and Online must both hold right after SignInAsync, before any refresh.
        Assert.True(session.Admitted && session.Online);
        Assert.Equal("caster@example.test", session.Profile!.Email);
        Assert.Equal(["Persönlich", "Team"], session.Workspaces.Select(w => w.Name));
        Assert.Single(session.Organizations);
        // A restart keeps no access token; the stored refresh token gets a new one.
        session.Api.AccessToken = null;
        await session.Refresh(force: true);
        Assert.Equal("caster@example.test", (await session.Api.Get<CloudProfile>("me")).Email);

        session.ForgetLogin();
        Assert.False(session.Admitted);
        Assert.Null(session.Profile);
        Assert.Empty(session.Workspaces);
        // After ForgetLogin the same Api object refuses requests instead of sending them with a
        // stale token, and it carries the sign-in prompt as its message.
        var refused = await Assert.ThrowsAsync<CloudRequestException>(() => session.Api.Get<CloudProfile>("me"));
        Assert.Equal("Bitte erneut anmelden.", refused.Message);
    }

    [Fact]
    public async Task WorkspaceChangesSyncBetweenComputersAndConflictsAreReported()
    {
        await using var cloud = await CloudStand.StartAsync();
        await using var first = await cloud.DeskAsync("first");
        await using var second = await cloud.DeskAsync("second");
        // The personal workspace is selected on both desks, so both sync against the same
        // documents.
        var workspace = first.Workspace(personal: true);
        await first.Sync.Select(workspace);
        // The logo is imported from a fixed header followed by 32 random bytes, so its content
        // differs between runs.
        var team = new CastTeam { Name = "Alpha", Logo = first.Library.ImportImage([137, 80, 78, 71, 13, 10, 26, 10, .. RandomNumberGenerator.GetBytes(32)]) };
        // SaveTeam takes the previous team first: null here for a new team, the loaded team in
        // Rename.
        first.Library.SaveTeam(null!, [], team, []);
        await first.Sync.Synchronize();

        await second.Sync.Select(workspace);
        Assert.Equal(("Alpha", team.Logo), (Team(second).Name, Team(second).Logo));
        // The second desk must resolve the synced logo reference minus its first 12 characters, so
        // the image travelled along with the team document.
        Assert.NotNull(second.Library.ResolveImage(team.Logo![12..]));
        Rename(second, "Alpha Esports");
        await second.Sync.Synchronize();
        await first.Sync.Synchronize();
        Assert.Equal("Alpha Esports", Team(first).Name);

        // Both desks rename the same field. The second desk syncs first and its name reaches the
        // cloud. The first desk then meets a cloud change against its own local change, which is
        // reported as a conflict instead of being overwritten.
        Rename(first, "Alpha Lokal");
        Rename(second, "Alpha Cloud");
        await second.Sync.Synchronize();
        await first.Sync.Synchronize();
        var conflict = Assert.Single(first.Sync.Conflicts);
        // The conflict is keyed by the document, "team/" plus the team id, and lists only "name",
        // because Rename keeps the id and logo unchanged.
        Assert.Equal(("team/" + team.Id, "name"), (conflict.Key, Assert.Single(conflict.Fields)));
        Assert.StartsWith("1 Konflikt(e)", first.Sync.Status);
        // With mine: false the cloud's value wins, so the first desk ends with "Alpha Cloud", the
        // name the second desk uploaded.
        await first.Sync.Resolve(conflict.Key, mine: false);
        Assert.Empty(first.Sync.Conflicts);
        Assert.Equal("Alpha Cloud", Team(first).Name);
    }

    /// <summary>
    /// Every desk in these tests holds exactly one team, so Single fails if a sync duplicated it.
    /// </summary>
    static CastTeam Team(Desk desk) => desk.Library.Load().Teams.Single();

    /// <summary>
    /// Writes a new CastTeam with the same Id and Logo, so only the name differs from the stored
    /// team.
    /// </summary>
    static void Rename(Desk desk, string name)
    {
        var team = Team(desk);
        desk.Library.SaveTeam(team, [], new CastTeam { Id = team.Id, Name = name, Logo = team.Logo }, []);
    }

    [Fact]
    public async Task PreferencesSyncBothWays()
    {
        await using var cloud = await CloudStand.StartAsync();
        await using var desk = await cloud.DeskAsync();
        // The first sync uploads the desk's preferences; the console flag read back shows they
        // reached the cloud.
        await desk.Preferences.Synchronize();
        var remote = await desk.Session.Api.Get<CloudDocument>("preferences");
        Assert.True(remote.Data["console"]!.GetValue<bool>());

        remote.Data["additionalArguments"] = "-novid";
        // The write carries the revision just read, so it applies on top of the current cloud
        // document.
        await desk.Session.Api.Write<CloudDocument>(HttpMethod.Put, "preferences", new WriteCloudDocument(remote.Revision, false, remote.Data));
        await desk.Preferences.Synchronize();
        // Pulled preferences land in the launch settings of the signed-in account's folder, which
        // is where AdditionalArguments is checked.
        var folder = GameLaunchSettings.AccountDirectory(desk.Data, desk.Session.Profile!.Id);
        Assert.Equal("-novid", GameLaunchSettings.Load(folder).AdditionalArguments);
        Assert.Null(desk.Preferences.Conflict);
    }

    [Fact]
    public async Task CloudHudIsListedDownloadedAndInstalled()
    {
        await using var cloud = await CloudStand.StartAsync();
        await using var desk = await cloud.DeskAsync();
        // The HUD goes to the non-personal workspace.
        var workspace = desk.Workspace(personal: false);
        var folder = Path.Combine(cloud.Data, "score");
        // The HUD tool scaffolds a web HUD with id "cloud-score" and packs it; the stub endpoint
        // then publishes that archive as a release.
        await HudToolApplication.RunAsync(["init", "web", folder, "--id", "cloud-score"]);
        await HudToolApplication.RunAsync(["pack", folder, folder + ".souhud"]);
        using var upload = await cloud.Http.PostAsync($"stub/workspaces/{workspace.Id}/huds", new ByteArrayContent(File.ReadAllBytes(folder + ".souhud")));
        var release = (await upload.Content.ReadFromJsonAsync<CloudRelease>())!;

        desk.Huds.Select(workspace.Id);
        await desk.Huds.Refresh(default);
        // After Refresh the catalog's latest release for the HUD must equal what the upload
        // returned.
        Assert.Equal(release, await desk.Huds.Latest(release.HudId, default));
        var transfer = new Reports<TransferProgress>();
        var install = new Reports<HudPackageInstallProgress>();
        var installed = await desk.Huds.InstallLatest(release.HudId, transfer, install, default);
        Assert.Equal(("cloud-score", release.Version), (installed.Manifest.Id, installed.Manifest.Version));
        // The last transfer report must count every byte of the packed file, so the whole archive
        // was downloaded.
        Assert.Equal(new FileInfo(folder + ".souhud").Length, transfer.Items[^1].BytesTransferred);
        Assert.Contains(install.Items, p => p.Phase == "Installation abschließen");
        Assert.True(desk.Huds.IsInstalled(release.HudId, release.Version));
        // Installing also makes the HUD id allowed for use, not only present on disk.
        Assert.True(desk.Huds.Allowed("cloud-score"));
    }

    [Fact]
    public async Task RosterPlayercamsAreCreatedListedForTheCasterAndRevoked()
    {
        await using var cloud = await CloudStand.StartAsync();
        await using var receiver = new PlayercamReceiverProcess(new(0, "", ""), Playercam.Receiver());
        await using var desk = await cloud.DeskAsync(cameras: receiver);
        // Playercam links belong to a match in a shared workspace, so the team workspace is
        // selected before the teams and match are saved.
        await desk.Sync.Select(desk.Workspace(personal: false));
        var (alpha, beta) = (new CastTeam { Name = "Alpha" }, new CastTeam { Name = "Beta" });
        desk.Library.SaveTeam(null!, [], alpha, [new() { SteamId = A1, Name = "a1" }, new() { SteamId = A2, Name = "a2" }]);
        desk.Library.SaveTeam(null!, [], beta, [new() { SteamId = B1, Name = "b1" }]);
        var match = new CastMatch { Name = "Finale", TeamA = alpha.Id, TeamB = beta.Id, MapPoolId = WorkspaceDefaults.PremierPoolId, BestOf = 1 };
        desk.Library.SaveMatch(null, match);
        desk.Library.SetActiveMatch(match.Id);
        // Activating a match starts a round of its own; this one waits for it.
        await desk.Sync.Synchronize(waitForTurn: true);
        using var bridge = new PlayercamCasterBridge(desk.Session, desk.Sync, desk.Library, desk.Runtime);
        var copied = new List<string>();
        using var roster = new PlayercamRosterSession(desk.Session, desk.Sync, desk.Library, desk.Runtime, text => { copied.Add(text); return Task.CompletedTask; });
        var library = desk.Library.Load();
        // The roster session needs the match, its players and teams, and the visible flag before
        // it creates links.
        await roster.SetContextAsync(match.Id, [.. library.Players], [.. library.Teams], visible: true);

        await roster.CreateTeamLinksAsync(alpha.Id);
        // Creating links for Alpha makes one camera per player, A1 and A2. Both links are copied
        // as one text, so the clipboard callback runs once.
        Assert.Equal([A1, A2], roster.Cameras.Select(c => c.SteamId).Order());
        Assert.StartsWith("Spielerlinks: 2 erstellt, 0 wiederverwendet, 2 kopiert.", roster.Message);
        Assert.Contains("https://matchcenter.example/playercams/send#", Assert.Single(copied));

        await desk.Runtime.StartAsync();
        await desk.Runtime.Playercams!.RefreshSourcesAsync();
        // The runtime's playercam sources must be exactly the roster's cameras after a refresh.
        Assert.Equal(roster.Cameras.Select(c => c.Id).Order(), desk.Runtime.Playercams.GetSources().Select(s => s.Id).Order());

        roster.RequestRevokeTeam(alpha.Id);
        await roster.ConfirmRevokeAsync();
        // Revoking the team blocks both links. The cloud then lists no playercams for the match.
        Assert.Equal("2 Kameralinks gesperrt, 0 nicht gesperrt.", roster.Message);
        Assert.Empty(await desk.Session.Api.Get<CloudPlayercam[]>($"workspaces/{desk.Workspace(false).Id}/matches/{match.Id}/playercams"));

        // A player's preset link, made on the camera preparation screen, joins the active match for the caster until it is revoked.
        using var screens = new BunitContext();
        screens.JSInterop.Mode = JSRuntimeMode.Loose;
        screens.Services.AddSingleton(desk.Library).AddSingleton(desk.Sync).AddSingleton(desk.Session).AddSingleton(desk.Runtime);
        // PresetScreen replaces the clipboard with a list, so the copied link can be read back.
        var links = screens.Render<PresetScreen>(p => p.Add(c => c.Library, desk.Library.Load()));
        links.WaitForElement("button[aria-label='Spielerlink für b1 erstellen']").Click();
        links.WaitForElement("form").Submit();
        links.WaitForAssertion(() => Assert.Single(links.Instance.Copied));
        var presets = $"workspaces/{desk.Workspace(false).Id}/playercam-presets";
        var preset = Assert.Single(await desk.Session.Api.Get<CloudPlayercam[]>(presets));
        Assert.Equal(B1, preset.SteamId);
        // The copied link carries the preset's id in "N" format right after the fragment mark,
        // followed by more text after a colon.
        Assert.StartsWith($"https://matchcenter.example/playercams/send#{preset.Id:N}:", links.Instance.Copied[0]);
        await desk.Runtime.Playercams.RefreshSourcesAsync();
        // A preset is not tied to a match, yet it becomes the active match's only source once
        // Alpha's links are revoked.
        Assert.Equal(preset.Id, Assert.Single(desk.Runtime.Playercams.GetSources()).Id);
        // The bridge joins it by its join address; only then does the receiver take its pictures.
        await Playercam.Until(() => desk.Runtime.Playercams.GetStatus().Cameras.Any(c => c.Id == preset.Id && c.State == "receiving"));

        // Revoking asks for confirmation, which the danger button gives.
        links.WaitForElement("button[aria-label='Spielerlink für b1 sperren']").Click();
        links.WaitForElement("button.danger").Click();
        links.WaitForAssertion(() => Assert.Contains("Spielerlink gesperrt.", links.Markup));
        Assert.Empty(await desk.Session.Api.Get<CloudPlayercam[]>(presets));
        // Revoking the preset removes it from the cloud and from the runtime's sources.
        Assert.Empty(desk.Runtime.Playercams.GetSources());
    }

    /// <summary>The screen with the clipboard it copies links to.</summary>
    sealed class PresetScreen : PlayerCameraPreparation
    {
        public readonly List<string> Copied = [];
        protected override Task CopyTextAsync(string text) { Copied.Add(text); return Task.CompletedTask; }
    }

    [Fact]
    public async Task CloudMatchIsImportedIntoTheCastLibrary()
    {
        await using var cloud = await CloudStand.StartAsync();
        await using var desk = await cloud.DeskAsync();
        // Seeds the stub with match "1-abc". Team Alpha has A1 and the substitute A2; team Beta
        // has B1.
        await cloud.Http.PutAsJsonAsync("stub/matches/faceit/1-abc", new ImportedMatch("1-abc", null, "Cup", 1, ["de_mirage"], [
            new("team-a", null, "Alpha", "", [new(A1, "a1", ""), new(A2, "a2", "") { IsSubstitute = true }]),
            new("team-b", null, "Beta", "", [new(B1, "b1", "")])]));

        // The provider gets the full room address; the stub answers for "1-abc", so the id is
        // taken from the address.
        var imported = await new CloudMatchImportService(desk.Session).FetchAsync(new("faceit", "https://www.faceit.com/en/cs2/room/1-abc"), default);
        desk.Library.CommitImport(desk.Library.PrepareImport(imported, WorkspaceDefaults.PremierPoolId, 1, includeMaps: true));
        var library = desk.Library.Load();
        Assert.Equal(["Alpha", "Beta"], library.Teams.Select(t => t.Name).Order());
        // Only A1 and B1 become library players, so the substitute A2 is left out of the import.
        Assert.Equal([A1, B1], library.Players.Select(p => p.SteamId).Order());
        Assert.Single(library.Matches, m => m.FaceitId == "1-abc");
    }

    [Theory]
    [InlineData("unknown", "Match nicht gefunden.")]
    [InlineData("signed-out", "Zum Matchabruf bitte erneut online bei dorviDex anmelden.")]
    [InlineData("offline", "Der dorviDex-Onlinedienst ist nicht erreichbar. Zum Laden oder Aktualisieren von Matches wird eine Internetverbindung benötigt. Bereits gespeicherte Matches bleiben verfügbar.")]
    public async Task RefusedOrOfflineMatchImportShowsTheReason(string state, string message)
    {
        await using var cloud = await CloudStand.StartAsync();
        var session = await cloud.SignInAsync();
        // Each case fails differently. "unknown" asks for an id the stub never got, "signed-out"
        // drops the login, and "offline" stops the stub so no request is answered.
        if (state == "signed-out") session.ForgetLogin();
        if (state == "offline") await cloud.Stub.StopAsync();
        // All three failures surface as InvalidDataException, carrying a message meant for the
        // user.
        var error = await Assert.ThrowsAsync<InvalidDataException>(() => new CloudMatchImportService(session).FetchAsync(new("faceit", "9-zzz"), default));
        Assert.Equal(message, error.Message);
    }

    [Fact]
    public async Task NewerDesktopVersionIsOfferedButOnlyFetchedFromTheTrustedHost()
    {
        await using var cloud = await CloudStand.StartAsync();
        // With the default stand, version 99.0.0 is offered, which is newer than the running
        // build.
        var updates = new DesktopUpdates(cloud.Data);
        await updates.CheckAsync();
        Assert.Equal("99.0.0", updates.Available!.Version);
        Assert.Equal("Version 99.0.0 ist verfügbar.", updates.Status);
        // With no HUD open, the notice is the offered release itself.
        Assert.Equal(updates.Available, updates.NoticeFor(hudOpen: false));

        await updates.DownloadAndLaunchAsync();
        // The offered download's host is refused, so nothing is fetched and the error says the
        // source is untrusted.
        Assert.Equal("Downloadquelle nicht vertrauenswürdig.", updates.Error);
    }

    [Theory]
    [InlineData("1.0.0", false, "dorviDex ist aktuell.", null)]
    [InlineData("99.0.0", true, "Updateprüfung nicht verfügbar", "Updates konnten nicht sicher geprüft werden. Später erneut versuchen.")]
    public async Task UpdateCheckOffersOnlyNewerSignedReleases(string offered, bool foreignKey, string status, string? error)
    {
        // The stand offers the given version. 1.0.0 is not newer, so the status says the app is up
        // to date and no release is offered.
        await using var cloud = await CloudStand.StartAsync(offered);
        // Replacing the update key with a freshly made RSA key lets the stand's signed manifest
        // fail verification. The 99.0.0 offer is then dropped and an error is shown.
        if (foreignKey) Environment.SetEnvironmentVariable("DORVIDEX_UPDATE_KEY", RSA.Create(2048).ExportSubjectPublicKeyInfoPem());
        var updates = new DesktopUpdates(cloud.Data);
        await updates.CheckAsync();
        Assert.Null(updates.Available);
        Assert.Equal((status, error), (updates.Status, updates.Error));
    }
}
