/*
 * Checks the playercam rules in isolation. The first two tests cover which adapter-listed sources
 * PlayercamLocalService admits and how browser adapter HTTP refusals turn into authorization
 * failures. The rest cover how PlayercamEncodedBuffer accepts, delays and drops frames, and which
 * observer slot pages the server serves. Buffer frames are built by Wire in the same layout the
 * job tests read back. Time is driven through a fake TimeProvider, so the delay can be stepped
 * without waiting.
 */
using System.Buffers.Binary;
using System.Net;
using DORVIDEX.Local;
using Dorvidex.Tests.LocalServer;
using Microsoft.Extensions.DependencyInjection;

namespace Dorvidex.Tests.Playercams;

public sealed class PlayercamRuleTests
{
    /// <summary>
    /// Only the first row admits the camera; every other row breaks one condition: no scope, the
    /// same source listed by a second adapter, the first adapter refusing access, an expiry 60 s in
    /// the past, or a revoke.
    /// </summary>
    [Theory]
    [InlineData("scope", false, false, 60, false, true)]
    [InlineData(null, false, false, 60, false, false)]
    [InlineData("scope", true, false, 60, false, false)]
    [InlineData("scope", false, true, 60, false, false)]
    [InlineData("scope", false, false, -60, false, false)]
    [InlineData("scope", false, false, 60, true, false)]
    public async Task SourceIsAdmittedOnlyUnderAnUndeniedScopeFromOneAdapterUntilItExpiresOrIsRevoked(string? scope, bool claimedTwice, bool denied, int expiresInSeconds, bool revoked, bool admitted)
    {
        var data = Directory.CreateTempSubdirectory("dorvidex-playercams-").FullName;
        Server.SeedActiveMatch(data);
        await using var cameras = new PlayercamLocalService(new CastLibraryStore(data));
        var camera = Guid.NewGuid();
        var listed = new CameraSourceSnapshot([new CameraSourceDescriptor(camera, "Kamera", DateTimeOffset.UtcNow.AddSeconds(expiresInSeconds))], []);
        using var first = cameras.RegisterAdapter(new Adapter("one", scope, denied ? null : listed));
        // The second adapter lists nothing unless claimedTwice, in which case it lists the very
        // same snapshot as the first.
        using var second = cameras.RegisterAdapter(new Adapter("two", scope, claimedTwice ? listed : new([], [])));
        await cameras.RefreshSourcesAsync();
        // Revoking between two refreshes checks that the later refresh does not admit the source
        // again.
        if (revoked) cameras.Revoke(camera);
        await cameras.RefreshSourcesAsync();

        Assert.Equal(admitted, cameras.GetCameraSources().Any(value => value.Id == camera));
        // Listing and viewer access must agree, so a source that is not listed also has no viewer
        // access.
        Assert.Equal(admitted, cameras.HasViewerAccess(camera));
    }

    /// <summary>
    /// 401, 403 and 404 from either delegate must become CameraSourceAuthorizationException, while
    /// a 500 must not turn into that type.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, true)]
    [InlineData(HttpStatusCode.Forbidden, true)]
    [InlineData(HttpStatusCode.NotFound, true)]
    [InlineData(HttpStatusCode.InternalServerError, false)]
    public async Task BrowserCameraRefusalsEndTheSourcesAuthorization(HttpStatusCode status, bool denied)
    {
        var adapter = new BrowserPlayercamSourceAdapter(_ => throw new HttpRequestException(null, null, status), (_, _) => throw new HttpRequestException(null, null, status), null!, () => "scope");
        Assert.Equal(denied, await Record.ExceptionAsync(() => adapter.GetSourcesAsync(default)) is CameraSourceAuthorizationException);
        Assert.Equal(denied, await Record.ExceptionAsync(() => adapter.RunAsync(new(Guid.NewGuid(), "Kamera"), null!, default)) is CameraSourceAuthorizationException);
    }

    /// <summary>
    /// After an accepted keyframe 1 in a known epoch, each row changes one thing: a delta frame in
    /// a new epoch needs a keyframe first, a keyframe reusing id 1 is invalid, a push with the
    /// earlier owner token is stale, and a 300-byte keyframe exceeds the 200-byte limit.
    /// </summary>
    [Theory]
    [InlineData(false, false, 2u, false, 10, PlayercamPushResult.Accepted)]
    [InlineData(true, false, 2u, false, 10, PlayercamPushResult.NeedKeyframe)]
    [InlineData(false, true, 1u, false, 10, PlayercamPushResult.Invalid)]
    [InlineData(false, false, 2u, true, 10, PlayercamPushResult.StaleOwner)]
    [InlineData(false, true, 2u, false, 300, PlayercamPushResult.MemoryLimit)]
    public void BufferTakesFramesOnlyInOrderFromTheCurrentOwnerFromAKeyframeOnWithinTheLimit(bool newEpoch, bool keyFrame, uint frameId, bool staleOwner, int size, PlayercamPushResult expected)
    {
        var buffer = new PlayercamEncodedBuffer(memoryLimitBytes: 200);
        var camera = Guid.NewGuid();
        var epoch = Guid.NewGuid();
        // Calling BeginSource twice for one camera leaves the first token stale; only the latest
        // token owns the camera.
        var stale = buffer.BeginSource(camera);
        var owner = buffer.BeginSource(camera);
        Assert.Equal(PlayercamPushResult.Accepted, buffer.Push(camera, owner, Wire(epoch, 1, true, 10)));

        Assert.Equal(expected, buffer.Push(camera, staleOwner ? stale : owner, Wire(newEpoch ? Guid.NewGuid() : epoch, frameId, keyFrame, size)));
    }

