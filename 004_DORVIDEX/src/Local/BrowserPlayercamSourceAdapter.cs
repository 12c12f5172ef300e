/*
 * Adapts injected delegates and a browser transport into a camera source. GetSourcesAsync fetches
 * the caster list, rejects the whole list if any entry or pairing is malformed, and splits it into
 * source descriptors plus player bindings. RunAsync joins one source and hands the resulting
 * connection to the transport for the session. HTTP 401, 403 and 404 failures on either path
 * surface as CameraSourceAuthorizationException.
 */
using System.Net;
using System.Net.Http;

namespace DORVIDEX.Local;

public sealed class BrowserPlayercamSourceAdapter : ICameraSourceAdapter
{
    public const string AdapterId = "browser-webrtc";
    private readonly Func<CancellationToken, Task<IReadOnlyList<PlayercamCasterSource>>> sources;
    private readonly Func<Guid, CancellationToken, Task<DORVIDEX.Contracts.PlayercamConnection>> join;
    private readonly IPlayercamBrowserTransport transport;
    private readonly Func<string> accessScope;

    public BrowserPlayercamSourceAdapter(
        Func<CancellationToken, Task<IReadOnlyList<PlayercamCasterSource>>> sources,
        Func<Guid, CancellationToken, Task<DORVIDEX.Contracts.PlayercamConnection>> join,
        IPlayercamBrowserTransport transport,
        Func<string> accessScope)
        { this.sources = sources; this.join = join; this.transport = transport; this.accessScope = accessScope; }

    public string Id => AdapterId;
    /// <summary>
    /// Re-evaluated on every read, so the scope can differ between calls.
    /// </summary>
    public string AccessScope => accessScope();

    public async Task<CameraSourceSnapshot> GetSourcesAsync(CancellationToken cancellationToken)
    {
        try
        {
            // WaitAsync lets cancellation end the wait even if the delegate ignores the token.
            var value = await sources(cancellationToken).WaitAsync(cancellationToken);
            // Rejects the list unless it has at most 10 entries, non-empty IDs, Steam IDs of
            // exactly 17 ASCII digits, names of up to 256 characters with no control characters,
            // and no repeated ID or Steam ID.
            if (value.Count > 10 || value.Any(static item => item.Id == Guid.Empty
                || item.SteamId is not { Length: 17 } || !item.SteamId.All(char.IsAsciiDigit)
                || item.Name is not { Length: <= 256 } || item.Name.Any(char.IsControl))
                || value.Select(static item => item.Id).Distinct().Count() != value.Count
                || value.Select(static item => item.SteamId).Distinct().Count() != value.Count)
                throw new InvalidDataException("Invalid browser camera source list.");
            return new CameraSourceSnapshot(value.Select(static item => new CameraSourceDescriptor(item.Id, item.Name, item.ExpiresAt)).ToArray(),
                value.Select(static item => new CameraPlayerBinding(item.Id, item.SteamId!)).ToArray());
        }
        catch (HttpRequestException error) when (Denied(error))
        {
            throw new CameraSourceAuthorizationException();
        }
    }

    public async Task RunAsync(CameraSourceDescriptor source, ICameraSourceSession session, CancellationToken cancellationToken)
    {
        try
        {
            var connection = await join(source.Id, cancellationToken).WaitAsync(cancellationToken);
            // Stops before the transport starts if cancellation arrived while joining.
            cancellationToken.ThrowIfCancellationRequested();
            await transport.RunAsync(source.Id, connection, session, cancellationToken).WaitAsync(cancellationToken);
        }
        catch (HttpRequestException error) when (Denied(error))
        {
            throw new CameraSourceAuthorizationException();
        }
    }

    private static bool Denied(HttpRequestException error) => error.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden or HttpStatusCode.NotFound;
}
