/*
 * Renders the cloud-facing desktop screens with bUnit from the shared DesktopApp fixture, drives
 * them by clicks and inputs, and checks the outcome through the signed-in session's cloud API as
 * well as through the markup. The fixture and its CloudSession live for the whole collection.
 * Names built from the last four characters of DesktopApp.Steam() therefore vary between tests,
 * and Dispose signs out again after each test. Screens re-render from other threads while loading
 * and syncing, so steps wait with WaitForAssertion or WaitForElement instead of assuming the next
 * render is ready.
 */
using System.Net.Http.Json;
using Bunit;
using Dorvidex.Tests.HudPackages;
using DORVIDEX.Contracts;
using DORVIDEX.Local;
using DORVIDEX.Maui.Cloud;
using DORVIDEX.Maui.Components;

namespace Dorvidex.Tests.Desktop;

/// <summary>The desktop screens that work against the cloud stand-in: sign-in, workspace sync, organisations, the HUD catalog and match import.</summary>
[Collection(nameof(DesktopApp))]
public sealed class DesktopCloudScreenTests(DesktopApp app) : IDisposable
{
    readonly BunitContext screens = app.Screens();
    /// <summary>
    /// Resolved from the app on each use, so every test sees the fixture's one session.
    /// </summary>
    CloudSession Session => app.Get<CloudSession>();

    [Fact]
    public void TheLoginScreenSignsInThroughTheBrowserAndOpensThePersonalWorkspace()
    {
        var ready = false;
        var login = screens.Render<CloudLogin>(p => p.Add(c => c.Ready, () => ready = true));
        // A function rather than an element, because each render replaces the button and a kept
        // reference would go stale.
        var signIn = () => login.Find("button.primary");
        // The button starts disabled and is enabled once the screen is ready to sign in.
        login.WaitForAssertion(() => Assert.False(signIn().HasAttribute("disabled")));

        signIn().Click();
        login.WaitForAssertion(() => Assert.True(ready));
        Assert.Equal(("caster@example.test", "Persönlich"), (Session.Profile!.Email, app.Get<WorkspaceSync>().Current!.Name));
    }

    [Fact]
    public async Task SynchronizingNowPutsTheLibraryIntoTheCloudWorkspace()
    {
        await app.SignInAsync();
        var match = app.SaveMatch(active: false);
        var cloud = screens.Render<CloudManagement>();
        // Content stays disabled until the account has loaded; a click before that would do
        // nothing.
        cloud.WaitForAssertion(() => Assert.False(cloud.Find("fieldset.cloud-content").HasAttribute("disabled")));

        cloud.Button("Jetzt synchronisieren").Click();
        var workspace = app.Get<WorkspaceSync>().Current!.Id;
        // The sync runs in the background after the click, so the workspace's documents are polled
        // until the match appears.
        await Until(async () => (await Session.Api.Get<CloudDocument[]>($"workspaces/{workspace}/documents")).Any(d => d.Id == match.Id));
    }

    [Fact]
    public async Task AnOrganisationIsCreatedOnceItHasANameAndOpensToItsMembers()
    {
        await app.SignInAsync();
        var cloud = screens.Render<CloudManagement>();
        // The screen loads the account first; an action started meanwhile is ignored. Sync events
        // re-render it from other threads, so each step waits for its result.
        cloud.WaitForAssertion(() => Assert.Equal("false", cloud.Find("section").GetAttribute("aria-busy")));
        cloud.Button("Organisationen").Click();
        cloud.WaitForElement("button[aria-controls='new-organization']").Click();
        var name = "Orga " + DesktopApp.Steam()[^4..];

        // A name of only spaces must keep the create button disabled, so blank names are trimmed
        // before the check.
        cloud.WaitForElement("#new-organization input").Input("  ");
        cloud.WaitForAssertion(() => Assert.True(cloud.Button("Organisation erstellen").HasAttribute("disabled")));
        cloud.Find("#new-organization input").Input(name);
        cloud.Button("Organisation erstellen").Click();
        cloud.WaitForAssertion(() => Assert.Contains("Organisation erstellt.", cloud.Markup));
        // The creator is listed as the organisation's owner.
        Assert.Contains(await Session.Api.Get<CloudOrganization[]>("organizations"), o => o.Name == name && o.Role == "Owner");

        // Opened, it lists its members; one added by address joins them and gets a role in a new workspace.
        cloud.WaitForAssertion(() => cloud.FindAll(".cast-list-heading").First(e => e.TextContent.Contains(name)).QuerySelector("button")!.Click());
        cloud.WaitForElement("#organization-tab-members").Click();
        cloud.WaitForElement("button[aria-controls='new-member']").Click();
        cloud.WaitForElement("#new-member input").Input("crew@example.test");
        cloud.Button("Mitglied hinzufügen").Click();
        // Members are listed with the signed-in caster first and the added address after it.
        cloud.WaitForAssertion(() => Assert.Equal(["caster@example.test", "crew@example.test"], cloud.FindAll(".organization-member-identity h3").Select(h => h.TextContent)));
        cloud.Find("#organization-tab-workspaces").Click();
        cloud.WaitForElement("button[aria-controls='new-workspace']").Click();
        cloud.WaitForElement("#new-workspace input").Input("Regie");
        cloud.Button("Workspace erstellen").Click();
        cloud.WaitForAssertion(() => cloud.Button("Workspace verwalten").Click());
        // The second member row of the new workspace gets the Editor role; the confirmation names
        // the added member, the role and the organisation.
        cloud.WaitForAssertion(() => cloud.FindAll(".workspace-member-row select")[1].Change("Editor"));
        cloud.WaitForAssertion(() => Assert.Contains($"crew@example.test: Bearbeiter in {name} - Regie.", cloud.Markup));
    }

