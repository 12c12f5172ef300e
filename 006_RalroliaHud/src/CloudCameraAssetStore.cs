/*
 * Keeps the camera-path package the HUD uses: it reads an installed copy from disk on the first
 * refresh and replaces it when the server's release metadata names a different version or archive
 * hash. RefreshAsync runs all work under a one-slot semaphore. It fetches the metadata, checks it
 * with CloudCameraBundle.Describe, follows one redirect by hand to download the archive, validates
 * the archive with CloudCameraBundle.Parse, installs it into a fresh folder and then repoints
 * active.json. Current is published with volatile writes so readers outside the gate see a
 * complete object, and every Status change raises Changed.
 */
using System.IO;
using System.Net;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ralrolia.Hud;

public sealed class CloudCameraAssetStore : IDisposable
{
    /// <summary>
    /// Returns the release JSON object; the public constructor binds it to an authorized account
    /// request, and the internal constructor lets any delegate and handler be supplied.
    /// </summary>
    private readonly Func<CancellationToken, Task<JsonObject>> metadata;
    private readonly HttpClient download;
    private readonly string directory;
    /// <summary>
    /// Serializes refreshes so two downloads never install at once; loaded, current and Status are
    /// written only while it is held.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Makes the installed package be read from disk only on the first refresh, even when
    /// LoadInstalled finds nothing and returns null.
    /// </summary>
    private bool loaded;
    private CloudCameraAssets current;
    public CloudCameraAssets Current => Volatile.Read(ref current);
    public CloudCameraAssetStatus Status { get; private set; }
    public event Action? Changed;
    /// <summary>
    /// Redirects and cookies are turned off so the download's 302 reply can be inspected and its
    /// Location checked before it is requested by hand.
    /// </summary>
    public CloudCameraAssetStore(RalroliaAccount account, string directory)
        : this(ct => account.GetAuthorizedAsync("/api/v3/bundles/regie_camera_paths/download", ct), directory,
            new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
    {
    }
    internal CloudCameraAssetStore(Func<CancellationToken, Task<JsonObject>> metadata, string directory, HttpMessageHandler handler)
    {
        this.metadata = metadata;
        this.directory = Path.GetFullPath(directory);
        // This timeout also sets the deadline for reading the body in RefreshAsync.
        download = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(45) };
    }
    public async Task<CloudCameraAssets> RefreshAsync(CancellationToken ct = default)
    {
        await gate.WaitAsync(ct);
        try
        {
            if (!loaded)
            {
                Volatile.Write(ref current, LoadInstalled());
                loaded = true;
            }
            SetStatus(CloudCameraAssetStatus.Checking);
            var release = await metadata(ct);
            var wanted = CloudCameraBundle.Describe(release);
            var installed = Current;
            // The version must match exactly and the hash case-insensitively; an installed "1.2"
            // with hash "ABC…" matches a release "1.2" with "abc…", so nothing is downloaded.
            if (installed is not null && installed.Version == wanted.Version && installed.ArchiveSha256.Equals(wanted.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                SetStatus(CloudCameraAssetStatus.Ready);
                return installed;
            }
            SetStatus(CloudCameraAssetStatus.Downloading);
            using var response = await download.GetAsync(release["url"]!.GetValue<string>(), HttpCompletionOption.ResponseHeadersRead, ct);
            // The bundle URL must answer 302 Found, because the archive itself sits behind the
            // redirect; a 200 or any other code fails the refresh.
            if (response.StatusCode != HttpStatusCode.Found)
                throw new HttpRequestException("Unexpected camera download response.");
            // Only an absolute URL with a query string on one of the two listed hosts (or the
            // RALROLIA_FILES_HOST authority) is followed; anything else fails as invalid data.
            if (response.Headers.Location is null || !response.Headers.Location.IsAbsoluteUri || response.Headers.Location.Query.Length == 0
                || (response.Headers.Location.Authority is not ("files.example" or "files-test.example") && response.Headers.Location.Authority != Environment.GetEnvironmentVariable("RALROLIA_FILES_HOST")))
                throw new InvalidDataException("Unexpected camera download URL.");
            using var location = await download.GetAsync(response.Headers.Location, HttpCompletionOption.ResponseHeadersRead, ct);
            if (location.StatusCode != HttpStatusCode.OK)
                throw new HttpRequestException("Unexpected camera object response.");
            // The client timeout ends once the headers arrive, so the body read gets a deadline of
            // the same length; a stalled server then fails the refresh instead of holding the gate.
            using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
            deadline.CancelAfter(download.Timeout);
            using var source = await location.Content.ReadAsStreamAsync(deadline.Token);
            using var memory = new MemoryStream();
            var buffer = new byte[81920];
            for (int read; (read = await source.ReadAsync(buffer, deadline.Token)) > 0;)
            {
                // The limit is checked before the chunk is kept: with 16,777,000 bytes held, an
                // 81,920-byte read would exceed 16,777,216, so it throws.
                if (memory.Length + read > CloudCameraBundle.MaximumArchiveBytes)
                    throw new InvalidDataException("Camera package too large.");
                memory.Write(buffer, 0, read);
            }
            var archive = memory.ToArray();
            var next = CloudCameraBundle.Parse(archive, release);
            // Installation happens before publishing, so if it throws, Current still holds the
            // previous package and the handler below reports Stale or Offline.
            await InstallAsync(next, archive, ct);
            Volatile.Write(ref current, next);
            loaded = true;
            SetStatus(CloudCameraAssetStatus.Ready);
            return next;
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only cancellation requested by the caller gives Offline and is rethrown unchanged; a
            // cancellation from the body deadline goes to the general handler instead.
            SetStatus(CloudCameraAssetStatus.Offline);
            throw;
        }
        catch (InvalidOperationException e)
        {
            // An InvalidOperationException, such as a JSON value of the wrong kind, is reported as
            // a rejection rather than a transient failure.
            SetStatus(CloudCameraAssetStatus.Failed);
            throw new AcquisitionRejectedException("Camera package response rejected.", e);
        }
        catch (Exception e) when (e is HttpRequestException or System.Net.Sockets.SocketException or TaskCanceledException or JsonException or InvalidDataException or IOException or NotSupportedException or ArgumentException or FormatException or OverflowException or InvalidOperationException)
        {
            // Stale means an older package is still available through Current; Offline means there
            // is none.
            SetStatus(current is null ? CloudCameraAssetStatus.Offline : CloudCameraAssetStatus.Stale);
            throw new AcquisitionFailedException(current is null ? "Camera package unavailable." : "Camera package update unavailable.", e);
        }
        finally
        {
            // Released in finally so a failed refresh never blocks later callers.
            gate.Release();
        }
    }
    private CloudCameraAssets? LoadInstalled()
    {
        try
        {
            // A missing "folder" value becomes "", which fails the pattern below, so the method
            // returns null.
            var pointer = JsonNode.Parse(Read(Path.Combine(directory, "active.json"), 32 * 1024))?["folder"]?.GetValue<string>() ?? "";
            // Only 32 lowercase hex digits are accepted, the form of the Guid "N" names
            // InstallAsync creates, so the value cannot steer the path outside packages.
            if (!System.Text.RegularExpressions.Regex.IsMatch(pointer, @"\A[0-9a-f]{32}\z")) return null;
            var folder = Path.Combine(directory, "packages", pointer);
            var release = JsonNode.Parse(Read(Path.Combine(folder, "release.json"), CloudCameraBundle.MaximumManifestBytes + 32 * 1024)) as JsonObject;
            if (release is null) return null;
            var archive = Read(Path.Combine(folder, "bundle.zip"), CloudCameraBundle.MaximumArchiveBytes);
            return CloudCameraAssets.FromPackage(archive, release);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or InvalidOperationException or ArgumentException or FormatException or OverflowException)
        {
            // A damaged or partly written install is treated the same as no install.
            return null;
        }
    }
    private static byte[] Read(string path, int maximum)
    {
        using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        // The length is checked before reading and again while reading, in case the file grows
        // after it is opened.
        if (file.Length > maximum) throw new InvalidDataException("Installed camera data too large.");
        using var memory = new MemoryStream();
        var buffer = new byte[81920];
        for (int read; (read = file.Read(buffer)) != 0;)
        {
            if (memory.Length + read > maximum) throw new InvalidDataException("Installed camera data too large.");
            memory.Write(buffer, 0, read);
        }
        return memory.ToArray();
    }
    private async Task InstallAsync(CloudCameraAssets assets, byte[] archive, CancellationToken ct)
    {
        var id = Guid.NewGuid().ToString("N");
        var folder = Path.Combine(directory, "packages", id);
        // Each install gets a new GUID folder, so the files of the active package are never
        // overwritten.
        Directory.CreateDirectory(folder);
        await assets.WriteInstalledAsync(folder, ct);
        await File.WriteAllBytesAsync(Path.Combine(folder, "bundle.zip"), archive, ct);
        // release.json is written in the shape Describe accepts, with "encryption" present and
        // null, so LoadInstalled can read it back.
        var release = new JsonObject { ["bundle"] = "regie_camera_paths", ["version"] = assets.Version, ["sha256"] = assets.ArchiveSha256, ["sizeBytes"] = archive.Length, ["encryption"] = null, ["manifestJson"] = assets.Manifest.DeepClone() };
        await File.WriteAllTextAsync(Path.Combine(folder, "release.json"), release.ToJsonString(), ct);
        // The pointer is written to a temporary file and moved over active.json, so readers see
        // the old pointer or the new one, never a partly written file.
        var pending = Path.Combine(directory, "active-" + id + ".tmp");
        try
        {
            await File.WriteAllTextAsync(pending, JsonSerializer.Serialize(new { folder = id }), ct);
            ct.ThrowIfCancellationRequested();
            File.Move(pending, Path.Combine(directory, "active.json"), true);
        }
        finally
        {
            // Removes the temporary file if the write or the move did not complete.
            if (File.Exists(pending)) File.Delete(pending);
        }
    }
    private void SetStatus(CloudCameraAssetStatus value)
    {
        Status = value;
        // Each handler is called separately and its exceptions are ignored, so one failing
        // subscriber neither stops the others nor fails the refresh.
        foreach (Action changed in Changed?.GetInvocationList() ?? [])
        {
            try { changed(); } catch { }
        }
    }
    public void Dispose()
    {
        download.Dispose();
        gate.Dispose();
    }
}
