/*
 * Downloads an image from an HTTPS address under a time limit and a 4 MiB size cap, then passes
 * the bytes to the store for import. ImageAsync checks the address, links the caller's
 * cancellation to a timer, and reads only the headers at first. It then hands the response to
 * LimitedBytes, which reads the body in 16 KiB chunks and throws once the declared or running size
 * exceeds the cap.
 */
using System.IO;
using DORVIDEX.Localization;

namespace DORVIDEX.Local;

/// <summary>Bounded import concerns separated from pure match validation.</summary>
public sealed class MatchImportClient(HttpClient http, TimeSpan? imageTimeout = null)
{
    /// <summary>
    /// Defaults to 8 seconds; the timer covers the request, the headers and the body read.
    /// </summary>
    private readonly TimeSpan imageLimit = imageTimeout ?? TimeSpan.FromSeconds(8);

    private static async Task<byte[]> LimitedBytes(HttpResponseMessage response, int limit, CancellationToken cancel)
    {
        // A missing Content-Length compares false here, so the read loop below still enforces the
        // cap.
        if (response.Content.Headers.ContentLength > limit)
        {
            throw new InvalidDataException(UiText.T("Antwort ist zu groß."));
        }

        await using var stream = await response.Content.ReadAsStreamAsync(cancel);
        using var output = new MemoryStream();
        var buffer = new byte[16 * 1024];
        int count;
        while ((count = await stream.ReadAsync(buffer, cancel)) > 0)
        {
            // This check runs before each write, so a 4 MiB body passes but one extra byte throws.
            if (output.Length + count > limit)
            {
                throw new InvalidDataException(UiText.T("Antwort ist zu groß."));
            }
            output.Write(buffer, 0, count);
        }

        return output.ToArray();
    }

    public async Task<string?> ImageAsync(string? url, CastLibraryStore store, CancellationToken cancel)
    {
        // Capture the exact workspace tested/displayed by the caller so a slow
        // import cannot cross into a workspace selected while it is running.
        var workspace = store.DataDirectory;
        if (string.IsNullOrWhiteSpace(url))
        {
            return null;
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            uri.Scheme != Uri.UriSchemeHttps ||
            uri.UserInfo.Length > 0 ||
            uri.IsLoopback)
        {
            throw new InvalidDataException(UiText.T("Bildadresse wird nicht unterstützt."));
        }

        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        deadline.CancelAfter(imageLimit);
        // Reading only the headers leaves the body unbuffered, so an oversized download can be
        // stopped early.
        using var response = await http.GetAsync(
                uri,
                HttpCompletionOption.ResponseHeadersRead,
                deadline.Token);
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidDataException(UiText.T("Bild nicht erreichbar."));
        }

        const int limit = 4 * 1024 * 1024;
        var bytes = await LimitedBytes(response, limit, deadline.Token);
        deadline.Token.ThrowIfCancellationRequested();
        return store.ImportImage(bytes, false, workspace);
    }
}
