/*
 * Checks a signed update feed and downloads, verifies and launches a newer Windows setup.
 * CheckFeedAsync fetches latest.json. NewerRelease accepts it only if UpdateManifest.Verify passes
 * and the version is newer. The result goes into Available, and the envelope is cached in the
 * notice file, so a later offline failure can still show a notice through ReadCachedNotice.
 * DownloadAndLaunchAsync works on Available and needs ConfigureInstallation first, or it ends on
 * the cancellation path. Busy keeps checks and downloads from overlapping, and Changed fires on
 * each state change so bound UI can refresh.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Threading.Channels;
using DORVIDEX.Contracts;
using DORVIDEX.Live.Client;
using DORVIDEX.Localization;

namespace DORVIDEX.Maui.Updates;
// Network and file failures separate offline from cryptographic or unexpected failures.
public sealed class DesktopUpdates
{
    /// <summary>
    /// One client serves both the feed check and the setup download.
    /// </summary>
    readonly HttpClient http;
    readonly string publicKey;
    readonly Uri? feed;
    readonly string downloadRoot;
    string NoticeFile => Path.Combine(downloadRoot, "last-update-notice.json");
    readonly Action<string> launch;
    Func<Task<bool>>? prepareInstallation;
    Action? closeApplication;
    bool initialized;
    bool noticeDeferred;
    UpdateRelease? offlineNotice;
    CancellationTokenSource? download;

    /// <summary>
    /// The feed folder (DORVIDEX_UPDATE_FEED, an absolute address ending in '/') and the public
    /// key its envelopes are signed with (DORVIDEX_UPDATE_KEY, PEM) come together; without both,
    /// updates stay unconfigured. Setups and the last notice go under the data directory.
    /// </summary>
    public DesktopUpdates(string? dataDirectory = null)
    {
        http = new HttpClient();
        publicKey = Environment.GetEnvironmentVariable("DORVIDEX_UPDATE_KEY") ?? "";
        feed = publicKey.Length > 0 && Uri.TryCreate(Environment.GetEnvironmentVariable("DORVIDEX_UPDATE_FEED"), UriKind.Absolute, out var address) ? address : null;
        downloadRoot = Path.Combine(dataDirectory ?? LocalSettings.DefaultDirectory, "updates");
        CurrentVersion = typeof(DesktopUpdates).Assembly.GetName().Version!.ToString();
        launch = path => Process.Start(InstallerStartInfo(path));
    }

    /// <summary>
    /// The installer runs through the shell from its own folder. Its language argument is german
    /// only when UiText.Language is exactly "de", and english otherwise.
    /// </summary>
    internal static ProcessStartInfo InstallerStartInfo(string path) =>
        new(path)
        {
            UseShellExecute = true,
            Arguments = "/SP- /SILENT /NORESTART /MERGETASKS=closesou /SOUUPDATE=1 /LANG=" +
                        (UiText.Language == "de" ? "german" : "english"),
            WorkingDirectory = Path.GetDirectoryName(path)!
        };

    /// <summary>
    /// Without prepare, DownloadAndLaunchAsync throws OperationCanceledException after verification
    /// and deletes the setup. Without close, it falls back to Application.Current.Quit.
    /// </summary>
    public void ConfigureInstallation(Func<Task<bool>> prepare,
                                      Action close)
    {
        prepareInstallation = prepare;
        closeApplication = close;
    }

    /// <summary>
    /// Cancelling the token makes the download loop throw OperationCanceledException, which leaves
    /// Error null.
    /// </summary>
    public void CancelDownload() => download?.Cancel();
    public event Action? Changed;
    public string CurrentVersion { get; }
    /// <summary>
    /// download is non-null only from its assignment in DownloadAndLaunchAsync until that method's
    /// finally block.
    /// </summary>
    public bool Downloading => download != null;
    public UpdateRelease? Available { get; private set; }
    public bool Busy { get; private set; }
    public bool BackgroundCheck { get; private set; }
    public long Bytes { get; private set; }
    public long Revision { get; private set; }
    public string Status { get; private set; } = UiText.NOT_CHECKED;
    public string? Error { get; private set; }
    public bool Configured => feed != null;
    /// <summary>
    /// A live release takes precedence over the cached offline one. Once a notice exists while the
    /// HUD is open, noticeDeferred stays true, because nothing here resets it. No notice is
    /// returned while a download runs.
    /// </summary>
    public UpdateRelease? NoticeFor(bool hudOpen)
    {
        var notice = Available ?? offlineNotice;
        if (notice != null && hudOpen) DeferNotice();
        return noticeDeferred || Downloading ? null : notice;
    }

    public void DeferNotice() => noticeDeferred = true;
    public async Task InitializeAsync()
    {
        if (initialized) return;
        initialized = true;
        await CheckInBackgroundAsync();
    }

    public Task CheckAsync() => CheckFeedAsync(false);

    public Task CheckInBackgroundAsync() => CheckFeedAsync(true);

    async Task CheckFeedAsync(bool background)
    {
        // A call made while a check or download is running is dropped, not queued.
        if (Busy || feed is null) return;
        Busy = true; BackgroundCheck = background; Bytes = 0;
        Error = null; Revision++; Changed?.Invoke();
        try
        {
            // The 15-second limit covers the headers and the whole body read.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
            using var response = await http.GetAsync(new Uri(feed, "latest.json"),
                HttpCompletionOption.ResponseHeadersRead, timeout.Token);
            response.EnsureSuccessStatusCode();
            using var content = await response.Content.ReadAsStreamAsync(timeout.Token);
            using var buffer = new MemoryStream();
            var block = new byte[8192]; int read;
            while ((read = await content.ReadAsync(block, timeout.Token)) > 0)
            {
                // The body is capped at 65536 bytes. Eight full 8192-byte blocks reach exactly
                // 65536 and pass, and one more byte throws InvalidDataException, which is treated
                // as a failed check.
                if (buffer.Length + read > 65536) throw new InvalidDataException();
                await buffer.WriteAsync(block.AsMemory(0, read), timeout.Token);
            }

            var latest = NewerRelease(buffer.ToArray());
            // The cache is rewritten only when the result differs from Available, or when there is
            // no newer release but a notice file still exists. A null envelope deletes the file.
            if (latest != Available || (latest is null && File.Exists(NoticeFile)))
                CacheNotice(latest is null ? null : buffer.ToArray());
            Available = latest;
            // A successful check always discards any offline notice.
            offlineNotice = null;
            Status = latest is null ? UiText.T("dorviDex ist aktuell.")
                : UiText.F(UiText.T("Version {0} ist verfügbar."), latest.Version);
        }
        catch (Exception error) when (error is HttpRequestException or IOException or
            InvalidDataException or OperationCanceledException or
            System.Security.Cryptography.CryptographicException or JsonException or
            FormatException or ArgumentException)
        {
            // This applies only when no live release is known. Timeouts, cancellation, I/O errors,
            // network errors without a status, and 5xx responses fall back to the re-verified
            // cached envelope. 4xx responses, signature failures and parse failures clear the
            // offline notice instead.
            if (Available is null)
                offlineNotice = error is OperationCanceledException or IOException ||
                    (error is HttpRequestException { StatusCode: var status } && (status is null || (int)status >= 500))
                    ? ReadCachedNotice() : null;
            // Background checks update only Status, so they raise no visible error.
            if (!background) Error = UiText.T("Updates konnten nicht sicher geprüft werden. Später erneut versuchen.");
            Status = UiText.T("Updateprüfung nicht verfügbar");
        }
        finally { Busy = false; BackgroundCheck = false; Changed?.Invoke(); }
    }

    UpdateRelease? NewerRelease(byte[] envelope)
    {
        var release = UpdateManifest.Verify(envelope, publicKey);
        // The release counts only if its version is strictly greater. An equal version yields
        // null, and a check then deletes the cached notice.
        return UpdateManifest.Normalize(release.Version) > UpdateManifest.Normalize(CurrentVersion) ? release : null;
    }

    UpdateRelease? ReadCachedNotice()
    {
        try
        {
            using var source = File.OpenRead(NoticeFile);
            // The cache has the same 64 KiB cap as the feed and is verified again on every read,
            // so an altered file yields null.
            if (source.Length > 65536) return null;
            var envelope = new byte[source.Length];
            source.ReadExactly(envelope);
            return NewerRelease(envelope);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or
            InvalidDataException or System.Security.Cryptography.CryptographicException or
            JsonException or FormatException or ArgumentException) { return null; }
    }

    void CacheNotice(byte[]? envelope)
    {
        // Writing to a unique temporary file and then moving it with overwrite means the notice
        // file holds either the old content or the complete new content.
        var temporary = NoticeFile + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            if (envelope is null) File.Delete(NoticeFile);
            else
            {
                Directory.CreateDirectory(downloadRoot);
                File.WriteAllBytes(temporary, envelope);
                File.Move(temporary, NoticeFile, true);
            }
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        finally
        {
            // Removes the temporary file if the write or the move failed part-way.
            try { if (File.Exists(temporary)) File.Delete(temporary); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
        }
    }

    public Task DownloadAndLaunchAsync() => DownloadAndLaunchAsync(null);

    public async Task DownloadAndLaunchAsync(Func<bool>? canInstall)
    {
        if (feed is null || Available is not { } release || Busy || Downloading) return;
        var source = new Uri(release.AssetUrl);
        // The host is checked before any request is made. A rejection sets Error without touching
        // Busy or raising Changed.
        if (!UpdateManifest.TrustedAssetHost(source)) { Error = UiText.T("Downloadquelle nicht vertrauenswürdig."); return; }
        // Each attempt writes into its own random directory, so earlier setups are never
        // overwritten.
        var directory = Path.Combine(downloadRoot, Guid.NewGuid().ToString("N"));
        string? path = null;
        try
        {
            Busy = true; Bytes = 0; Error = null; Changed?.Invoke();
            Directory.CreateDirectory(directory);
            path = Path.Combine(directory, UpdateManifest.SafeFileName(release.Version));
            // This is a 10-minute limit on the whole transfer. Storing the token in download lets
            // CancelDownload and the Downloading property reach it.
            using var transfer = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            download = transfer;
            using var response = await http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, transfer.Token);
            response.EnsureSuccessStatusCode();
            // After any redirects, the final address must also pass the trusted-host check.
            if (response.RequestMessage?.RequestUri is not { } finalSource ||
                !UpdateManifest.TrustedAssetHost(finalSource)) throw new InvalidDataException();
            using var input = await response.Content.ReadAsStreamAsync(transfer.Token);
            using var output = File.Create(path);
            var hash = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);
            var block = new byte[81920]; int read;
            while ((read = await input.ReadAsync(block, transfer.Token)) > 0)
            {
                await output.WriteAsync(block.AsMemory(0, read), transfer.Token);
                // Changed fires for every block, so progress bound to Bytes updates during the
                // transfer.
                hash.AppendData(block.AsSpan(0, read)); Bytes += read; Changed?.Invoke();
            }
            await output.FlushAsync(transfer.Token);
            var digest = hash.GetHashAndReset();
            // Convert.ToHexString produces uppercase, so the comparison ignores case to accept a
            // lowercase manifest hash.
            if (!string.Equals(Convert.ToHexString(digest), release.Sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException();
            using var measurement = new PeMeasurement(path); if (!measurement.SignedByTrustedPublisher) throw new InvalidDataException();
            // Hash and signature checks come first, then the caller's canInstall, then
            // prepareInstallation. Any false here takes the cancellation path, which deletes the
            // file and sets no Error.
            if (prepareInstallation is null || canInstall?.Invoke() is false || await prepareInstallation() is false) throw new OperationCanceledException();
            // A failure to start the process, such as Win32Exception, is caught below like the
            // other download failures.
            await Task.Run(() => launch(path));
            Status = UiText.T("Setup gestartet");
            (closeApplication ?? Microsoft.Maui.Controls.Application.Current!.Quit)();
        }
        catch (Exception error) when (error is HttpRequestException or IOException or
            InvalidDataException or OperationCanceledException or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException or
            System.ComponentModel.Win32Exception)
        {
            // A partly written or rejected setup file is removed.
            if (path != null && File.Exists(path)) File.Delete(path);
            // User cancellation, timeout and a declined installation all leave Error null.
            Error = error is OperationCanceledException ? null : UiText.T("Update konnte nicht geladen werden.");
        }
        finally { download?.Dispose(); download = null; Busy = false; Changed?.Invoke(); }
    }
}