    [Fact]
    public void FramesArePlayedAfterTheDelayAndDroppedTenSecondsPastIt()
    {
        var clock = new Clock();
        var buffer = new PlayercamEncodedBuffer(clock);
        // Sets a five-second delay and a 1 MiB limit; the fake clock starts at zero ticks.
        buffer.Configure(5, 1 << 20);
        var camera = Guid.NewGuid();
        buffer.Push(camera, buffer.BeginSource(camera), Wire(Guid.NewGuid(), 1, true, 10));

        // At time zero the frame is still inside the delay.
        Assert.Null(buffer.Read(camera, new(), out _, out _));
        clock.Now += TimeSpan.FromSeconds(5);
        // At exactly 5 s the first frame is due, and it comes with reset set.
        using (var frame = buffer.Read(camera, new(), out var reset, out _)) Assert.True(frame is not null && reset);
        // Moving to 15.5 s puts the frame 10.5 s past its due time, beyond the ten-second window,
        // so it is dropped and its memory is released.
        clock.Now += TimeSpan.FromSeconds(10.5);
        Assert.Null(buffer.Read(camera, new(), out _, out _));
        Assert.Equal(0, buffer.MemoryBytes);
    }

    /// <summary>
    /// Valid slots are 0 to 9 written without leading zeros, and the request must not be
    /// cross-site; same-origin or an absent Sec-Fetch-Site header passes.
    /// </summary>
    [Theory]
    [InlineData("0", "", HttpStatusCode.OK)]
    [InlineData("9", "same-origin", HttpStatusCode.OK)]
    [InlineData("10", "", HttpStatusCode.NotFound)]
    [InlineData("07", "", HttpStatusCode.NotFound)]
    [InlineData("-1", "", HttpStatusCode.NotFound)]
    [InlineData("3", "cross-site", HttpStatusCode.NotFound)]
    public async Task SlotPagesAreServedForTheTenObserverSlotsLoadedDirectly(string slot, string fetchSite, HttpStatusCode expected)
    {
        await using var server = await Server.StartAsync();
        using var request = new HttpRequestMessage(HttpMethod.Get, "playercams/slot/" + slot);
        if (fetchSite.Length > 0) request.Headers.Add("Sec-Fetch-Site", fetchSite);
        Assert.Equal(expected, (await server.Http.SendAsync(request)).StatusCode);
        var sources = server.App.Services.GetRequiredService<PlayercamObsSources>();
        // For 07 TryParse yields 7 and for cross-site 3 the number is in range, so neither branch
        // asserts; for 10 and -1 CreateSlotUrl must throw.
        if (int.TryParse(slot, out var number) && expected == HttpStatusCode.OK) Assert.Equal($"http://127.0.0.1:{server.Port}/playercams/slot/{slot}", sources.CreateSlotUrl(number));
        else if (number is < 0 or > 9) Assert.Throws<ArgumentOutOfRangeException>(() => sources.CreateSlotUrl(number));
    }

    /// <summary>A frame in the wire format the service writes: keyframes carry a VP8 keyframe header.</summary>
    private static byte[] Wire(Guid epoch, uint frameId, bool keyFrame, int size)
    {
        // Layout: bytes 0 to 3 hold the PCF1 tag, byte 4 the keyframe flag, byte 5 is set to 1,
        // bytes 8 to 23 hold the epoch GUID in big-endian order, bytes 24 to 27 the frame id and
        // bytes 32 to 35 the payload size, both big-endian, and the payload follows from byte 36.
        var wire = new byte[36 + size];
        "PCF1"u8.CopyTo(wire);
        wire[4] = keyFrame ? (byte)1 : (byte)0;
        wire[5] = 1;
        epoch.TryWriteBytes(wire.AsSpan(8, 16), true, out _);
        BinaryPrimitives.WriteUInt32BigEndian(wire.AsSpan(24), frameId);
        BinaryPrimitives.WriteUInt32BigEndian(wire.AsSpan(32), (uint)size);
        // A keyframe payload starts with the VP8 keyframe header; a delta frame gets 1 in its
        // first byte, the VP8 frame-type bit for an interframe, and zeros after it.
        if (keyFrame) Playercam.KeyFrame.CopyTo(wire, 36);
        else wire[36] = 1;
        return wire;
    }

    /// <summary>
    /// A null snapshot makes GetSourcesAsync throw the authorization exception, which is how the
    /// tests model an adapter that refuses access; RunAsync only waits until it is cancelled.
    /// </summary>
    private sealed class Adapter(string id, string? scope, CameraSourceSnapshot? sources) : ICameraSourceAdapter
    {
        public string Id => id;
        public string? AccessScope => scope;
        public Task<CameraSourceSnapshot> GetSourcesAsync(CancellationToken cancellationToken) =>
            sources is null ? throw new CameraSourceAuthorizationException() : Task.FromResult(sources);
        public Task RunAsync(CameraSourceDescriptor source, ICameraSourceSession session, CancellationToken cancellationToken) =>
            Task.Delay(Timeout.Infinite, cancellationToken);
    }

    /// <summary>
    /// With one timestamp unit per tick, timestamp differences convert straight to TimeSpans, so
    /// setting Now moves the buffer's time without real waiting.
    /// </summary>
    private sealed class Clock : TimeProvider
    {
        public TimeSpan Now;
        public override long TimestampFrequency => TimeSpan.TicksPerSecond;
        public override long GetTimestamp() => Now.Ticks;
    }
}
