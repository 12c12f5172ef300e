/*
 * Finds the latest HLAE release on GitHub, downloads it within size and time limits, checks its
 * SHA-256 digest, extracts it under path checks, and records the active version folder in
 * current.txt. InstalledDirectory reads that marker back, so both PrepareLaunchAsync and
 * InstallAsync can skip the download when a complete copy already exists. A static semaphore lets
 * only one install run at a time across all instances. For launching, WriteScript produces the
 * script path, LaunchInfo turns it and the two install folders into loader arguments, and
 * LaunchAsync starts the loader and then looks for the game process.
 */
using System.Diagnostics;
using System.Globalization;
using DORVIDEX.Live;
using DORVIDEX.Live.Client;
using System.IO.Compression;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using DORVIDEX.Localization;

namespace DORVIDEX.Local;

/// <summary>Installs the latest HLAE release only after its published checksum matches.</summary>
public sealed class HlaeSetup
{
    /// <summary>
    /// Static with a count of one, so installs from every HlaeSetup instance in the process run one
    /// after another.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1);
    private readonly string directory;
    /// <summary>
    /// When null, InstallAsync builds its own client with a 10-minute timeout; either client is
    /// disposed when the install ends.
    /// </summary>
    private readonly Func<HttpClient>? createClient;
    public HlaeSetup(string directory, Func<HttpClient>? createClient = null) { this.directory = directory; this.createClient = createClient; }
    public static string DefaultDirectory => Path.Combine(LocalSettings.DefaultDirectory, "hlae");
    public string? InstalledDirectory
    {
        get
        {
            var marker = Path.Combine(directory, "current.txt"); if (!File.Exists(marker)) return null;
            var version = File.ReadAllText(marker).Trim();
            // The tag becomes a folder name, so only shapes like v2.180.3 or v2.180.3-beta1 are
            // accepted, which keeps separators and ".." out of Path.Combine.
            if (!Regex.IsMatch(version, @"^v\d+\.\d+\.\d+(-[a-zA-Z0-9]+)?$")) return null;
            var target = Path.Combine(directory, version);
            // A valid marker still counts as not installed if its folder lacks the loader or the
            // hook DLL.
            return Complete(target) ? target : null;
        }
    }
    /// <summary>Whether a folder holds both the loader and the hook DLL.</summary>
    private static bool Complete(string folder) =>
        File.Exists(Path.Combine(folder, "hlae.exe")) && File.Exists(Path.Combine(folder, "x64", "AfxHookSource2.dll"));
    /// <summary>
    /// Uses an installed copy without network access; otherwise installs without forcing an update.
    /// </summary>
    public async Task<HlaeLaunchInstallation> PrepareLaunchAsync(CancellationToken token = default, Action<long, long?>? progress = null)
    {
        if (InstalledDirectory is {} current) return new(current, false);
        return new(await InstallAsync(false, token, progress), false);
    }
    public async Task<string> InstallAsync(bool update, CancellationToken token = default, Action<long, long?>? progress = null)
    {
        // If the wait is cancelled it throws before the try, so Release is not called for a slot
        // that was never taken.
        await Gate.WaitAsync(token);
        try
        {
            // Checked again under the gate, so a caller that waited behind another install gets
            // that result instead of downloading a second time.
            if (!update && InstalledDirectory is {} current) return current;
            using var client = createClient?.Invoke() ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("DORVIDEX/0.2");
            using var metadataTimeout = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Only the release lookup gets 8 seconds; the download's headers are bound by the
            // client timeout and its body by a deadline of the same length.
            metadataTimeout.CancelAfter(TimeSpan.FromSeconds(8));
            using var release = JsonDocument.Parse(await client.GetStringAsync(
                "https://api.github.com/repos/advancedfx/advancedfx/releases/latest", metadataTimeout.Token));
            var version = release.RootElement.GetProperty("tag_name").GetString()!;
            if (!Regex.IsMatch(version, @"^v\d+\.\d+\.\d+(-[a-zA-Z0-9]+)?$"))
                throw new InvalidDataException(UiText.T("Unbekanntes HLAE-Versionsformat."));
            var installed = InstalledDirectory;
            if (installed is not null)
            {
                var name = Path.GetFileName(installed);
                // Keeps the installed copy when its tag equals the latest or is newer by its
                // numeric part. Only the text before '-' is compared: installed v2.181.0 against
                // latest v2.180.5 is kept, but v2.180.3-beta1 against v2.180.3 parses to the same
                // Version and the names differ, so the download goes ahead.
                if (name == version || Version.Parse(name[1..].Split('-')[0]) > Version.Parse(version[1..].Split('-')[0])) return installed;
            }
            // Single throws unless exactly one asset is named hlae_*.zip.
            var asset = release.RootElement.GetProperty("assets").EnumerateArray().Single(a =>
                a.GetProperty("name").GetString() is {} n && n.StartsWith("hlae_", StringComparison.Ordinal) && n.EndsWith(".zip", StringComparison.Ordinal));
            var url = asset.GetProperty("browser_download_url").GetString()!;
            if (!url.StartsWith("https://github.com/advancedfx/advancedfx/releases/download/", StringComparison.Ordinal))
                throw new InvalidDataException(UiText.T("Unerwartete HLAE-Downloadquelle."));
            var digest = asset.GetProperty("digest").GetString();
            // "sha256:" is 7 characters and the hex digest is 64, giving 71; digest[7..] is the
            // hex part compared later.
            if (digest is null || !digest.StartsWith("sha256:") || digest.Length != 71)
                throw new InvalidDataException(UiText.T("Die HLAE-Veröffentlichung enthält keine SHA-256-Prüfsumme."));
            Directory.CreateDirectory(directory);
            // A fresh folder for each attempt, inside the install directory, so the later
            // Directory.Move stays on the same volume; the finally removes it on success and on
            // failure.
            var staging = Path.Combine(Path.GetFullPath(directory), "download-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(staging);
            try
            {
                var archive = Path.Combine(staging, "hlae.zip");
                using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, token))
                {
                    response.EnsureSuccessStatusCode();
                    var expected = response.Content.Headers.ContentLength;
                    // 256 MiB is 268,435,456 bytes. A response with no Content-Length passes this
                    // check and relies on the running count below.
                    if (expected is > 256L * 1024 * 1024) throw new InvalidDataException(UiText.T("HLAE-Download ist unerwartet groß."));
                    progress?.Invoke(0, expected);
                    // The client timeout stops at the headers, so the body read gets its own.
                    using var deadline = CancellationTokenSource.CreateLinkedTokenSource(token);
                    // The body gets the same length of time as the client timeout, 10 minutes for
                    // the default client.
                    deadline.CancelAfter(client.Timeout);
                    await using var input = await response.Content.ReadAsStreamAsync(deadline.Token);
                    await using var output = File.Create(archive);
                    var buffer = new byte[81920]; long total = 0; int read;
                    while ((read = await input.ReadAsync(buffer, deadline.Token)) != 0)
                    {
                        total += read;
                        // The running count still applies when Content-Length is missing or
                        // understates the size.
                        if (total > 256L * 1024 * 1024) throw new InvalidDataException(UiText.T("HLAE-Download ist unerwartet groß."));
                        await output.WriteAsync(buffer.AsMemory(0, read), token);
                        progress?.Invoke(total, expected);
                    }
                    // A body that ends early, for example 100 bytes received out of 200 announced,
                    // is rejected before hashing.
                    if (expected is not null && total != expected.Value)
                        throw new InvalidDataException(UiText.T("Der HLAE-Download ist unvollständig. Bitte erneut versuchen."));
                }
                // The hash is taken from the file on disk after the writing stream has closed.
                // Convert.ToHexString yields uppercase, so the comparison ignores case.
                await using (var checksum = File.OpenRead(archive))
                    if (!Convert.ToHexString(await SHA256.HashDataAsync(checksum, token)).Equals(digest[7..], StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException(UiText.T("HLAE-Prüfsumme stimmt nicht überein."));
                var files = Path.Combine(staging, "files");
                Extract(archive, files);
                if (!Complete(files))
                    throw new InvalidDataException(UiText.T("HLAE-Paket ist unvollständig."));
                var destination = Path.Combine(directory, version);
                // A complete folder that already exists for this version is kept; one missing the
                // loader or the hook DLL is replaced by the fresh files. The marker is pointed at it.
                if (Directory.Exists(destination) && !Complete(destination))
                    Directory.Delete(destination, true);
                if (!Directory.Exists(destination)) Directory.Move(files, destination);
                // Writing to .tmp and then moving over the marker means a reader never sees a
                // half-written version.
                var marker = Path.Combine(directory, "current.txt"); await File.WriteAllTextAsync(marker + ".tmp", version, token);
                File.Move(marker + ".tmp", marker, true);
                // Reads the marker back, so the result is only returned once the folder is found
                // complete.
                return InstalledDirectory ?? throw new InvalidDataException(UiText.T("HLAE-Installation konnte nicht geprüft werden."));
            }
            finally { Directory.Delete(staging, true); }
        }
        finally { Gate.Release(); }
    }
    /// <summary>
    /// Checks every entry before anything is written. It rejects paths that resolve outside the
    /// destination, names with a colon, entries whose Unix mode in the upper 16 bits marks a
    /// symbolic link (0xA000), and a total declared uncompressed size above 1 GiB.
    /// </summary>
    public static void Extract(string archive, string destination)
    {
        // The trailing separator stops a sibling such as "files2" from passing the StartsWith test
        // against "files".
        var root = Path.GetFullPath(destination) + Path.DirectorySeparatorChar;
        using var zip = ZipFile.OpenRead(archive);
        long total = 0;
        foreach (var e in zip.Entries)
        {
            if (!Path.GetFullPath(Path.Combine(root, e.FullName)).StartsWith(root, StringComparison.OrdinalIgnoreCase) ||
                e.FullName.Contains(':') || ((e.ExternalAttributes >> 16) & 0xF000) == 0xA000 || (total += e.Length) > 1024L * 1024 * 1024)
                throw new InvalidDataException(UiText.T("Ungültiger Pfad oder Größe im HLAE-Paket."));
        }
        ZipFile.ExtractToDirectory(archive, destination);
    }
    public static string WriteScript(string directory, int port, string? controlSecret = null)
    {
        // Only ports from 1024 to 65535 are accepted; 31982, for example, is written as "31982" in
        // invariant culture.
        if (port is < 1024 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        Directory.CreateDirectory(directory);
        using var resource = typeof(HlaeSetup).Assembly.GetManifestResourceStream("DORVIDEX.Hlae.radar.js")!;
        using var reader = new StreamReader(resource); var path = Path.Combine(directory, "dorvidex-radar.js");
        var script = reader.ReadToEnd();
        if (controlSecret is not null)
        {
            // The secret must be exactly 64 uppercase hex characters before it is substituted into
            // the control script.
            if (!Regex.IsMatch(controlSecret, "^[A-F0-9]{64}$")) throw new ArgumentException("Invalid control secret.");
            using var control = typeof(HlaeSetup).Assembly.GetManifestResourceStream("DORVIDEX.Hlae.control.js")!;
            using var controlReader = new StreamReader(control);
            script += "\n" + controlReader.ReadToEnd().Replace("__DORVIDEX_CONTROL_SECRET__", controlSecret);
        }
        // The port placeholder is replaced in the combined text, so it covers the appended control
        // script as well.
        File.WriteAllText(path, script.Replace("__DORVIDEX_PORT__", port.ToString(CultureInfo.InvariantCulture)));
        return path;
    }
    public static ProcessStartInfo LaunchInfo(string hlae, string cs2, string script, GameLaunchSettings? options = null)
    {
        if (!GsiInstaller.IsCs2(cs2)) throw new DirectoryNotFoundException(UiText.T("Bitte eine gültige CS2-Installation auswählen."));
        // The path is placed inside a quoted +mirv_script_load command in -cmdLine. A quote would
        // end that argument early, a semicolon would start another console command, and line
        // breaks would split it.
        if (script.IndexOfAny(['"', '\r', '\n', ';']) >= 0)
            throw new ArgumentException(UiText.T("Der Scriptpfad enthält unzulässige Zeichen."));
        // Without options only " -console" is added. Otherwise Arguments comes from a copy of the
        // options with Cs2Path set to the chosen folder.
        var launchArguments = options is null ? " -console" : (options with { Cs2Path = cs2 }).Arguments();
        var start = new ProcessStartInfo(Path.Combine(hlae, "hlae.exe"))
        {
            UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = hlae
        };
        // Each flag and value is a separate ArgumentList item, so paths with spaces are quoted one
        // by one. Backslashes in the script path become forward slashes.
        foreach (var a in new[] { "-customLoader", "-noGui", "-autoStart", "-noConfig", "-hookDllPath",
                Path.Combine(hlae, "x64", "AfxHookSource2.dll"), "-programPath",
                Path.Combine(cs2, "game", "bin", "win64", "cs2.exe"), "-cmdLine",
                $"-steam -insecure{launchArguments} +sv_lan 1 +mirv_script_load \"{script.Replace('\\', '/')}\"" })
            start.ArgumentList.Add(a);
        return start;
    }
    public static async Task<LaunchedCs2?> LaunchAsync(string hlae, string cs2, string script,
        CancellationToken token, GameLaunchSettings? options = null)
    {
        // The process handles are disposed whether or not CS2 is found running.
        var existing = Process.GetProcessesByName("cs2");
        try
        {
            if (existing.Length > 0) throw new InvalidOperationException(UiText.T("CS2 läuft bereits. Bitte CS2 schließen und anschließend erneut mit HLAE starten."));
        }
        finally { foreach (var process in existing) process.Dispose(); }
        token.ThrowIfCancellationRequested();
        // Taken before the loader starts and passed to Find together with the loader's id.
        var requestedAt = DateTimeOffset.UtcNow;
        using var loader = Process.Start(LaunchInfo(hlae, cs2, script, options))
            ?? throw new InvalidOperationException(UiText.T("HLAE konnte nicht gestartet werden."));
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        timeout.CancelAfter(TimeSpan.FromSeconds(45));
        // The filter separates the 45-second limit from cancellation by the caller. Only the
        // timeout becomes an InvalidOperationException; the caller's cancellation propagates
        // unchanged.
        try { await loader.WaitForExitAsync(timeout.Token); }
        catch (OperationCanceledException) when (!token.IsCancellationRequested)
        { throw new InvalidOperationException(UiText.T("HLAE hat den Start noch nicht bestätigt. Bitte CS2/HLAE prüfen.")); }
        if (loader.ExitCode != 0) throw new InvalidOperationException(UiText.F(UiText.T("HLAE meldet Startfehler {0}."), loader.ExitCode));
        // Once the loader has exited with code 0, a failed lookup returns null instead of
        // throwing.
        try { return LaunchedCs2.Find(cs2, loader.Id, requestedAt); } catch (Exception) { return null; }
    }
}
