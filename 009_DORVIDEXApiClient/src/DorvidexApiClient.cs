/*
 * Reads the system status from a path relative to the injected HttpClient's base address.
 */
using System.Net.Http.Json;
using DORVIDEX.Contracts;

namespace DORVIDEX.ApiClient;

public sealed class DorvidexApiClient
{
    private readonly HttpClient httpClient;

    public DorvidexApiClient(HttpClient httpClient)
    {
        this.httpClient = httpClient;
    }

    public async Task<SystemStatusResponse> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        // A JSON null body becomes an HttpRequestException instead of a null result.
        return await httpClient.GetFromJsonAsync<SystemStatusResponse>("api/v1/system/status", cancellationToken)
            ?? throw new HttpRequestException("Die API hat keinen Status zurückgegeben.");
    }
}
