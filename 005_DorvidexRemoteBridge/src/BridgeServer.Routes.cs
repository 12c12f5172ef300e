/*
 * Handles every remote request: after the token check, the web and observer prefixes go to their
 * relays, preview paths to ForwardPreview, and state, command, media and map-art paths to Forward,
 * which proxies them to the local service named in the connection file. Forward takes a slot
 * without waiting, so extra concurrent requests get 429, and caps the whole exchange at 30
 * seconds. It validates command bodies and copies back only replies of an allowed type and size.
 * Failures are mapped to a small code and then to one error response.
 */
using System.Net;
using System.Text.Json;
using Microsoft.AspNetCore.Http;

namespace Dorvidex.RemoteBridge;

internal static partial class BridgeServer
{
    /// <summary>
    /// Every request needs the remote token; then each path goes to the one forwarder that owns it,
    /// and anything else is 404.
    /// </summary>
    private static async Task HandleRequest(
        HttpContext context,
        BridgeSettings settings,
        RemoteSessionAccess access,
        HttpClient client,
        HttpClient previewClient,
        SemaphoreSlim active,
        SemaphoreSlim previewActive,
        SemaphoreSlim previewCloseActive,
        HudWebRelay web,
        HudWebRelay observer)
    {
        // Checked first, so a request without the token learns nothing about which routes exist.
        if (!access.Accepts(context.Request.Headers))
        {
            await Fail(context, StatusCodes.Status401Unauthorized, "Remote access denied.");
            return;
        }
        var path = context.Request.Path.Value ?? "";
        var method = context.Request.Method;
        // Prefixes match ordinally and before any method check, so the relays receive every
        // method.
        if (path.StartsWith(WebPrefix, StringComparison.Ordinal)) { await web.Forward(context); return; }
        if (path.StartsWith(ObserverPrefix, StringComparison.Ordinal)) { await observer.Forward(context); return; }
        var preview = PreviewPath().Match(path);
        // The first capture group picks the frame route; any other preview subpath is a POST.
        var frame = preview.Success && preview.Groups[1].Value == "frame";
        // Each route has one method and its own reply limit; image routes answer with images,
        // the others with JSON.
        var (expected, limit, image) =
            path == StatePath ? (HttpMethods.Get, MaximumStateBytes, false) :
            path == CommandPath ? (HttpMethods.Post, MaximumReplyBytes, false) :
            MediaPath().IsMatch(path) || MapArtPath().IsMatch(path) ? (HttpMethods.Get, MaximumImageBytes, true) :
            path == PreviewOpenPath || preview.Success && !frame ? (HttpMethods.Post, 0, false) :
            frame ? (HttpMethods.Get, 0, false) : ("", 0, false);
        if (expected.Length == 0)
        {
            await Fail(context, StatusCodes.Status404NotFound, "Remote endpoint unavailable.");
            return;
        }
        // An unknown path is reported as 404 before a wrong method is reported as 405.
        if (method != expected)
        {
            await Fail(context, StatusCodes.Status405MethodNotAllowed, "Method not allowed.");
            return;
        }
        if (path == PreviewOpenPath || preview.Success)
        {
            // Frames and opens share previewActive while other preview calls use
            // previewCloseActive, so those calls draw on a separate pool of slots.
            await ForwardPreview(context, previewClient, settings, path == PreviewOpenPath, frame,
                frame || path == PreviewOpenPath ? previewActive : previewCloseActive);
            return;
        }
        await Forward(context, client, settings, path == CommandPath, limit, image, active);
    }

