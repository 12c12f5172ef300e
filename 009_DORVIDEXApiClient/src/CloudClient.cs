using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using DORVIDEX.Contracts;
using DORVIDEX.Localization;

namespace DORVIDEX.ApiClient;

// Typisierter Cloud-Client: bündelt den authentifizierten HttpClient (alle
// Pfade relativ zu <API-Basis>/api/v1/cloud/) und liefert typisierte
// JSON-Antworten sowie Fehlertexte nach dem Fehlerkontrakt ({ code, message }).
public sealed class CloudClient
{
    // Basisteil aller Cloud-Pfade (Cloud-Gruppe /api/v1/cloud).
    public const string Root = "api/v1/cloud/";

    // Lesegrenze fuer Matchdaten-Antworten (4 MiB).
    private const int MatchResponseLimit = 4 * 1024 * 1024;

    private readonly HttpClient _http;
    // Separater Client fuer Datei-Transfers; ohne eigenen Transfer-Client wird
    // der Navigations-Client genutzt.
    private readonly HttpClient _transfers;

    public CloudClient(HttpClient http, HttpClient? transfers = null)
    {
        _http = http;
        // Without a transfer client, file transfers share the navigation client, so both paths see
        // the same timeouts and handlers.
        _transfers = transfers ?? http;
    }

    // Access-Token des angemeldeten Nutzers. Der Bearer-Header wird pro Anfrage
    // gesetzt — so folgt der Client einer Tokenerneuerung ohne Neuaufbau.
    public string? AccessToken { get; set; }

    // Cloud-Basispfad relativ zur API-Basis (fuer Aufrufe am typisierten Client vorbei).
    public string Address => Root;

    // --- Fehlerbehaftete Anfragen als typisierte Antwort oder Werfer-Text ---

    // GET → typisierte JSON-Antwort. Ein negativer Status wirft CloudRequestException
    // (code/message aus dem Fehlercontainer, sonst Deutsch neutral).
    public async Task<T> Get<T>(string path, CancellationToken cancel = default)
    {
        // The using disposes the response once the body is deserialized; only Send and
        // SendTransfer hand the response to the caller.
        using var response = await Send(HttpMethod.Get, path, null, cancel);
        return await response.Content.ReadFromJsonAsync<T>(cancellationToken: cancel);
    }

    // Schreibend (anlegen/aendern) → typisierte JSON-Antwort des Entitaets-Dtos.
    public async Task<T> Write<T>(HttpMethod method, string path, object? value, CancellationToken cancel = default)
    {
        using var response = await Send(method, path, JsonContent.Create(value), cancel);
        return await response.Content.ReadFromJsonAsync<T>(cancellationToken: cancel);
    }

    // Leere Antwort (Beitritt/Verlassen/Loeschen/Einladung ablehnen/Revision wechseln).
    public async Task Change(HttpMethod method, string path, object? value = null,
        CancellationToken cancel = default)
    {
        // The response is never read; the using only releases the connection. Without a value, no
        // body is sent at all instead of a JSON "null".
        using var response = await Send(method, path, value is null ? null : JsonContent.Create(value), cancel);
    }

    // Roher Aufruf ueber den Navigations-Client. Der Aufrufer entsorgt die
    // (ggf. streamende) Antwort; ein negativer Status wirft CloudRequestException.
    public Task<HttpResponseMessage> Send(HttpMethod method, string path, HttpContent? content = null,
        CancellationToken cancel = default) =>
        SendUsing(_http, method, path, content, cancel);

    // Datei-Transfers laufen ueber den Transfer-Client, sofern einer uebergeben wurde.
    public Task<HttpResponseMessage> SendTransfer(HttpMethod method, string path, HttpContent? content = null,
        CancellationToken cancel = default) =>
        SendUsing(_transfers, method, path, content, cancel);

    // Ein negativer Status wird hier nie geworfen — der Aufrufer prueft den
    // Status der Antwort selbst.
    public async Task<HttpResponseMessage> SendForStatus(HttpMethod method, string path, HttpContent? content = null,
        CancellationToken cancel = default)
    {
        using var request = new HttpRequestMessage(method, Root + path) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        // ResponseHeadersRead returns once the headers arrive, so the body still streams and the
        // caller must dispose the response.
        return await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
    }

