using System.Text.Json;
using System.Diagnostics;
using System.Net;
using Duende.IdentityModel.Client;
using Duende.IdentityModel.OidcClient;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Dorvidex.RemoteBridge.Core;
using DORVIDEX.ApiClient;
using DORVIDEX.Contracts;
using DORVIDEX.Localization;
using DORVIDEX.Live.Client;
using System.Security.Cryptography;

namespace DORVIDEX.Maui.Cloud;

/// <summary>
/// Admitted is granted either by an interactive Login or by offline validation in Initialize;
/// Online becomes true after a successful contact with the service and is cleared only by
/// ForgetLogin.
/// </summary>
public sealed class CloudSession
{
    private readonly System.Net.Http.HttpClient http;
    /// <summary>
    /// Second client with a 30-minute timeout for long transfers; when a client is injected, that
    /// one instance serves both roles.
    /// </summary>
    private readonly System.Net.Http.HttpClient transfers;

    public CloudClient Api { get; }
    public string Authority { get; } = Environment.GetEnvironmentVariable("DORVIDEX_CLOUD_ISSUER") ?? "https://www.service.example/";
    public string ApiAddress { get; } = Environment.GetEnvironmentVariable("DORVIDEX_CLOUD_API") ?? "https://api.service.example/";
    public string PlayercamHost { get; } = Environment.GetEnvironmentVariable("DORVIDEX_PLAYERCAM_HOST") ?? "playercam.valvesoftware.com";
    public bool Admitted { get; private set; }
    public bool Online { get; private set; }
    public string Status { get; private set; } = UiText.T("Anmeldung erforderlich");
    /// <summary>
    /// Returns the profile captured at admission, falling back to the cached one before admission;
    /// it is null once ForgetLogin clears both.
    /// </summary>
    public CloudProfile? Profile => admittedProfile ?? cache?.Profile;
    public CloudWorkspace[] Workspaces => cache?.Workspaces ?? [];
    public CloudOrganization[] Organizations => cache?.Organizations ?? [];
    public event Action? MetadataChanged;

    public Guid? SelectedWorkspace
    {
        get => cache?.SelectedWorkspace;
        set
        {
            // Without a loaded session the selection is dropped silently; otherwise each
            // assignment persists the whole cache immediately.
            if (cache is null)
            {
                return;
            }
            cache.SelectedWorkspace = value;
            Save();
        }
    }

    public CloudSession() : this(null, null) { }
    internal CloudSession(System.Net.Http.HttpClient? client, string? sessionFile)
    {
        // Field initializers run before this body, so the default path under
        // LocalSettings.DefaultDirectory stays unless a session file is passed.
        file = sessionFile ?? file;
        // Both addresses, including values taken from the environment variables, must parse as
        // absolute HTTPS URIs; anything else aborts construction.
        if (!Uri.TryCreate(Authority, UriKind.Absolute, out var authorityUri)
            || authorityUri.Scheme != Uri.UriSchemeHttps
            || !Uri.TryCreate(ApiAddress, UriKind.Absolute, out var apiUri)
            || apiUri.Scheme != Uri.UriSchemeHttps)
        {
            throw new InvalidOperationException(UiText.T("Cloud-Adressen müssen HTTPS verwenden."));
        }
        http = client ?? new System.Net.Http.HttpClient { BaseAddress = apiUri, Timeout = TimeSpan.FromSeconds(15) };
        transfers = client ?? new System.Net.Http.HttpClient { BaseAddress = apiUri, Timeout = TimeSpan.FromMinutes(30) };
        Api = new CloudClient(http, transfers);
    }

    /// <summary>
    /// Builds a fresh OIDC client per use; Login passes the listener's port-specific loopback
    /// address, while Refresh uses the default.
    /// </summary>
    private OidcClient Oidc(string redirect = "http://127.0.0.1/callback/") => new(new OidcClientOptions
    {
        Authority = Authority.TrimEnd('/'),
        ClientId = "YOUR_CLIENT_ID",
        Scope = "openid profile offline_access dorvidex-api",
        RedirectUri = redirect,
        LoadProfile = false
    });

