using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json;

namespace DORVIDEX.Local;

public static partial class PlayercamLocalEndpoints
{
    /// <summary>
    /// Byte cap on the grant message; a message that fills this many bytes without ending is
    /// rejected.
    /// </summary>
    private const int AUTHENTICATION_MAX = 512;
    /// <summary>
    /// Ordinal comparison means only these exact, case-sensitive names can reach the embedded
    /// resources, so the route value cannot name any other resource.
    /// </summary>
    private static readonly HashSet<string> Assets = new(["view.mjs","view.css","frame-wire.mjs","delayed-canvas.mjs","obs-slot.mjs","obs-slot.css"], StringComparer.Ordinal);
    public static void MapPlayercamLocal(this WebApplication app)
    {
        app.MapGet("/playercam-direct/{file}", (string file, HttpContext context) =>
        {
            if (!Local(context) || context.Request.QueryString.HasValue || !Assets.Contains(file)) return Results.NotFound();
            context.Response.Headers.CacheControl = "no-store";
            context.Response.Headers["X-Content-Type-Options"] = "nosniff";
            // The type is chosen by suffix: ".css" files get text/css, and the other listed files
            // (.mjs) get text/javascript.
            return Resource(file, file.EndsWith(".css", StringComparison.Ordinal) ? "text/css" : "text/javascript");
        });
        app.MapGet("/playercams/local/view/{camera}", (string camera, HttpContext context) =>
        {
            if (!Local(context) || context.Request.QueryString.HasValue || !Camera(camera, out _)) return Results.NotFound();
            context.Response.Headers.CacheControl = "no-store";
            // Framing is left to the frame-ancestors directive of the policy set below, so the
            // page can be embedded by the listed origins.
            context.Response.Headers.Remove("X-Frame-Options");
            context.Response.Headers["X-Content-Type-Options"] = "nosniff";
            context.Response.Headers["Referrer-Policy"] = "no-referrer";
            context.Response.Headers["Content-Security-Policy"] = "default-src 'none'; script-src 'self'; style-src 'self'; connect-src 'self'; object-src 'none'; base-uri 'none'; form-action 'none'; frame-ancestors 'self' https://0.0.0.1";
            return Resource("view.html", "text/html");
        });
        app.MapGet("/playercams/local/watch/{camera}", Watch);
    }
    static bool Local(HttpContext context)
    {
        var address = context.Connection.RemoteIpAddress;
        return address is not null && IPAddress.IsLoopback(address) && context.Request.Host.Host == "127.0.0.1" && context.Request.Scheme == Uri.UriSchemeHttp;
    }
    /// <summary>
    /// The round-trip check accepts only lowercase 32-digit hex: uppercase parses with "N", but
    /// ToString("N") yields lowercase, so the strings differ and the id is refused.
    /// </summary>
    static bool Camera(string text, out Guid camera) => Guid.TryParseExact(text, "N", out camera) && camera != Guid.Empty && text == camera.ToString("N");
    static IResult Resource(string file, string mime)
    {
        // The resource name is the namespace prefix plus the file name; an unlisted or absent
        // resource returns 404.
        var stream = typeof(PlayercamLocalEndpoints).Assembly.GetManifestResourceStream("DORVIDEX.Local.PlayercamDirect." + file);
        if (stream is null) return Results.NotFound();
        return Results.Stream(stream, mime);
    }

	/// <summary>
	/// Waits for any incoming frame or a socket failure and then always cancels lifetime, so work
	/// tied to it stops once the peer sends, closes or drops.
	/// </summary>
	static async Task ObserveClose(WebSocket socket, CancellationTokenSource lifetime, CancellationToken inputLifetime)
	{
		// One byte is enough because the content is discarded; only the arrival of a frame
		// matters.
		byte[] terminations=new byte[1];
		try
		{
			await socket.ReceiveAsync(terminations.AsMemory(), inputLifetime);
		}
		catch (Exception error) when (error is OperationCanceledException or WebSocketException)
		{
		}
		finally
		{
			lifetime.Cancel();
		}
	}

    /// <summary>
    /// Returns the grant from a single text message shaped like {"grant":"..."}. Binary or close
    /// frames, extra properties and non-string values return null, and malformed JSON throws from
    /// Parse.
    /// </summary>
    static async Task<string?> Authentication(WebSocket socket, CancellationToken token)
    {
        var buffer = new byte[AUTHENTICATION_MAX];
        var length = 0;
        while (length < buffer.Length)
        {
            // Each receive writes after the bytes already read, so a message split over several
            // frames accumulates in one buffer.
            var received = await socket.ReceiveAsync(buffer.AsMemory(length), token);
            if (received.MessageType != WebSocketMessageType.Text) return null;
            length += received.Count;
            if (!received.EndOfMessage) continue;
            // MaxDepth 4 limits how deeply nested the parsed JSON may be.
            using var document = JsonDocument.Parse(buffer.AsMemory(0, length), new JsonDocumentOptions { MaxDepth = 4 });
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.EnumerateObject().Count() == 1
                && document.RootElement.TryGetProperty("grant", out var grant)
                && grant.ValueKind == JsonValueKind.String
                ? grant.GetString() : null;
        }
        // Reached when 512 bytes have arrived and the message has not ended.
        return null;
    }
    /// <summary>
    /// Each message goes out as one final frame, with its own 5-second limit linked to the caller's
    /// token, so a stalled client cancels the send instead of blocking it.
    /// </summary>
    static async Task Send(WebSocket socket, ReadOnlyMemory<byte> data, WebSocketMessageType type, CancellationToken token)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
        deadline.CancelAfter(TimeSpan.FromSeconds(5));
        await socket.SendAsync(data, type, true, deadline.Token);
    }
}