    // Nicht-2xx: hoechstens 8 KiB des Fehler-Bodys lesen und als
    // CloudRequestException werfen.
    private async Task<HttpResponseMessage> SendUsing(HttpClient client, HttpMethod method, string path,
        HttpContent? content, CancellationToken cancel)
    {
        using var request = new HttpRequestMessage(method, Root + path) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
        // A success response leaves undisposed and unbuffered; only the error path below reads and
        // disposes it.
        var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancel);
        if (!response.IsSuccessStatusCode)
        {
            var status = response.StatusCode;
            string body;
            using (response)
            using (var stream = await response.Content.ReadAsStreamAsync(cancel))
            {
                // The buffer is one byte larger than 8 KiB. That extra byte separates a body of
                // exactly 8192 bytes, which is kept, from a longer one. A 9000-byte body stops the
                // loop at 8193 and becomes "".
                var buffer = new byte[8 * 1024 + 1];
                var count = 0;
                // A single ReadAsync may return fewer bytes than requested, so reading repeats
                // until the buffer is full or the stream ends.
                while (count < buffer.Length)
                {
                    var read = await stream.ReadAsync(buffer.AsMemory(count), cancel);
                    if (read == 0) break;
                    count += read;
                }
                // Mehr als 8 KiB: Body verwerfen; der Fehlerkontrakt-Body ist ohnehin nur klein.
                body = count <= 8 * 1024 ? Encoding.UTF8.GetString(buffer, 0, count) : "";
            }
            // The status was taken before disposal. The exception is the only place the body
            // survives, for Describe and the callers.
            throw new CloudRequestException(status, body);
        }
        return response;
    }

    // Matchabruf ueber den Transfer-Client: hoechstens 4 MiB Antwort, unvollstaendige
    // Matchdaten gelten als ungueltig.
    public async Task<ImportedMatch> FetchMatchImport(FetchMatchImportRequest request, CancellationToken cancel = default)
    {
        using var response = await SendTransfer(HttpMethod.Post, "matches/import", JsonContent.Create(request, options: MatchJson), cancel);
        if (response.Content.Headers.ContentLength > MatchResponseLimit) throw InvalidResponse();
        await using var stream = await response.Content.ReadAsStreamAsync(cancel);
        using var body = new MemoryStream();
        var buffer = new byte[81920];
        int read;
        while ((read = await stream.ReadAsync(buffer, cancel)) > 0)
        {
            if (body.Length + read > MatchResponseLimit) throw InvalidResponse();
            body.Write(buffer, 0, read);
        }
        body.Position = 0;
        var match = await JsonSerializer.DeserializeAsync<ImportedMatch>(body, MatchJson, cancel);
        return match is { Competition: not null, Maps: not null, Teams: not null } && match.Teams.All(team => team is { Name: not null, Players: not null })
            ? match : throw InvalidResponse();
    }

    private static InvalidDataException InvalidResponse() => new(
        "Der Onlinedienst hat unvollständige oder ungültige Matchdaten geliefert. Bitte erneut versuchen.");

    private static readonly System.Text.Json.JsonSerializerOptions MatchJson =
        new(System.Text.Json.JsonSerializerDefaults.Web);

    // Fehlercode aus einem Fehlercontainer {"code", ...}; sonst null.
    private static string? ImportErrorCode(string body)
    {
        // This returns null for invalid JSON, a root that is not an object, or a "code" that is
        // missing or not a string. Anything but JsonException still propagates.
        try { using var doc = JsonDocument.Parse(body); return doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("code", out var code) && code.ValueKind == JsonValueKind.String ? code.GetString() : null; }
        catch (JsonException) { return null; }
    }
}

// Fehlerhafte Antwort des Cloud-Dienstes (nicht-2xx): ResponseBody hält den
// Roh-Body für die Fehlerzuordnung der Aufrufer (Code/Message, Status-Grenzen,
// Offline-Reaktion).
public sealed partial class CloudRequestException : HttpRequestException
{
    public string ResponseBody { get; }

    // Nutzertext zu einer Fehlerantwort: bei 400/404/409/422 die Servermeldung
    // aus dem Fehlercontainer, sonst ein fester Text je HTTP-Status.
    private static string Describe(System.Net.HttpStatusCode status, string body)
    {
        // Only these four statuses may show the server's own wording; every other status always
        // gets a fixed text.
        var canonical = status is System.Net.HttpStatusCode.BadRequest
            or System.Net.HttpStatusCode.NotFound
            or System.Net.HttpStatusCode.Conflict
            or System.Net.HttpStatusCode.UnprocessableEntity;
        // The length is counted in chars and matches the 8 KiB read limit. A body that was dropped
        // as too long is "", which fails to parse and falls through to the fixed text.
        if (canonical && body.Length <= 8 * 1024)
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(body);
                if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object &&
                    doc.RootElement.TryGetProperty("message", out var message) &&
                    message.ValueKind == System.Text.Json.JsonValueKind.String &&
                    // Serveranzeige nur kurz (höchstens 500 Zeichen), nicht leer
                    // und ohne Steuerzeichen.
                    message.GetString() is { } text && text.Trim() is { Length: > 0 and <= 500 } trimmedMessage &&
                    !trimmedMessage.Any(char.IsControl))
                    return UiText.T(trimmedMessage);
            }
            catch (System.Text.Json.JsonException)
            {
            }
        }
        // This is also reached for the four statuses above when the message is missing, blank, too
        // long or has control chars. Unlisted statuses show their number, e.g. 503 gives "(HTTP
        // 503)".
        return status switch
        {
            System.Net.HttpStatusCode.BadRequest => UiText.T("Die Angaben konnten nicht verarbeitet werden. Bitte prüfe deine Eingaben."),
            System.Net.HttpStatusCode.Forbidden => UiText.T("Zugriff nicht freigegeben."),
            System.Net.HttpStatusCode.Unauthorized => UiText.T("Bitte erneut anmelden."),
            System.Net.HttpStatusCode.NotFound => UiText.T("Der angeforderte Eintrag wurde nicht gefunden. Bitte aktualisieren."),
            System.Net.HttpStatusCode.Conflict => UiText.T("Die Daten wurden inzwischen geändert. Bitte aktualisieren."),
            System.Net.HttpStatusCode.RequestEntityTooLarge => UiText.T("Die Datei ist zu groß für den Upload."),
            System.Net.HttpStatusCode.TooManyRequests => UiText.T("Zu viele Anfragen. Bitte warte kurz und versuche es erneut."),
            _ => UiText.T(UiText.F("Der Onlinedienst konnte die Anfrage nicht ausführen (HTTP {0}). Bitte erneut versuchen.", (int)status))
        };
    }
}
