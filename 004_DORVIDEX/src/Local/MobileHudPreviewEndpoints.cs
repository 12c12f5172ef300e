/*
 * Maps three loopback HTTP endpoints that open, poll and close a HUD preview session, and hands
 * the work to the injected MobileHudPreview service. Every handler first requires the raw request
 * target to equal the decoded path with no query string. The frame and close routes also require a
 * 32-character lowercase hex id. Failures become JSON bodies of the form {ok:false, error} with a
 * chosen status, and a MobileHudPreviewException supplies its own status code.
 */
using System.Buffers;
using System.ComponentModel.DataAnnotations;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;

namespace DORVIDEX.Local;

/// <summary>Loopback presentation of room-approved HUD previews.</summary>
public static partial class MobileHudPreviewEndpoints
{
  /// <summary>
  /// The open body cap is enforced twice: against a declared Content-Length, and again while
  /// streaming in ReadOpen for bodies that declare no length.
  /// </summary>
  public const int MaximumOpenBytes = 16 * 1024;
  public const int MaximumFrameBytes = 18 * 1024 * 1024;

  /// <summary>
  /// \A and \z anchor the whole string, so a trailing newline fails, unlike with $; the shape
  /// matches Guid.ToString("N").
  /// </summary>
  [GeneratedRegex("\\A[0-9a-f]{32}\\z", RegexOptions.CultureInvariant)]
  private static partial Regex SessionId();

  public static void MapMobileHudPreview(this WebApplication app)
  {
    // Resolving here makes a missing registration fail when routes are mapped instead of on the
    // first request.
    _ = app.Services.GetRequiredService<MobileHudPreview>();

    _ = app.MapPost("/integrations/streamdeck/hud-preview/open", async (
        HttpContext context,
        MobileHudPreview preview) =>
    {
      if (!ExactRequest(context) || !context.Request.HasJsonContentType())
        return Error(400, "Ungültige HUD-Vorschauanfrage.");
      // ContentLength is null for bodies without a declared length, so this comparison is false
      // and ReadOpen enforces the cap instead.
      if (context.Request.ContentLength > MaximumOpenBytes)
        return Error(413, "HUD-Vorschauanfrage zu groß.");

      try
      {
        byte[] body = await ReadOpen(context.Request.Body, context.RequestAborted);
        var selection = JsonSerializer.Deserialize<MobileHudPreviewOpen>(body, HudPanelSchema.Json);
        MobileHudPreviewTarget target = await preview.OpenAsync(selection, context.RequestAborted);
        return Results.Json(target, HudPanelSchema.Json);
      }
      catch (MobileHudPreviewException ex)
      {
        return Error(ex.StatusCode, ex.Message);
      }
      catch (JsonException)
      {
        return Error(400, "Ungültige HUD-Vorschauanfrage.");
      }
      catch (InvalidDataException)
      {
        // Raised by ReadOpen when a streamed body passes MaximumOpenBytes.
        return Error(413, "HUD-Vorschauanfrage zu groß.");
      }
      catch (Exception)
      {
        return Error(502, "HUD-Vorschau konnte nicht geöffnet werden.");
      }
    }).DisableAntiforgery();

    _ = app.MapGet("/integrations/streamdeck/hud-preview/{id}/frame", async (
        string id,
        HttpContext context,
        MobileHudPreview preview) =>
    {
      // A malformed id answers 404, the same as a well-formed id that is not found.
      if (!ExactRequest(context) || !SessionId().IsMatch(id))
        return Results.NotFound();
      try
      {
        MobileHudPreviewFrame frame = await preview.FrameAsync(id, context.RequestAborted);
        return Results.Json(frame, FrameJson);
      }
      catch (MobileHudPreviewException ex)
      {
        return Error(ex.StatusCode, ex.Message);
      }
      catch (Exception)
      {
        return Error(502, "Die HUD-Vorschau konnte kein aktuelles Bild liefern.");
      }
    });

    _ = app.MapPost("/integrations/streamdeck/hud-preview/{id}/close", async (
        string id,
        HttpContext context,
        MobileHudPreview preview) =>
    {
      if (!ExactRequest(context) || !SessionId().IsMatch(id))
        return Results.NotFound();
      // Besides a declared length, one byte is read to catch bodies sent without a Content-Length.
      if (context.Request.ContentLength > 0 || await context.Request.Body.ReadAsync(new byte[1],
          context.RequestAborted) != 0)
        return Error(400, "HUD-Vorschau schließen erwartet keinen Inhalt.");
      try
      {
        await preview.CloseAsync(id);
        return Results.NoContent();
      }
      catch (Exception)
      {
        return Error(502, "HUD-Vorschau konnte nicht beendet werden.");
      }
    }).DisableAntiforgery();
  }

  /// <summary>
  /// RawTarget is the undecoded request line, so a percent-encoded path that decodes to a mapped
  /// route is rejected. A missing feature yields null and fails the comparison.
  /// </summary>
  private static bool ExactRequest(HttpContext context) =>
    !context.Request.QueryString.HasValue &&
    context.Features.Get<IHttpRequestFeature>()?.RawTarget == context.Request.Path.Value;

  private static IResult Error(int status, string message) =>
    Results.Json(new { ok = false, error = message }, statusCode: status);

  /// <summary>
  /// Reads in 4096-byte chunks and checks the total before each write. Example: four full chunks
  /// reach exactly 16384 and pass, but one more byte makes 16385 and throws.
  /// </summary>
  private static async Task<byte[]> ReadOpen(Stream input, CancellationToken token)
  {
    using var output = new MemoryStream();
    byte[] buffer = new byte[4096];
    int read;
    while ((read = await input.ReadAsync(buffer, token)) != 0)
    {
      if (output.Length + read > MaximumOpenBytes)
        throw new InvalidDataException();
      output.Write(buffer, 0, read);
    }
    return output.ToArray();
  }

  /// <summary>
  /// Copies the shared HudPanelSchema.Json options and changes only the encoder.
  /// </summary>
  private static readonly JsonSerializerOptions FrameJson = new(HudPanelSchema.Json)
  {
    // Routes such as "/compat/huds/..." are transported unescaped.
    Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
  };
}
