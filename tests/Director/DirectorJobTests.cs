/*
 * Runs the camera director from start to finish. It starts DirectorCloud and the local Server,
 * connects an HLAE script client with the camera control's secret, and links and starts
 * RalroliaController. Game states are then posted one after another, and the test checks the
 * observe message and the campath load commands that reach the script.
 */
using DORVIDEX.Local;
using Dorvidex.Tests.LocalServer;
using Microsoft.Extensions.DependencyInjection;

namespace Dorvidex.Tests.Director;

[Collection("Trusted roots")]
public sealed class DirectorJobTests
{
    [Fact]
    public async Task HlaeScriptIsSteeredByTheCloudDirectorFromTheLiveState()
    {
        await using var cloud = await DirectorCloud.StartAsync();
        await using var server = await Server.StartAsync();
        var camera = server.App.Services.GetRequiredService<HlaeCameraControl>();
        await using var hlae = HlaeScript.Connect(HlaeSetup.WriteScript(server.Data, server.Port, camera.Secret));
        // The presentation worker sends the HUD's outline colours once the script is connected.
        await hlae.NextAsync(m => m.GetProperty("type").GetString() == "outline");
        // Observation is reported as supported once the script is connected.
        Assert.True(camera.ObservationSupported);

        // Each post increments this timestamp, so every posted game state carries a new time.
        var time = 1700000000L;
        await server.PostGameAsync(++time);
        var director = server.App.Services.GetRequiredService<RalroliaController>();
        using var browser = new HttpClient();
        // The login callback fetches the URL it is given with a plain HttpClient and fails on any
        // non-success status.
        await director.LoginAsync(async url => (await browser.GetAsync(url)).EnsureSuccessStatusCode());
        Assert.True(director.Linked, director.Message);
        await director.StartAsync();
        Assert.True(director.Active, director.Message);

        // The second argument is a post to run while waiting for the next observe message.
        var observe = await hlae.NextAsync(m => m.GetProperty("type").GetString() == "observe", () => server.PostGameAsync(++time));
        Assert.Equal("76561198000000004", observe.GetProperty("steamId").GetString());
        // With freeze-time flights on, a freeze time brings the CT spawn flight; a planted bomb then
        // brings the objective flight of site A. Each is published where HLAE loads it.
        Assert.True(await director.SetCinematicAsync("freezetime", true), director.Message);
        await Flight("freeze_ct_spawn_1", () => server.PostGameAsync(++time, phase: "freezetime"));
        await Flight("objective_a", () => server.PostGameAsync(++time, planted: true));
        await director.StopAsync();

        async Task Flight(string path, Func<Task> post)
        {
            // Waits for a "mirv_campath load" command naming the path, then checks that the full
            // path lies under data/ralrolia/campaths, with forward slashes.
            var flight = await hlae.NextAsync(m => m.TryGetProperty("command", out var c) && c.GetString()!.Contains("mirv_campath load") && c.GetString()!.Contains(path), post);
            Assert.Contains(Path.Combine(server.Data, "ralrolia", "campaths", path + ".xml").Replace('\\', '/'), flight.GetProperty("command").GetString());
        }
    }
}
