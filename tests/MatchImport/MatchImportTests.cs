using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using DORVIDEX.Contracts;
using DORVIDEX.Live;
using DORVIDEX.Live.Contracts;
using DORVIDEX.Local;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace Dorvidex.Tests.MatchImport;

public sealed class MatchImportTests
{
    const string A1 = "76561198000000011", A2 = "76561198000000012", B1 = "76561198000000021";

    [Fact]
    public async Task ImportedMatchAndLiveRosterLandInTheLibrary()
    {
        await using var images = await ImageServer.StartAsync();
        var data = Directory.CreateTempSubdirectory().FullName;
        var port = FreePort();
        await using var app = LocalHost.Create(["--DorvidexLocal:DataDirectory=" + data, "--DorvidexLocal:Port=" + port]);
        await app.StartAsync();
        var store = app.Services.GetRequiredService<CastLibraryStore>();
        var cup = new CastCompetition { Name = "Cup" };
        store.SaveCompetition(null, cup);
        // As the import screen does: the delivered logo is fetched before the plan is made.
        var client = new MatchImportClient(images.Http);
        var logo = await client.ImageAsync("https://media.example/logo.png", store, default);
        var source = new ImportedMatch("faceit-1", null, "Cup", 3, ["de_mirage"], [
            new("team-a", null, "Alpha", logo!, [new(A1, "a1", "")]),
            new("team-b", null, "Beta", "", [new(B1, "b1", "")])]);
        store.CommitImport(store.PrepareImport(source, WorkspaceDefaults.PremierPoolId, 3, includeMaps: true, competitionAssignment: new() { CompetitionId = cup.Id, CompetitionRound = "Finale" }));
        var match = store.Load().Matches.Single();
        store.SetActiveMatch(match.Id);

        // The live roster adds the stand-in A2 to Alpha.
        using var http = new HttpClient();
        async Task Post(string phase, int ct, int t, int time) => (await http.PostAsync($"http://127.0.0.1:{port}/gsi", new StringContent($$"""
            {"provider": {"name": "Counter-Strike 2", "appid": 730, "steamid": "76561198000000099", "timestamp": {{time}} },
             "map": {"name": "de_mirage", "phase": "{{phase}}", "round": 20, "team_ct": {"score": {{ct}} }, "team_t": {"score": {{t}} } },
             "allplayers": {"{{A1}}": {"name": "a1", "team": "CT"}, "{{A2}}": {"name": "a2", "team": "CT"}, "{{B1}}": {"name": "b1", "team": "T"} } }
            """, Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
        await Post("live", 12, 5, 1700000000);
        var state = app.Services.GetRequiredService<LiveStateStore>();
        store.CommitLiveRosterImport(store.PrepareLiveRosterImport(state.Current, match.TeamA, null, match.TeamB, null, existingMatchId: match.Id), state.Current);
        await Post("gameover", 13, 5, 1700000001);

        var library = store.Load();
        match = library.Matches.Single();
        Assert.Equal("Alpha – Beta", match.Name);
        Assert.Equal(new[] { "default-de_mirage" }, match.MapIds);
        Assert.NotNull(store.ResolveImage(library.Teams.Single(t => t.Id == match.TeamA).Logo!["/cast-media/".Length..]));
        Assert.Equal(new[] { A1, A2 }, library.Players.Where(p => p.TeamId == match.TeamA).Select(p => p.SteamId).Order());
        Assert.Equal((1, 0), (MatchResults.WinsA(match), MatchResults.WinsB(match)));
        Assert.Equal("Cup → Finale", CompetitionCatalog.Summary(library, match));
    }

    [Theory]
    [InlineData("https://media.example/large.png", "Antwort ist zu groß.")]
    [InlineData("https://media.example/chunked.png", "Antwort ist zu groß.")]
    [InlineData("https://media.example/slow.png", null)]
    [InlineData("https://media.example/missing.png", "Bild nicht erreichbar.")]
    [InlineData("https://media.example/text.png", "Bitte eine PNG- oder JPEG-Datei wählen.")]
    [InlineData("http://media.example/logo.png", "Bildadresse wird nicht unterstützt.")]
    [InlineData("https://127.0.0.1/logo.png", "Bildadresse wird nicht unterstützt.")]
    [InlineData("https://user:secret@media.example/logo.png", "Bildadresse wird nicht unterstützt.")]
    public async Task ImageOutsideTheLimitsIsRefused(string url, string? message)
    {
        await using var images = await ImageServer.StartAsync();
        var store = new CastLibraryStore(Directory.CreateTempSubdirectory().FullName);
        var client = new MatchImportClient(images.Http, TimeSpan.FromSeconds(2));
        var error = await Assert.ThrowsAnyAsync<Exception>(() => client.ImageAsync(url, store, default));
        // Without a message the time limit has cancelled the fetch.
        if (message is null) Assert.IsAssignableFrom<OperationCanceledException>(error);
        else Assert.Equal(message, Assert.IsType<InvalidDataException>(error).Message);
        Assert.False(Directory.Exists(Path.Combine(store.DataDirectory, "cast-media")));
    }

    [Fact]
    public void PlanMergesIntoTeamsWithTheSameSourceIdOnly()
    {
        var store = new CastLibraryStore(Directory.CreateTempSubdirectory().FullName);
        var local = new CastTeam { Name = "Alpha eSports", ShortName = "ALP", FaceitId = "team-a" };
        var namesake = new CastTeam { Name = "Beta", ShortName = "BET" };
        var library = store.Load();
        library.Teams.AddRange([local, namesake]);
        library.Players.Add(new() { SteamId = A1, Name = "old", TeamId = namesake.Id });
        store.Save(library);

        var plan = store.PrepareImport(Source(), WorkspaceDefaults.PremierPoolId, 3, includeMaps: false, overwritePlayers: true);

        var teams = plan.Teams.ToArray();
        Assert.Equal((local.Id, "Alpha eSports"), (teams[0].Id, teams[0].Name));
        Assert.NotEqual(namesake.Id, teams[1].Id);
        Assert.Equal((A1, "a1", local.Id), plan.Players.Where(p => p.SteamId == A1).Select(p => (p.SteamId, p.Name, p.TeamId)).Single());
        Assert.Contains(plan.Notes, n => n.Contains("gleichnamiges Team"));
        Assert.Contains(plan.Notes, n => n.StartsWith("Kaderwechsel: old"));
    }

    [Theory]
    [InlineData("same team", "Beide Gegner würden demselben Team zugeordnet.")]
    [InlineData("same player", "Ein Spieler kommt mehrfach im gelieferten Kader vor.")]
    [InlineData("map outside pool", "Map cs_office fehlt im gewählten Mappool. Stammdaten/Pool ergänzen oder Mapübernahme abwählen.")]
    [InlineData("no pool", "Einen vorhandenen Mappool auswählen.")]
    public void PlanRefusesContradictingSources(string fault, string message)
    {
        var store = new CastLibraryStore(Directory.CreateTempSubdirectory().FullName);
        var source = Source();
        source = fault switch
        {
            "same team" => source with { Teams = [source.Teams[0], source.Teams[1] with { FaceitId = "team-a" }] },
            "same player" => source with { Teams = [source.Teams[0], source.Teams[1] with { Players = [new(A1, "a1", "")] }] },
            "map outside pool" => source with { Maps = ["cs_office"] },
            _ => source,
        };
        var error = Assert.Throws<InvalidDataException>(() => store.PrepareImport(source, fault == "no pool" ? "" : WorkspaceDefaults.PremierPoolId, 3, includeMaps: true));
        Assert.Equal(message, error.Message);
    }

    [Theory]
    [InlineData("a1:ct a2:ct b1:t", "A:Recognized B:Recognized")]
    [InlineData("a1:ct", "A:Recognized B:Inferred")]
    [InlineData("a1:ct b1:ct b2:t", "-:Tied B:Recognized")]
    [InlineData("a1:ct a2:t", "-:Conflicting -:Conflicting")]
    [InlineData("coach:ct", "B:Manual A:Manual")]
    public void RosterPlayersDecideWhichTeamHoldsEachSide(string players, string expected)
    {
        var library = new CastLibrary();
        library.Teams.AddRange([new() { Id = "A", Name = "Alpha" }, new() { Id = "B", Name = "Beta" }]);
        library.Players.AddRange([new() { SteamId = "a1", TeamId = "A" }, new() { SteamId = "a2", TeamId = "A" }, new() { SteamId = "coach", TeamId = "A", IsCoach = true },
            new() { SteamId = "b1", TeamId = "B" }, new() { SteamId = "b2", TeamId = "B" }]);
        library.Matches.Add(new() { Id = "m", TeamA = "A", TeamB = "B", ManualCtTeamId = "B" });
        library.ActiveMatchId = "m";
        var game = new GameState("de_mirage", null, null, null, null!, null!, null!, [.. players.Split(' ').Select(p => p.Split(':')).Select(p =>
            new PlayerState(p[0], p[0], p[1] == "ct" ? TeamSide.CounterTerrorists : TeamSide.Terrorists, null, 100))]);
        var resolved = TeamRecognition.Resolve(game, library);
        Assert.Equal(expected, $"{resolved.Ct.TeamId ?? "-"}:{resolved.Ct.Status} {resolved.T.TeamId ?? "-"}:{resolved.T.Status}");
    }

    [Theory]
    [InlineData(" Alpha ", "Alpha")]
    [InlineData("Counter-Terrorists", null)]
    [InlineData("TERRORISTEN", null)]
    [InlineData("team_ct", null)]
    [InlineData("", null)]
    public void SideLabelsAreNoTeamNames(string name, string? expected) => Assert.Equal(expected, CastLibraryStore.LiveRosterTeamName(name));

    [Fact]
    public void LiveRosterReusesTheTeamNamedInCs2AndSkipsBots()
    {
        var store = new CastLibraryStore(Directory.CreateTempSubdirectory().FullName);
        var alpha = new CastTeam { Name = "Alpha", ShortName = "ALP" };
        var library = store.Load();
        library.Teams.Add(alpha);
        store.Save(library);
        var game = new GameState("de_mirage", null, null, null, new SideState("alpha", 0), new SideState("TERRORIST", 0), null!, [
            new PlayerState(A1, "a1", TeamSide.CounterTerrorists, null, 100), new PlayerState("BOT", "Bot Joe", TeamSide.CounterTerrorists, null, 100), new PlayerState(B1, "b1", TeamSide.Terrorists, null, 100)]);
        var snapshot = new LiveSnapshot(3, Guid.NewGuid(), 1, DateTimeOffset.UtcNow, DataFreshness.Live, game);

        var plan = store.PrepareLiveRosterImport(snapshot, null, null, null, "Beta", useCtGameTeam: true);

        Assert.Equal((alpha.Id, "Beta"), (plan.Teams[0].Id, plan.Teams[1].Name));
        Assert.Equal(new[] { A1, B1 }, plan.Players.Select(p => p.SteamId));
        Assert.Contains("Ein Eintrag ohne gültige Steam-ID wurde ausgelassen (zum Beispiel ein Bot).", plan.Notes);
    }

    static ImportedMatch Source() => new("faceit-1", null, "Cup", 3, ["de_mirage"], [
        new("team-a", null, "Alpha", "", [new(A1, "a1", "")]),
        new("team-b", null, "Beta", "", [new(B1, "b1", "")])]);

    static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    /// <summary>An HTTPS image host on 127.0.0.1; its client reaches it under any host name.</summary>
    sealed class ImageServer(WebApplication app, HttpClient http) : IAsyncDisposable
    {
        public HttpClient Http => http;
        static readonly byte[] Png = [137, 80, 78, 71, 13, 10, 26, 10, 0, 0, 0, 13];

        public static async Task<ImageServer> StartAsync()
        {
            using var key = RSA.Create(2048);
            using var created = new CertificateRequest("CN=media.example", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1).CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);
            var builder = WebApplication.CreateSlimBuilder();
            builder.WebHost.ConfigureKestrel(o => o.Listen(IPAddress.Loopback, 0, l => l.UseHttps(certificate)));
            var app = builder.Build();
            const int tooLarge = 4 * 1024 * 1024 + 1;
            app.MapGet("/logo.png", () => Results.Bytes(Png, "image/png"));
            app.MapGet("/text.png", () => Results.Text("not an image"));
            app.MapGet("/large.png", () => Results.Bytes(new byte[tooLarge], "image/png"));
            app.MapGet("/chunked.png", async (HttpResponse response) => { for (var i = 0; i < 5; i++) await response.Body.WriteAsync(new byte[tooLarge / 4]); });
            app.MapGet("/slow.png", async (HttpResponse response) => { await response.Body.WriteAsync(Png); await Task.Delay(30000, response.HttpContext.RequestAborted); });
            await app.StartAsync();
            var port = new Uri(app.Urls.Single()).Port;
            var handler = new SocketsHttpHandler
            {
                ConnectCallback = async (_, cancel) =>
                {
                    var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                    await socket.ConnectAsync(IPAddress.Loopback, port, cancel);
                    return new NetworkStream(socket, true);
                },
                SslOptions = { RemoteCertificateValidationCallback = (_, presented, _, _) => presented?.GetCertHashString() == certificate.GetCertHashString() },
            };
            return new(app, new HttpClient(handler));
        }

        public async ValueTask DisposeAsync()
        {
            http.Dispose();
            await app.DisposeAsync();
        }
    }
}
