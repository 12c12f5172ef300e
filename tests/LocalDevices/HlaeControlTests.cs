/*
 * Tests the HLAE camera control socket and the files written for HLAE. A script connects to
 * hlae/control and proves itself with the camera's secret; a bad secret closes the socket. After
 * that, the script answers each numbered command with a done message, and its ok flag decides
 * whether the camera's awaiting call completes or throws IOException. Two file tests cover the
 * sanitised camera path and the generated script. WaitAsync is the polling helper that the radar
 * tests reuse.
 */
using System.Net.WebSockets;
using System.Text.Json;
using DORVIDEX.Local;
using Microsoft.Extensions.DependencyInjection;
using Dorvidex.Tests.LocalServer;
using Xunit;

namespace Dorvidex.Tests.LocalDevices;

public sealed class HlaeControlTests
{
    [Fact]
    public async Task ScriptWithSecretIsConnectedAndConfirmsCameraCommands()
    {
        await using var server = await Server.StartAsync();
        var camera = server.App.Services.GetRequiredService<HlaeCameraControl>();
        using var script = await server.ConnectAsync("hlae/control");
        await Server.SendAsync(script, JsonSerializer.Serialize(new { type = "hello", secret = camera.Secret, observe = true }));
        // The connection is recorded asynchronously after the hello, so it is polled rather than
        // asserted at once.
        await WaitAsync(() => Task.FromResult(camera.Connected));
        Assert.True(camera.ObservationSupported);
        // Replies to a received command by echoing its numeric id; ok false makes the camera side
        // fail the pending call.
        Task Answer(JsonDocument sent, bool ok) => Server.SendAsync(script, JsonSerializer.Serialize(new { type = "done", id = sent.RootElement.GetProperty("id").GetInt64(), ok }));
        // A script that connects is first sent the HUD's outline colours.
        using (var outline = JsonDocument.Parse((await Server.ReceiveAsync(script))!))
        {
            Assert.Equal("outline", outline.RootElement.GetProperty("type").GetString());
            await Answer(outline, true);
        }

        // Started before the script reads, since the observe message is only sent once this call
        // runs; it completes only after the script answers.
        var observed = camera.ObservePlayerAsync(Server.CtPlayer, CancellationToken.None);
        using var message = JsonDocument.Parse((await Server.ReceiveAsync(script))!);
        Assert.Equal("observe", message.RootElement.GetProperty("type").GetString());
        Assert.Equal(Server.CtPlayer, message.RootElement.GetProperty("steamId").GetString());
        await Answer(message, true);
        await observed;

        // A refusal from the script surfaces as IOException on the sender.
        var refused = camera.SendCommandAsync("spec_mode 4", CancellationToken.None).AsTask();
        using var command = JsonDocument.Parse((await Server.ReceiveAsync(script))!);
        await Answer(command, false);
        await Assert.ThrowsAsync<IOException>(() => refused);
    }

    /// <summary>
    /// Missing, empty, lower-cased and wrong 64-character secrets are all refused; a lower-cased
    /// copy of the real secret counts as wrong.
    /// </summary>
    [Theory]
    [InlineData(null)]
    [InlineData("")]
    [InlineData("lower")]
    [InlineData("other")]
    public async Task WrongSecretIsRefused(string? variant)
    {
        await using var server = await Server.StartAsync();
        var camera = server.App.Services.GetRequiredService<HlaeCameraControl>();
        var secret = variant switch { "lower" => camera.Secret.ToLowerInvariant(), "other" => new string('A', 64), _ => variant };
        using var script = await server.ConnectAsync("hlae/control");
        await Server.SendAsync(script, JsonSerializer.Serialize(new { type = "hello", secret, observe = true }));
        // Receive yields null once the server closes the socket, and the close status records a
        // policy violation.
        Assert.Null(await Server.ReceiveAsync(script));
        Assert.Equal(WebSocketCloseStatus.PolicyViolation, script.CloseStatus);
        Assert.False(camera.Connected);
        // With no script connected, commands fail with IOException.
        await Assert.ThrowsAsync<IOException>(() => camera.SendCommandAsync("spec_mode 4", CancellationToken.None).AsTask());
    }

    [Fact]
    public async Task CameraPathIsPublishedUnderASafeName()
    {
        var directory = Directory.CreateTempSubdirectory("dorvidex-hlae-").FullName;
        try
        {
            // The quote, semicolon, both dots and the slash each become an underscore, so a"b;../c
            // becomes a_b____c, written as an .xml file under campaths.
            var path = await new HlaeCameraControl(directory).PublishCameraPathAsync("a\"b;../c", "<campath/>"u8.ToArray(), CancellationToken.None);
            Assert.Equal(Path.Combine(directory, "campaths", "a_b____c.xml"), path);
            Assert.Equal("<campath/>", File.ReadAllText(path));
        }
        finally { Directory.Delete(directory, true); }
    }

    [Fact]
    public void WrittenScriptConnectsBothSocketsWithTheSecret()
    {
        var directory = Directory.CreateTempSubdirectory("dorvidex-hlae-").FullName;
        try
        {
            var secret = new HlaeCameraControl(directory).Secret;
            // Port 5123 and the secret are substituted into both socket URLs and a single-quoted
            // literal, and no placeholder text may remain.
            var script = File.ReadAllText(HlaeSetup.WriteScript(directory, 5123, secret));
            Assert.Contains("ws://127.0.0.1:5123/hlae/radar", script);
            Assert.Contains("ws://127.0.0.1:5123/hlae/control", script);
            Assert.Contains("'" + secret + "'", script);
            Assert.DoesNotContain("__DORVIDEX_", script);
            // A lower-cased secret is refused when writing the script.
            Assert.Throws<ArgumentException>(() => HlaeSetup.WriteScript(directory, 5123, secret.ToLowerInvariant()));
        }
        finally { Directory.Delete(directory, true); }
    }

    /// <summary>
    /// Polls up to 100 times; the 50 ms delay sits in the loop's increment, so the first check runs
    /// at once and the whole wait lasts about five seconds before failing.
    /// </summary>
    internal static async Task WaitAsync(Func<Task<bool>> condition)
    {
        for (var i = 0; i < 100; i++, await Task.Delay(50)) if (await condition()) return;
        Assert.Fail("Condition not reached.");
    }
}
