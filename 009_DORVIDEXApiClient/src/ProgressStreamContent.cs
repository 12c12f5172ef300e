/*
 * Wraps a stream as HTTP request content that uploads an HUD package and reports progress as bytes
 * go out. The constructor fixes the remaining length and rejects oversized packages early. Both
 * serialize overloads hand the copy to TransferStreams.CopyAsync without a hash, so later size
 * checks and progress reports come from there.
 */
using System.Net;
using System.Net.Http.Headers;

namespace DORVIDEX.ApiClient;

/// <summary>
/// Upload-Content mit Fortschrittsmeldung. Er streamt das HUD-Paket im Nachrichtenkörper
/// und meldet den Fortschritt nach außen, während die Bytes übertragen werden.
/// </summary>
public sealed class ProgressStreamContent : HttpContent
{
    private readonly Stream source;
    private readonly IProgress<TransferProgress>? progress;
    private readonly CancellationToken cancel;
    private readonly long? length;

    public ProgressStreamContent(Stream source, IProgress<TransferProgress>? progress = null, CancellationToken cancel = default)
    {
        this.source = source;
        this.progress = progress;
        this.cancel = cancel;
        // Counts only the bytes from the current position onward, e.g. a 100-byte stream at
        // position 40 gives 60; a non-seekable stream gives null.
        length = source.CanSeek ? source.Length - source.Position : null;
        if (length is > TransferStreams.HudPackageLimit)
        {
            throw new InvalidDataException("HUD-Paket ist zu groß (maximal 128 MiB).");
        }
        Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
    }

    protected override bool TryComputeLength(out long value)
    {
        // With a null length this returns false, so the request is sent without a known
        // Content-Length.
        value = length ?? 0;
        return length.HasValue;
    }

    protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        => TransferStreams.CopyAsync(source, stream, length, progress, null, cancel);

    protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken cancellationToken)
    {
        // The copy stops if either the constructor's token or the caller's token is cancelled.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel, cancellationToken);
        await TransferStreams.CopyAsync(source, stream, length, progress, null, linked.Token);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Disposing the content also disposes the wrapped source stream.
            source.Dispose();
        }
        base.Dispose(disposing);
    }
}
