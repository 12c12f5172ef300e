using System.Net.Http.Json;
using Bunit;
using DORVIDEX.Contracts;
using DORVIDEX.Local;
using DORVIDEX.Maui.Cloud;
using DORVIDEX.Maui.Components;

namespace Dorvidex.Tests.Desktop;

/// <summary>Job D2 for the screens that work against the cloud stand-in: sign-in, workspace sync and match import.</summary>
[Collection(nameof(DesktopApp))]
public sealed class DesktopCloudScreenTests(DesktopApp app) : IDisposable
{
    readonly BunitContext screens = app.Screens();
    CloudSession Session => app.Get<CloudSession>();

    [Fact]
    public void TheLoginScreenSignsInThroughTheBrowserAndOpensThePersonalWorkspace()
    {
        var ready = false;
        var login = screens.Render<CloudLogin>(p => p.Add(c => c.Ready, () => ready = true));
        var signIn = () => login.Find("button.primary");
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
        cloud.WaitForAssertion(() => Assert.False(cloud.Find("fieldset.cloud-content").HasAttribute("disabled")));

        cloud.Button("Jetzt synchronisieren").Click();
        var workspace = app.Get<WorkspaceSync>().Current!.Id;
        await Until(async () => (await Session.Api.Get<CloudDocument[]>($"workspaces/{workspace}/documents")).Any(d => d.Id == match.Id));
    }

    [Fact]
    public async Task AFetchedMatchIsImportedWithItsRoster()
    {
        await app.SignInAsync();
        string a = DesktopApp.Steam(), b = DesktopApp.Steam();
        (await app.Cloud.Http.PutAsJsonAsync("stub/matches/faceit/desk-1", new ImportedMatch("desk-1", null, "Cup", 3, [], [
            new("team-x", null, "Xenon " + a[^4..], "", [new(a, "xa", "")]), new("team-y", null, "Yotta " + a[^4..], "", [new(b, "yb", "")])]))).EnsureSuccessStatusCode();
        var import = screens.Render<DORVIDEX.Maui.Components.MatchImport>();

        void Load(string match)
        {
            import.Find("input").Input(match);
            import.Button("Match laden").Click();
            import.WaitForAssertion(() => Assert.False(import.Find("fieldset.import-source").HasAttribute("disabled")));
        }

        Load("desk-0");
        Assert.Contains("Match nicht gefunden.", import.Markup);
        Load("https://www.faceit.com/en/cs2/room/desk-1");
        import.FindAll("select").First(e => e.TextContent.Contains("Mappool auswählen")).Change(app.Get<CastLibraryStore>().Load().MapPools[0].Id);
        import.Find("select[value='0']").Change("3");
        import.Button("Weiter zur Importvorschau").Click();
        import.Button("Match und Kader importieren").Click();

        var library = app.Get<CastLibraryStore>().Load();
        var imported = library.Matches.Single(m => m.FaceitId == "desk-1");
        Assert.Equal([a, b], library.Players.Where(p => p.TeamId == imported.TeamA || p.TeamId == imported.TeamB).Select(p => p.SteamId).Order());
    }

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