    /// <summary>
    /// Forwards state, commands, media and map art to the local service with its token. A command
    /// must be a JSON envelope of at most 96 MiB; replies are held to the route's limit.
    /// </summary>
    private static async Task Forward(
        HttpContext context,
        HttpClient client,
        BridgeSettings settings,
        bool command,
        int maximumReply,
        bool image,
        SemaphoreSlim slots)
    {
        // Checked before taking a slot; a missing or unparsable Content-Type fails TryParse and
        // gets 415.
        if (command && (!System.Net.Http.Headers.MediaTypeHeaderValue.TryParse(context.Request.ContentType, out var requestType) ||
            requestType.MediaType != "application/json"))
        {
            await Fail(context, StatusCodes.Status415UnsupportedMediaType, "A JSON command is required.");
            return;
        }
        // A zero timeout returns false when no slot is free, so the request is refused instead of
        // queued.
        if (!await slots.WaitAsync(0, context.RequestAborted))
        {
            await Fail(context, StatusCodes.Status429TooManyRequests, "Remote bridge is busy.");
            return;
        }
        // The linked token cancels on client abort or after 30 seconds, covering the body read,
        // the connection file read and the upstream call.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(context.RequestAborted);
        timeout.CancelAfter(TimeSpan.FromSeconds(30));
        try
        {
            // Set by the catch blocks to pick the error response: 1 bad JSON, 2 request too large,
            // 4 reply too large, 5 timeout, 6 transport or file error.
            var status = 0;
            try
            {
                byte[]? body = null;
                if (command)
                {
                    // A declared length over the limit is rejected before reading; bodies without
                    // a declared length are capped by the bounded read, and a
                    // PayloadTooLargeException from either becomes 413.
                    if (context.Request.ContentLength > MaximumCommandBytes) throw new PayloadTooLargeException();
                    body = await BoundedBytes.ReadAsync(context.Request.Body, MaximumCommandBytes, timeout.Token);
                    // Malformed JSON throws JsonException, which becomes 400.
                    using var json = JsonDocument.Parse(body);
                    if (!ValidEnvelope(json.RootElement))
                    {
                        // The return still passes through the outer finally, so the slot is
                        // released.
                        await Fail(context, StatusCodes.Status400BadRequest, "A valid command envelope is required.");
                        return;
                    }
                }
                // The connection file is read on every request, so the current base address and
                // token are used each time.
                var connection = await LocalConnection.ReadAsync(settings.ConnectionPath, timeout.Token);
                using var request = new HttpRequestMessage(command ? HttpMethod.Post : HttpMethod.Get,
                    new Uri(connection.BaseUrl, context.Request.Path.Value));
                request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", connection.Token);
                if (body is not null)
                {
                    request.Content = new ByteArrayContent(body);
                    request.Content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/json");
                }
                // Reading headers first allows the type and length checks before any body bytes
                // are read.
                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token);
                status = (int)response.StatusCode;
                var type = response.Content.Headers.ContentType?.MediaType;
                // Only a successful image reply may be an image; everything else must be JSON.
                if (status is >= 300 and < 400 || (image && response.IsSuccessStatusCode
                        ? type?.StartsWith("image/", StringComparison.Ordinal) != true
                        : type != "application/json"))
                {
                    await Fail(context, StatusCodes.Status502BadGateway, "Local response unavailable.");
                    return;
                }
                // Error replies on image routes are held to the JSON reply limit, not the image
                // limit.
                var maximum = response.IsSuccessStatusCode ? maximumReply : MaximumReplyBytes;
                // A declared length is rejected early; a reply without one is capped by the
                // bounded read, whose overflow is rethrown as UpstreamTooLargeException.
                if (response.Content.Headers.ContentLength > maximum) throw new UpstreamTooLargeException();
                using var content = await response.Content.ReadAsStreamAsync(timeout.Token);
                byte[] reply;
                try { reply = await BoundedBytes.ReadAsync(content, maximum, timeout.Token); }
                catch (PayloadTooLargeException) { throw new UpstreamTooLargeException(); }
                context.Response.StatusCode = status;
                // Not null here, because the check above required a matching media type.
                context.Response.ContentType = response.Content.Headers.ContentType!.ToString();
                // The reply is fully buffered, so its exact length is known before it is written.
                context.Response.ContentLength = reply.Length;
                await context.Response.Body.WriteAsync(reply, context.RequestAborted);
                return;
            }
            catch (JsonException) { status = 1; }
            catch (PayloadTooLargeException) { status = 2; }
            catch (BadHttpRequestException) { status = 2; }
            catch (UpstreamTooLargeException) { status = 4; }
            catch (OperationCanceledException) when (!context.RequestAborted.IsCancellationRequested) { status = 5; }
            catch (OperationCanceledException) { return; }
            catch (Exception exception) when (exception is IOException or HttpRequestException
                or UnauthorizedAccessException or InvalidOperationException)
            { status = 6; }
            // The default arm covers code 6 and maps it to 502.
            await (status switch
            {
                1 => Fail(context, StatusCodes.Status400BadRequest, "Invalid command."),
                2 => Fail(context, StatusCodes.Status413PayloadTooLarge, "Request exceeds the limit."),
                4 => Fail(context, StatusCodes.Status502BadGateway, "Local response exceeds the limit."),
                5 => Fail(context, StatusCodes.Status504GatewayTimeout, "Local service timed out."),
                _ => Fail(context, StatusCodes.Status502BadGateway, "Local service unavailable.")
            });
        }
        finally
        {
            // Runs on every path after the slot was taken, including the early returns inside the
            // try.
            slots.Release();
        }
    }
}