    /// <summary>
    /// Runs at most once per instance. It reads and decrypts the cached session, tries an online
    /// metadata update, and then grants offline admission if the cached permit validates; any other
    /// failure while reading, decrypting or validating erases the stored login.
    /// </summary>
    public async Task Initialize()
    {
        if (initialized) return;
        initialized = true;
        try
        {
            if (File.Exists(file))
            {
                cache = JsonSerializer.Deserialize<SessionCache>(ProtectedData.Unprotect(await File.ReadAllBytesAsync(file), null, DataProtectionScope.CurrentUser));
            }
            if (cache is null) return;
            // No access token has been obtained in this process yet; a failure of the metadata
            // call below only marks the online check as pending.
            Api.AccessToken = null;
            try
            {
                await UpdateMetadata(CancellationToken.None);
            }
            catch (Exception)
            {
                Status = UiText.T("Online-Prüfung ausstehend");
            }
            if (await ValidOffline())
            {
                Admitted = true;
                Status = UiText.T("Offline-Zugriff gültig");
                admittedProfile = cache.Profile;
                // The refresh is started without awaiting, so Initialize returns as soon as
                // offline admission is granted.
                _ = Refresh();
            }
        }
        catch
        {
            ForgetLogin();
        }
    }

    public async Task Login(CancellationToken cancel)
    {
        // One five-minute limit, linked to the caller's token, covers the whole flow, including
        // the time the user spends in the browser.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        timeout.CancelAfter(TimeSpan.FromMinutes(5));
        // The listener starts first because its system-assigned port determines the redirect URI
        // sent to the authority.
        await using var listener = await DesktopLoginCallback.Start(timeout.Token);
        var redirect = listener.RedirectUri;
        var client = Oidc(redirect);
        var state = await client.PrepareLoginAsync(cancellationToken: timeout.Token);
        // Appends the interface language with ? or &, depending on whether the start URL already
        // has a query.
        var url = state.StartUrl + (state.StartUrl.Contains('?') ? "&" : "?") + "ui_lang=" + UiText.Language;
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        var response = await listener.Receive(timeout.Token);
        var result = await client.ProcessResponseAsync(response, state, cancellationToken: timeout.Token);
        if (result.IsError) throw new InvalidOperationException(UiText.T("Anmeldung konnte nicht abgeschlossen werden."));
        Api.AccessToken = result.AccessToken;
        var profile = await Api.Get<CloudProfile>("me", timeout.Token);
        // Replaces any earlier cache. It reaches disk through the Save inside UpdateMetadata, and
        // Admitted is set only after that update and the key download succeed.
        cache = new SessionCache { Authority = Authority, ApiAddress = ApiAddress, Profile = profile, RefreshToken = result.RefreshToken };
        await UpdateMetadata(timeout.Token);
        Admitted = true;
        admittedProfile = cache.Profile;
    }