    [Fact]
    public async Task SubscribingToAListedHudGivesTheWorkspaceAccess()
    {
        await app.SignInAsync();
        // The HUD belongs to the first organisation that is a publisher. It is listed publicly and
        // gets a release, so it shows in the catalog.
        var hud = await Session.Api.Write<CloudHud>(HttpMethod.Post, "huds", new CreateHud(Session.Organizations.First(o => o.Publisher).Id, "Open " + DesktopApp.Steam()[^4..], "open"));
        await Session.Api.Change(HttpMethod.Put, $"huds/{hud.Id}/listing", new SetHudVisibility(true));
        (await Session.Api.SendTransfer(HttpMethod.Post, $"huds/{hud.Id}/releases", new ByteArrayContent(File.ReadAllBytes(Archives.Native(app.Home, Archives.Manifest()))))).Dispose();
        var catalog = screens.Render<CloudHudManagement>();
        catalog.WaitForAssertion(() => catalog.Button("Weitere HUDs entdecken").Click());

        // Each catalog entry is labelled by its HUD id, so the test subscribes to exactly this
        // HUD.
        catalog.WaitForElement($"article[aria-labelledby='catalog-hud-{hud.Id}'] button.primary").Click();
        catalog.WaitForAssertion(() => Assert.Contains(hud.Name + " abonniert.", catalog.Markup));
        var workspace = app.Get<WorkspaceSync>().Current!.Id;
        // Subscribing grants the current workspace an entitlement that is already approved.
        Assert.True((await Session.Api.Get<CloudGrant[]>($"workspaces/{workspace}/hud-entitlements")).Single(g => g.HudId == hud.Id).Approved);
    }

    [Fact]
    public async Task AFetchedMatchIsImportedWithItsRoster()
    {
        await app.SignInAsync();
        // Two distinct ids, one for each team; the last four characters of a also make the team
        // names differ from other runs.
        string a = DesktopApp.Steam(), b = DesktopApp.Steam();
        (await app.Cloud.Http.PutAsJsonAsync("stub/matches/faceit/desk-1", new ImportedMatch("desk-1", null, "Cup", 3, [], [
            new("team-x", null, "Xenon " + a[^4..], "", [new(a, "xa", "")]), new("team-y", null, "Yotta " + a[^4..], "", [new(b, "yb", "")])]))).EnsureSuccessStatusCode();
        var import = screens.Render<DORVIDEX.Maui.Components.MatchImport>();

        // A click runs once the screen's other renders let it, so each step waits for what its click shows.
        void Load(string match, Action loaded)
        {
            import.Find("input").Input(match);
            import.Button("Match laden").Click();
            import.WaitForAssertion(loaded);
        }

        // An id unknown to the stub shows the not-found message instead of a preview.
        Load("desk-0", () => Assert.Contains("Match nicht gefunden.", import.Markup));
        // The full room address loads desk-1. Once it has loaded, a map pool must be chosen before
        // the preview can continue.
        Load("https://www.faceit.com/en/cs2/room/desk-1", () => import.FindAll("select").First(e => e.TextContent.Contains("Mappool auswählen")).Change(app.Get<CastLibraryStore>().Load().MapPools[0].Id));
        import.Find("select[value='0']").Change("3");
        import.Button("Weiter zur Importvorschau").Click();
        import.WaitForAssertion(() => import.Button("Match und Kader importieren").Click());
        import.WaitForAssertion(() => Assert.Contains("Match und Kader importiert.", import.Markup));

        var library = app.Get<CastLibraryStore>().Load();
        var imported = library.Matches.Single(m => m.FaceitId == "desk-1");
        Assert.Equal([a, b], library.Players.Where(p => p.TeamId == imported.TeamA || p.TeamId == imported.TeamB).Select(p => p.SteamId).Order());
    }

    /// <summary>
    /// Polls every 100 ms and fails after 100 false results, roughly ten seconds.
    /// </summary>
    static async Task Until(Func<Task<bool>> condition)
    {
        for (var i = 0; !await condition(); i++)
        {
            Assert.True(i < 100);
            await Task.Delay(100);
        }
    }

    public void Dispose()
    {
        screens.Dispose();
        // Signed out again, so every screen starts at the login the shell shows first.
        Session.ForgetLogin();
    }
}
