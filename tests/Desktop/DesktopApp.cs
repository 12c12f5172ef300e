using System.Net;
using System.Net.Sockets;
using System.Text;
using Bunit;
using Dorvidex.Tests.Cloud;
using Dorvidex.Tests.HudPackages;
using DORVIDEX.Local;
using DORVIDEX.Maui;
using DORVIDEX.Maui.Cloud;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;

namespace Dorvidex.Tests.Desktop;

/// <summary>
/// The desktop app as <see cref="MauiProgram"/> builds it, on a temporary home folder, with its
/// runtime started on a free loopback port and its cloud pointed at the cloud stand-in. Screens
/// render in bUnit with the app's services.
/// </summary>
public sealed class DesktopApp : IAsyncLifetime
{
    private readonly string? home = Environment.GetEnvironmentVariable("HOME");
    private static long steam = 76561198100000000, clock = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public string Home { get; } = Directory.CreateTempSubdirectory("dorvidex-desktop").FullName;
    public MauiApp App { get; private set; } = null!;
    internal CloudStand Cloud { get; private set; } = null!;
    public T Get<T>() where T : notnull => App.Services.GetRequiredService<T>();

    public async Task InitializeAsync()
    {
        // Started before HOME moves, so the stand-in's certificate is trusted in the user's own store.
        Cloud = await CloudStand.StartAsync();
        // The app keeps its data under the user's home folder; its server reads the port from the
        // environment, and the mobile remote offers only 127.0.0.1.
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("DorvidexLocal__Port", FreePort().ToString());
        Environment.SetEnvironmentVariable("DORVIDEX_REMOTE_LOOPBACK", "1");
        // Screens wait on the runtime and the stand-in, which may take more than bUnit's default second.
        BunitContext.DefaultWaitTimeout = TimeSpan.FromSeconds(20);
        App = MauiProgram.CreateMauiApp();
        await Get<LocalRuntime>().StartAsync();
    }

    public BunitContext Screens()
    {
        var context = new BunitContext();
        context.JSInterop.Mode = JSRuntimeMode.Loose;
        context.Services.AddFallbackServiceProvider(App.Services);
        return context;
    }

    /// <summary>Signs the app's session in and opens the personal workspace, as the login screen does.</summary>
    public async Task SignInAsync()
    {
        var session = Get<CloudSession>();
        if (!session.Admitted) await session.Login(default);
        var sync = Get<WorkspaceSync>();
        await sync.Select(session.Workspaces.Single(w => w.Personal));
        // Waits out any round still running: it rewrites the library when it ends.
        await sync.Synchronize(waitForTurn: true);
    }

    public static string Steam() => Interlocked.Increment(ref steam).ToString();

    /// <summary>Saves two new teams of one player each and a match of them on a pool of four maps.</summary>
    public CastMatch SaveMatch(bool active)
    {
        var store = Get<CastLibraryStore>();
        var library = store.Load();
        var suffix = Steam()[^4..];
        CastTeam a = new() { Name = "Alpha " + suffix }, b = new() { Name = "Bravo " + suffix };
        var pool = new CastMapPool { Name = "Pool " + suffix, MapIds = [.. library.Maps.Take(4).Select(m => m.Id)] };
        var match = new CastMatch { Name = a.Name + " – " + b.Name, TeamA = a.Id, TeamB = b.Id, MapPoolId = pool.Id };
        library.Teams.AddRange([a, b]);
        library.Players.AddRange([new() { SteamId = Steam(), Name = "Ace " + suffix, TeamId = a.Id }, new() { SteamId = Steam(), Name = "Bolt " + suffix, TeamId = b.Id }]);
        library.MapPools.Add(pool);
        library.Matches.Add(match);
        if (active) library.ActiveMatchId = match.Id;
        store.Save(library);
        return match;
    }

    /// <summary>Posts a live round on de_dust2 to the runtime as CS2 does, with one CT and one T player.</summary>
    public async Task PostGsiAsync(string ct, string t, CastPlayer ctPlayer, CastPlayer tPlayer)
    {
        using var http = new HttpClient();
        (await http.PostAsync(Get<LocalRuntime>().Settings.BaseUrl + "gsi", new StringContent($$$"""
            {"provider": {"name": "Counter-Strike 2", "appid": 730, "steamid": "76561198000000099", "timestamp": {{{Interlocked.Increment(ref clock)}}} },
             "map": {"mode": "competitive", "name": "de_dust2", "phase": "live", "round": 1, "team_ct": {"name": "{{{ct}}}", "score": 0}, "team_t": {"name": "{{{t}}}", "score": 0} },
             "round": {"phase": "live"},
             "allplayers": {"{{{ctPlayer.SteamId}}}": {"name": "{{{ctPlayer.Name}}}", "team": "CT", "state": {"health": 100}},
                            "{{{tPlayer.SteamId}}}": {"name": "{{{tPlayer.Name}}}", "team": "T", "state": {"health": 100}} } }
            """, Encoding.UTF8, "application/json"))).EnsureSuccessStatusCode();
    }

    /// <summary>The Score HUD of tests/HudPackages, installed into the runtime once.</summary>
    public InstalledHud Hud()
    {
        var packages = Get<LocalRuntime>().HudPackages;
        return packages.List().FirstOrDefault(p => p.Manifest.Id == "score") ?? packages.Install(Archives.Native(Home, Archives.Manifest()));
    }

    /// <summary>A HUD browser source on the runtime's live feed, as OBS holds one during a cast.</summary>
    public async Task<HubConnection> ConnectHudAsync()
    {
        var address = Get<LocalRuntime>().Settings.BaseUrl;
        var cookies = new CookieContainer();
        using (var http = new HttpClient(new HttpClientHandler { CookieContainer = cookies }))
            (await http.SendAsync(new(HttpMethod.Post, address + "hud-browser/session") { Headers = { { "X-DORVIDEX-HUD", "1" } } })).EnsureSuccessStatusCode();
        var hub = new HubConnectionBuilder().WithUrl(address + "hud-live/v2", o => o.Cookies = cookies).Build();
        await hub.StartAsync();
        return hub;
    }

    public static int FreePort()
    {
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        return ((IPEndPoint)probe.LocalEndpoint).Port;
    }

    public async Task DisposeAsync()
    {
        await Get<LocalRuntime>().DisposeAsync();
        Environment.SetEnvironmentVariable("DorvidexLocal__Port", null);
        Environment.SetEnvironmentVariable("DORVIDEX_REMOTE_LOOPBACK", null);
        Environment.SetEnvironmentVariable("HOME", home);
        await Cloud.DisposeAsync();
    }
}

internal static class ScreenButtons
{
    /// <summary>The first button of the screen whose text holds <paramref name="text"/>.</summary>
    public static AngleSharp.Dom.IElement Button<T>(this IRenderedComponent<T> screen, string text) where T : IComponent =>
        screen.FindAll("button").First(b => b.TextContent.Contains(text));
}

[CollectionDefinition(nameof(DesktopApp), DisableParallelization = true)]
public sealed class DesktopCollection : ICollectionFixture<DesktopApp>;
