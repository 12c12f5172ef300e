/*
 * Checks that HudClockSynchronizer accepts a server clock sample only when the round trip is short
 * and the body carries a server time. A manual timestamp source is advanced by the fake HTTP
 * handler by the configured delay. On success the clock is set to the server time plus half the
 * measured round trip.
 */
using System.Net;
using System.Text;
using DORVIDEX.Live.Contracts;
using Xunit;

namespace Dorvidex.Tests.LiveContracts;

public class HudClockSynchronizerTests
{
    /// <summary>
    /// Timestamp source counted in milliseconds: with a frequency of 1000, each unit of Now is one
    /// millisecond, and only the handler moves it.
    /// </summary>
    sealed class ManualTime : TimeProvider
    {
        public long Now = 1_000_000;
        public override long TimestampFrequency => 1000;
        public override long GetTimestamp() => Now;
    }

    sealed class Host(ManualTime time, int delayMs, string body) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // Advancing the clock inside the send makes the measured round trip exactly delayMs;
            // with 400 the midpoint is 200 ms, which gives the expected .200.
            time.Now += delayMs;
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            { Content = new StringContent(body, Encoding.UTF8, "application/json") });
        }
    }

    /// <summary>
    /// 400 ms with a server time is accepted, 2500 ms is refused as too slow, and a JSON null body
    /// is refused even when fast.
    /// </summary>
    [Theory]
    [InlineData(400, "{\"serverTime\":\"2030-01-01T00:00:00Z\"}", true)]
    [InlineData(2500, "{\"serverTime\":\"2030-01-01T00:00:00Z\"}", false)]
    [InlineData(100, "null", false)]
    public async Task AcceptsOnlyTimelyServerSamples(int delayMs, string body, bool synchronized)
    {
        var time = new ManualTime();
        var clock = new HudClock(time);
        using var http = new HttpClient(new Host(time, delayMs, body));
        Assert.Equal(synchronized, await HudClockSynchronizer.SynchronizeAsync(clock, http, new Uri("http://127.0.0.1/hud-browser/clock")));
        Assert.Equal(synchronized, clock.IsSynchronized);
        // The server time is taken at the midpoint of the round trip.
        if (synchronized) Assert.Equal(new DateTimeOffset(2030, 1, 1, 0, 0, 0, 200, TimeSpan.Zero), clock.UtcNow);
    }
}
