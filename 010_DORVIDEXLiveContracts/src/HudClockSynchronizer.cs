/*
 * Fetches the clock endpoint once and passes the parsed sample to the clock, returning true only
 * when the clock accepts it. Calls for the same clock run one at a time through its
 * SynchronizationGate. Cancellation, the timeout, a non-success status and JSON errors surface as
 * exceptions rather than false.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace DORVIDEX.Live.Contracts;

/// <summary>
/// Shared HTTP transport for the host's lightweight UTC endpoint.
/// </summary>
public static class HudClockSynchronizer
{
    public static async Task<bool> SynchronizeAsync(
        HudClock clock,
        HttpClient http,
        Uri clockAddress,
        CancellationToken token = default)
    {
        ArgumentNullException.ThrowIfNull(clock);

        await clock.SynchronizationGate.WaitAsync(token);
        try
        {
            using CancellationTokenSource timeout =
                CancellationTokenSource.CreateLinkedTokenSource(token);
            // The 3-second limit covers both receiving the headers and reading the body.
            timeout.CancelAfter(TimeSpan.FromSeconds(3));

            using var request = new HttpRequestMessage(
                HttpMethod.Get,
                clockAddress);

            request.Headers.CacheControl = new CacheControlHeaderValue
            {
                NoCache = true,
                NoStore = true
            };

            // The request token is taken just before sending, so the measured round trip excludes
            // the time spent building the request.
            HudClockRequest started = clock.BeginSynchronization();
            using HttpResponseMessage response = await http.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                timeout.Token);

            response.EnsureSuccessStatusCode();
            HudClockSample? sample = await response.Content.ReadFromJsonAsync(
                HudClockJson.Default.HudClockSample,
                timeout.Token);

            // Stamped after the body is parsed, so the time to download it counts toward the round
            // trip.
            long completed = clock.GetTimestamp();
            return sample is not null &&
                   clock.TrySynchronize(sample, started, completed);
        }
        finally
        {
            clock.SynchronizationGate.Release();
        }
    }
}
