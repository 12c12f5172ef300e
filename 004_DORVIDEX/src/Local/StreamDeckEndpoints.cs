using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.StaticFiles;
using DORVIDEX.Localization;

namespace DORVIDEX.Local;

/// <summary>
/// State, commands, media and map art for the Stream Deck plug-in and the remote bridge. The host
/// gate has already refused every /integrations/streamdeck request without the Stream Deck token.
/// </summary>
public static class StreamDeckEndpoints
{
    /// <summary>
    /// 96 MiB, the command size the remote bridge forwards: up to 16 image imports of 6 MiB each.
    /// </summary>
    public const int MaximumCommandBytes = 96 * 1024 * 1024;

    public static void MapStreamDeck(this WebApplication app)
    {
        app.MapGet("/integrations/streamdeck/state", (StreamDeckControl control) =>
        {
            try { return Results.Json(control.Snapshot(), HudPanelSchema.Json); }
            catch (InvalidDataException error) { return Reply(409, new(false, error.Message)); }
        });
        app.MapPost("/integrations/streamdeck/command", async (HttpContext context, StreamDeckControl control) =>
        {
            if (!context.Request.HasJsonContentType()) return Reply(415, new(false, UiText.T("Ungültige Stream-Deck-Aktion.")));
            if (context.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } limit) limit.MaxRequestBodySize = MaximumCommandBytes;
            DeckCommand? command;
            try { command = await JsonSerializer.DeserializeAsync<DeckCommand>(context.Request.Body, HudPanelSchema.Json, context.RequestAborted); }
            catch (JsonException) { command = null; }
            catch (BadHttpRequestException) { return Reply(413, new(false, UiText.T("Stream-Deck-Aktion zu groß."))); }
            if (command is not { Type.Length: > 0, InstanceId: not null, WorkspaceId: not null })
                return Reply(400, new(false, UiText.T("Ungültige Stream-Deck-Aktion.")));
            // A command built from another instance's or workspace's state is refused before it runs.
            if (!control.MatchesContext(command.InstanceId, command.WorkspaceId))
                return Reply(409, new(false, UiText.T("Der Arbeitsbereich wurde gewechselt. Zustand neu laden.")));
            try { return Reply(200, await control.ExecuteAsync(command, context.RequestAborted)); }
            catch (InvalidDataException error) { return Reply(400, new(false, error.Message)); }
        }).DisableAntiforgery();
        app.MapGet("/integrations/streamdeck/media/{name}", (string name, CastLibraryStore library) =>
            library.ResolveImage(name) is { } path ? Results.File(path, CastLibraryStore.ImageContentType(path)) : Results.NotFound());
        var types = new FileExtensionContentTypeProvider();
        // Bundled art ships with the desktop app's web assets; only the canonical game map name is
        // accepted.
        app.MapGet("/integrations/streamdeck/map-art/{map}/{kind}", (string map, string kind) =>
        {
            if (kind is not ("logo" or "background") || MapArtwork.Key(map) != map) return Results.NotFound();
            var file = Path.Combine(AppContext.BaseDirectory, "wwwroot", MapArtwork.Source(new CastMap { GameName = map }, kind == "background", _ => null)!);
            return File.Exists(file) && types.TryGetContentType(file, out var type) ? Results.File(file, type) : Results.NotFound();
        });
    }

    private static IResult Reply(int status, DeckReply reply) => Results.Json(reply, HudPanelSchema.Json, statusCode: status);
}