    public async Task Refresh(CancellationToken cancel = default, bool force = false)
    {
        var now = DateTimeOffset.UtcNow;
        // The time is taken before waiting on the gate, so the throttle check uses the moment the
        // call arrived.
        await gate.WaitAsync(cancel);
        try
        {
            // A missing or empty refresh token fails here; whether the caller sees this depends on
            // the catch filter below.
            if (cache?.RefreshToken is not { Length: > 0 }) throw new InvalidOperationException(UiText.T("Anmeldung erforderlich"));
            // Successful refreshes are throttled to one per five minutes unless forced;
            // refreshAfter starts at its default minimum, so the first call with a token proceeds.
            if (!force && now < refreshAfter) return;
            var result = await Oidc().RefreshTokenAsync(cache.RefreshToken, cancellationToken: cancel);
            if (result.IsError)
            {
                // invalid_grant means the refresh token is no longer accepted, so the stored login
                // is erased; other errors leave it intact.
                if (result.Error == "invalid_grant")
                {
                    ForgetLogin();
                    throw new UnauthorizedAccessException(UiText.T("Anmeldung erforderlich"));
                }
                throw new HttpRequestException(result.Error);
            }
            Api.AccessToken = result.AccessToken;
            // Keeps the old refresh token when the response carries no new one.
            if (result.RefreshToken is { Length: > 0 }) cache.RefreshToken = result.RefreshToken;
            Save();
            await UpdateMetadata(cancel);
            refreshAfter = DateTimeOffset.UtcNow.AddMinutes(5);
            Online = true;
            Status = UiText.T("Verbunden");
        }
        catch (Exception error) when (cache is not null)
        {
            Api.AccessToken = null;
            Status = error is UnauthorizedAccessException ? UiText.T("Anmeldung erforderlich") : UiText.T("Online-Prüfung ausstehend");
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>Refreshes workspace metadata only when no server-state commit
    /// occurred while this refresh waited for the session lock.</summary>
    public async Task RefreshWorkspaceMetadata(CancellationToken cancel = default)
    {
        // The revision is read before Refresh. If Refresh really ran, its UpdateMetadata already
        // raised the revision, and the second load is skipped. Example: revision 4 is read,
        // Refresh returns early because of the throttle, the counter is still 4, so the load runs
        // and makes it 5.
        var revision = Interlocked.Read(ref metadataRevision);
        await Refresh(cancel);
        // The gate is taken again after Refresh released it, so another load can slip in between;
        // the revision comparison detects that.
        await gate.WaitAsync(cancel);
        try
        {
            if (revision == Interlocked.Read(ref metadataRevision))
                await LoadWorkspaceMetadata(cancel);
        }
        finally
        {
            gate.Release();
        }
    }

    /// <summary>
    /// Requires a non-null cache. Both lists are fetched before either is stored, so a failed
    /// second request leaves the cached lists unchanged; the revision is raised after saving, and
    /// subscribers are notified last.
    /// </summary>
    private async Task LoadWorkspaceMetadata(CancellationToken cancel)
    {
        var workspaces = await Api.Get<CloudWorkspace[]>("workspaces", cancel);
        var organizations = await Api.Get<CloudOrganization[]>("organizations", cancel);
        cache!.Workspaces = workspaces;
        cache.Organizations = organizations;
        Save();
        Interlocked.Increment(ref metadataRevision);
        MetadataChanged?.Invoke();
    }

    private async Task UpdateMetadata(CancellationToken cancel)
    {
        await LoadWorkspaceMetadata(cancel);
        using var discovery = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        // The discovery document is fetched from the authority root with its own 15-second client,
        // separate from the API clients.
        var document = System.Text.Json.Nodes.JsonNode.Parse(await discovery.GetStringAsync(Authority.TrimEnd('/') + "/.well-known/openid-configuration", cancel))!;
        var jwks = new Uri(document["jwks_uri"]!.GetValue<string>());
        // The key set address must use HTTPS and share host and port with the configured
        // authority; otherwise nothing is stored.
        if (jwks.Scheme != Uri.UriSchemeHttps || jwks.Authority != new Uri(Authority).Authority) throw new InvalidOperationException(UiText.T("Ungültiger Anmeldedienst."));
        cache!.Keys = await discovery.GetStringAsync(jwks, cancel);
        // Records this successful contact as the reference time for offline admission.
        cache.LastSeenUtc = DateTimeOffset.UtcNow;
        Save();
        Online = true;
        Status = UiText.T("Verbunden");
    }
    private async Task<bool> ValidOffline()
    {
        // Offline admission needs both a cached profile and a stored key set.
        if (cache?.Profile is not { } profile || string.IsNullOrEmpty(cache.Keys)) return false;
        // Refuses when the clock reads more than five minutes earlier than the last online
        // contact: with a last contact at 12:00, a time of 11:54 fails, while 11:56 goes on to
        // validation.
        if (DateTimeOffset.UtcNow < cache.LastSeenUtc.AddMinutes(-5)) return false;
        // The permit is checked against the stored keys, the authority, the profile id, the
        // current time and the last online contact.
        return await OfflineAdmission.Validate(profile.OfflinePermit, cache.Keys, Authority, profile.Id, DateTimeOffset.UtcNow, cache.LastSeenUtc);
    }

    public void ForgetLogin()
    {
        // Deletion and clearing run under the same lock as Save; the event is raised after the
        // lock is released.
        lock (fileGate)
        {
            if (File.Exists(file)) File.Delete(file);
            cache = null;
            admittedProfile = null;
            Api.AccessToken = null;
            Admitted = false;
            Online = false;
        }
        MetadataChanged?.Invoke();
    }

    private void Save()
    {
        // DPAPI exists only on Windows; elsewhere the session is kept in memory only.
        if (!OperatingSystem.IsWindows()) return;
        lock (fileGate)
        {
            // Creates the settings directory on the first save.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            var protectedContent = ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(cache), null, DataProtectionScope.CurrentUser);
            // Writing to a temporary file and then moving it over the target replaces the session
            // file in one step, so a failed write leaves the previous file in place.
            var temporary = file + ".tmp";
            File.WriteAllBytes(temporary, protectedContent);
            File.Move(temporary, file, true);
        }
    }

    /// <summary>
    /// Makes Refresh and the metadata reload in RefreshWorkspaceMetadata take turns.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1);
    private readonly object fileGate = new();
    private readonly string file = Path.Combine(LocalSettings.DefaultDirectory, "cloud-session.bin");
    private SessionCache? cache;
    private CloudProfile? admittedProfile;
    private bool initialized;
    private DateTimeOffset refreshAfter;
    /// <summary>
    /// Raised after each completed metadata load; read and written with Interlocked.
    /// </summary>
    private long metadataRevision;

    /// <summary>
    /// Persisted state, serialized to JSON and then protected with DPAPI for the current Windows
    /// user.
    /// </summary>
    public sealed class SessionCache
    {
        public string Authority { get; set; } = "";
        public string ApiAddress { get; set; } = "";
        public CloudProfile? Profile { get; set; }
        public string RefreshToken { get; set; } = "";
        public string Keys { get; set; } = "";
        public CloudWorkspace[] Workspaces { get; set; } = [];
        public Guid? SelectedWorkspace { get; set; }
        public CloudOrganization[] Organizations { get; set; } = [];
        public DateTimeOffset LastSeenUtc { get; set; }
    }
}

/// <summary>
/// One-shot HTTP listener on the loopback interface that receives the browser redirect at the end
/// of sign-in.
/// </summary>
public sealed class DesktopLoginCallback : IAsyncDisposable
{
    private readonly Microsoft.AspNetCore.Builder.WebApplication host;
    /// <summary>
    /// Continuations run asynchronously, so the awaiting login code does not run on the request
    /// thread.
    /// </summary>
    private readonly TaskCompletionSource<string> response = new(TaskCreationOptions.RunContinuationsAsynchronously);
    public string RedirectUri { get; private set; } = "";
    private DesktopLoginCallback(Microsoft.AspNetCore.Builder.WebApplication host) => this.host = host;

    public static async Task<DesktopLoginCallback> Start(CancellationToken cancel)
    {
        var builder = Microsoft.AspNetCore.Builder.WebApplication.CreateSlimBuilder(new Microsoft.AspNetCore.Builder.WebApplicationOptions { Args = [] });
        builder.Logging.ClearProviders();
        // Port 0 lets the system pick a free port; the actual address is read after start.
        builder.WebHost.ConfigureKestrel(options => options.Listen(System.Net.IPAddress.Loopback, 0));
        var callback = new DesktopLoginCallback(builder.Build());
        callback.host.MapGet("/callback/", async context =>
        {
            context.Response.ContentType = "text/plain; charset=utf-8";
            context.Response.Headers.CacheControl = "no-store";
            context.Response.Headers["Referrer-Policy"] = "no-referrer";
            await context.Response.WriteAsync(DORVIDEX.Localization.UiText.T("Du kannst zu dorviDex zurückkehren. Die Anmeldung wird dort geprüft."));
            // Only the first callback sets the result, and later requests get the same page. The
            // stored string is the redirect URI plus the raw query string, which begins with '?'.
            callback.response.TrySetResult(callback.RedirectUri + context.Request.QueryString);
        });
        try
        {
            await callback.host.StartAsync(cancel);
            // Exactly one bound URL is expected; Single throws otherwise, and the catch below
            // disposes the host.
            callback.RedirectUri = callback.host.Urls.Single().TrimEnd('/') + "/callback/";
            return callback;
        }
        catch
        {
            // Disposes the host on any start failure before rethrowing.
            await callback.host.DisposeAsync();
            throw;
        }
    }

    /// <summary>
    /// Cancellation only stops the waiting; the listener keeps running until disposed.
    /// </summary>
    public Task<string> Receive(CancellationToken cancel) => response.Task.WaitAsync(cancel);
    public async ValueTask DisposeAsync()
    {
        // Stopping is limited to five seconds, and the host is disposed even if stopping fails.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        try { await host.StopAsync(timeout.Token); }
        finally { await host.DisposeAsync(); }
    }
}

/// <summary>Container launch protocol.  A valid activation may
/// arrive before the workspace is loaded, while an invalid or foreign link
/// is never queued.  The race-safe handoff queue coalesces
/// later links by replacing the previous HUD instead of stacking activations.</summary>
public sealed class HudAppLinks
{
    /// <summary>
    /// Static instance shared by every caller in the process.
    /// </summary>
    public static HudAppLinks Shared { get; } = new();

    private readonly object gate = new();
    /// <summary>
    /// Holds at most one pending request; a newer link replaces it.
    /// </summary>
    private HudOpenRequest? pending;
    /// <summary>
    /// Counts queued links so that each request carries an increasing revision.
    /// </summary>
    private long revision;

    public event Action? Changed;
    public event Action? ForegroundRequested;

    /// <summary>The only accepted container protocol. No custom query
    /// decorations or alternate schemes participate in application identity.</summary>
    public static bool TryParse(string? value, out Guid hud)
    {
        hud = Guid.Empty;
        if (value is null
            || value.Length != 47
            || !System.Text.RegularExpressions.Regex.IsMatch(
                value,
                @"\Asou://huds/[a-fA-F0-9]{8}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{4}-[a-fA-F0-9]{12}\z",
                System.Text.RegularExpressions.RegexOptions.CultureInvariant))
            return false;
        // value[11..] strips the prefix; the all-zero GUID is rejected.
        return Guid.TryParseExact(value[11..], "D", out hud) && hud != Guid.Empty;
    }

    /// <summary>Detects any protocol invocation among the process arguments.</summary>
    public static bool IsProtocolAttempt(string[] arguments) =>
        arguments.Skip(1).Any(value => value == "--hud-link" || value.StartsWith("dorvidex:", StringComparison.OrdinalIgnoreCase));

    /// <summary>Accepts exactly one protocol URL among the process arguments.</summary>
    public static bool TryActivation(string[] arguments, out Guid hud)
    {
        hud = Guid.Empty;
        return arguments.Length == 3 && arguments[1] == "--hud-link" && TryParse(arguments[2], out hud);
    }

    /// <summary>Parses and queues a container link.</summary>
    public bool Accept(string? value)
    {
        if (!TryParse(value, out var hud))
            return false;
        Queue(hud);
        return true;
    }

    /// <summary>Queues a link and requests the foreground.</summary>
    public void Queue(Guid hud)
    {
        // An empty GUID is ignored without raising any events.
        if (hud == Guid.Empty)
            return;
        // Replaces any earlier pending link under the lock; both events are raised after it is
        // released.
        lock (gate)
            pending = new HudOpenRequest(hud, ++revision);
        Changed?.Invoke();
        ForegroundRequested?.Invoke();
    }

    public void RequestForeground() => ForegroundRequested?.Invoke();

    /// <summary>Takes a queued link only after admission for its workspace
    /// exists. Stale metadata cannot burn a pending link.</summary>
    public bool TryTake(bool admitted, Guid? workspace, out HudOpenRequest request)
    {
        lock (gate)
        {
            // Hands over the pending link only when admitted and given a non-empty workspace;
            // otherwise the link stays queued for a later call.
            if (admitted && workspace is { } required && required != Guid.Empty && pending is { } value)
            {
                request = value;
                pending = null;
                return true;
            }
            request = default;
            return false;
        }
    }
}

/// <summary>One container-handoff request with monotonic identity.</summary>
public readonly record struct HudOpenRequest(Guid HudId, long Revision);

/// <summary>
/// Fetches an imported match through the cloud session and maps failures to InvalidDataException
/// with a user-facing message.
/// </summary>
public sealed class CloudMatchImportService
{
    private CloudSession cloud;
    public CloudMatchImportService(CloudSession cloud) => this.cloud = cloud;

    /// <summary>
    /// Retrieves replay material from the authenticated cloud service under an
    /// explicit network deadline.
    /// </summary>
    public async Task<ImportedMatch> FetchAsync(FetchMatchImportRequest request, CancellationToken cancel)
    {
        // The deadline is linked to the caller's token so the catches below can tell caller
        // cancellation apart from the 90-second limit.
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        try
        {
            deadline.CancelAfter(TimeSpan.FromSeconds(90));
            // Stops before any network call if the caller has already cancelled.
            deadline.Token.ThrowIfCancellationRequested();
            // Refresh swallows its own errors while a session exists, so the fetch is attempted
            // anyway; an UnauthorizedAccessException from it has no catch here and reaches the
            // caller.
            await cloud.Refresh(deadline.Token);
            var imported = await cloud.Api.FetchMatchImport(request, deadline.Token);
            // A result that arrives after the deadline is still treated as a timeout.
            deadline.Token.ThrowIfCancellationRequested();
            return imported;
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // Caller cancellation is rethrown unchanged. This catch must come first, or the next
            // one would turn it into a timeout message.
            throw;
        }
        catch (OperationCanceledException)
        {
            // Any other cancellation, including an HttpClient timeout that surfaces as
            // TaskCanceledException, is reported as the deadline expiring.
            throw new InvalidDataException(UiText.T("Der Matchabruf über den dorviDex-Onlinedienst hat zu lange gedauert. Bitte erneut versuchen."));
        }
        catch (CloudRequestException error) when (error.StatusCode == HttpStatusCode.Unauthorized)
        {
            // Status 401 and 403 get specific messages; other service errors pass on their own
            // message.
            throw new InvalidDataException(UiText.T("Die Cloud-Anmeldung ist abgelaufen. Bitte erneut online anmelden."));
        }
        catch (CloudRequestException error) when (error.StatusCode == HttpStatusCode.Forbidden)
        {
            throw new InvalidDataException(UiText.T("Dein Konto hat derzeit keinen Zugriff auf den Matchabruf. Bitte melde dich erneut an und prüfe E-Mail-Bestätigung und Kontostatus."));
        }
        catch (CloudRequestException error)
        {
            throw new InvalidDataException(error.Message);
        }
        catch (HttpRequestException)
        {
            // Transport failures mean the service could not be reached.
            throw new InvalidDataException(UiText.T("Der dorviDex-Onlinedienst ist nicht erreichbar. Zum Laden oder Aktualisieren von Matches wird eine Internetverbindung benötigt. Bereits gespeicherte Matches bleiben verfügbar."));
        }
        catch (InvalidOperationException)
        {
            // InvalidOperationException, such as the missing-login error from Refresh when no
            // session is loaded, asks the user to sign in again.
            throw new InvalidDataException(UiText.T("Zum Matchabruf bitte erneut online bei dorviDex anmelden."));
        }
        catch (JsonException)
        {
            // Malformed response data surfaces as a JsonException.
            throw new InvalidDataException(UiText.T("Der dorviDex-Onlinedienst hat keine gültigen Matchdaten geliefert. Bitte erneut versuchen."));
        }
    }
}
