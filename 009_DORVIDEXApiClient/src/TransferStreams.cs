/*
 * Copies an HUD package in chunks of up to 81920 bytes, enforcing the size limit and any announced
 * length, and optionally hashes each chunk. CopyAndHashAsync supplies a SHA-256 hash to CopyAsync
 * and returns it as hex; the upload content calls CopyAsync without one.
 */
using System.Security.Cryptography;

namespace DORVIDEX.ApiClient;

/// <summary>
/// Gemeinsames Kopier- und Hash-Verhalten für HUD-Pakete. Das Paket wird während des Lesens
/// gehasht; ein nicht vollständig übertragenes Paket wird verworfen.
/// </summary>
public static class TransferStreams
{
    private const int BufferSize = 81920;
    /// <summary>
    /// 128 MiB, i.e. 134217728 bytes.
    /// </summary>
    public const long HudPackageLimit = 128 * 1024 * 1024;

    public static async Task<string> CopyAndHashAsync(Stream source, Stream destination, long? length,
        IProgress<TransferProgress>? progress = null, CancellationToken cancel = default)
    {
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        await CopyAsync(source, destination, length, progress, hash, cancel);
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    internal static async Task CopyAsync(Stream source, Stream destination, long? length,
        IProgress<TransferProgress>? progress, IncrementalHash? hash, CancellationToken cancel)
    {
        // A negative announced length is rejected along with an oversized one.
        if (length is < 0 or > HudPackageLimit)
        {
            throw new InvalidDataException("HUD-Paket ist zu groß (maximal 128 MiB).");
        }

        var buffer = new byte[BufferSize];
        long transferred = 0;
        // A first report of zero bytes is sent before anything is read.
        progress?.Report(new TransferProgress(0, length));
        while (true)
        {
            var read = await source.ReadAsync(buffer, cancel);
            if (read == 0)
            {
                break;
            }
            transferred += read;
            // The running total is checked for every chunk, so a stream of unknown length is
            // stopped before the chunk that crosses the limit is written.
            if (transferred > HudPackageLimit)
            {
                throw new InvalidDataException("HUD-Paket ist zu groß (maximal 128 MiB).");
            }
            // This check also runs before the write, so bytes beyond the announced length never
            // reach the destination.
            if (length is { } expected && transferred > expected)
            {
                throw new InvalidDataException("Die Paketgröße stimmt nicht mit der angekündigten Größe überein.");
            }
            await destination.WriteAsync(buffer.AsMemory(0, read), cancel);
            hash?.AppendData(buffer, 0, read);
            progress?.Report(new TransferProgress(transferred, length));
        }
        // Throws if cancellation was requested even after the source ended, so the copy is not
        // treated as finished.
        cancel.ThrowIfCancellationRequested();
        // For example, with length 60 a source that ends after 50 bytes throws here; with an
        // unknown length there is nothing to compare against.
        if (length is { } expectedLength && transferred != expectedLength)
        {
            throw new InvalidDataException("Das HUD-Paket wurde nicht vollständig übertragen. Bitte erneut versuchen.");
        }
    }
}
