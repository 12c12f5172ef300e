/*
 * Runs a cloud-directed observer session: it links this device to an account, stores settings, and
 * starts a RegieDirector that reads live game state and drives the HLAE camera. It also reports
 * status to the UI through Message and the Changed event. Most public operations go through
 * ExecuteAsync, which runs them one at a time on a single-slot semaphore, gives each a token
 * linked to the controller lifetime, and turns failures into localized messages. These operations
 * share account, cloud, running and runStop. StartAsync and LogoutAsync call StopCore first, so
 * the previous run is torn down before anything else touches that state.
 */
using System.Linq;
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Net;
using DORVIDEX.Localization;
using Dorvidex.RemoteBridge.Core;
using DORVIDEX.Live;
using DORVIDEX.Live.Contracts;
using Ralrolia.Hud;

namespace DORVIDEX.Local;

public sealed class RalroliaController : IAsyncDisposable
{
    /// <summary>
    /// Limits how old live data may be. SnapshotIsCurrent rejects state received more than two
    /// seconds ago, and the same limit is handed to the RegieDirector.
    /// </summary>
    private static readonly TimeSpan MaximumSnapshotAge = TimeSpan.FromSeconds(2);
    private readonly LiveStateStore state; private readonly HlaeCameraControl camera; private readonly string profile;
    /// <summary>
    /// gate lets only one operation run at a time. lifetime is cancelled on dispose and is the
    /// parent of every operation token and of the background run token.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1); private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// operation is the token source of the ExecuteAsync call in progress, or null when idle.
    /// runStop stops the background run and is also cancelled when the account's entitlement is
    /// invalidated.
    /// </summary>
    private CancellationTokenSource? operation; private CancellationTokenSource? runStop; private RalroliaAccount? account;
    private DeviceIdentity? identity; private HttpClient? http; private CloudCameraAssetStore? cameraAssets; private RegieDirector? cloud; private Task? running;
    /// <summary>
    /// runningOptions and runningLiveCinematics hold what the running director was last configured
    /// with. SaveCoreAsync uses them to reconfigure only on change and to roll back after a failed
    /// save.
    /// </summary>
    private bool disposed; private bool accountChecked; private CinematicOptions? runningOptions; private bool runningLiveCinematics;
    public RalroliaController(LiveStateStore state, HlaeCameraControl camera, string profile) { this.state = state; this.camera = camera; this.profile = profile; Responses = new(); Message = UiText.T("Observer deaktiviert."); }
    public event Action? Changed;
    public string? Message { get; private set; }
    public RalroliaMessageKind
 MessageKind { get; private set; }
    public long MessageRevision { get; private set; }
    public bool HasFeedback { get; private set; }
    public bool Linked { get; private set; }
    public bool Busy { get; private set; }
    /// <summary>
    /// Becomes true once Cancel hits the current operation and stays true until that operation ends
    /// and clears it.
    /// </summary>
    public bool Cancelling => operation?.IsCancellationRequested == true;
    public bool Active => running is not null && !running.IsCompleted;
    public bool Paused { get; private set; }
    public bool CameraConnected => camera.Connected;
    public bool ObserverSupported => camera.ObservationSupported;
    public bool HasGameData => state.Current.Freshness == DataFreshness.Live;
    /// <summary>
    /// Looks up the player whose SteamId matches the director's Owner. The result is null when
    /// there is no status, no game or no match.
    /// </summary>
    public string? ObservedName => state.Current.Game?.Players.FirstOrDefault(p => p.SteamId == Status?.Owner)?.Name;
    public RalroliaResponseTrace Responses { get; }
    public DeviceLink? Link { get; private set; }
    public DirectorUpdate? Status { get; private set; }
    public bool CloudCameraAssetsReady => cameraAssets?.Current is not null;
    public string? CloudCameraAssetVersion => cameraAssets?.Current?.Version;
    /// <summary>
    /// Reports Checking until StartAsync first creates the asset store.
    /// </summary>
    public CloudCameraAssetStatus CameraAssetStatus => cameraAssets?.Status ?? CloudCameraAssetStatus.Checking;

    /// <summary>
    /// A missing file, or JSON that deserializes to null, yields default settings. Malformed JSON
    /// throws from the deserializer.
    /// </summary>
    public RalroliaSettings LoadSettings()
    {
        string file = System.IO.Path.Combine(profile, "settings.json");
        return System.IO.File.Exists(file) ? System.Text.Json.JsonSerializer.Deserialize<RalroliaSettings>(System.IO.File.ReadAllText(file)) ?? new() : new();
    }
    /// <summary>
    /// Calls each subscriber separately and swallows its exceptions, so one failing handler cannot
    /// stop the others or the calling operation.
    /// </summary>
    private void Notify() { foreach (Action subscriber in Changed?.GetInvocationList() ?? Array.Empty<Delegate>()) { try { subscriber(); } catch { } } }
    /// <summary>
    /// MessageRevision increases even when the text repeats, so the UI can tell that the same
    /// message was raised again.
    /// </summary>
    private void Say(string text, RalroliaMessageKind kind = RalroliaMessageKind.Info) { Message = text; MessageKind = kind; HasFeedback = true; MessageRevision++; Notify(); }
    public void Report(string text) => Say(text, RalroliaMessageKind.Error);
    /// <summary>
    /// Cancels only the operation running inside ExecuteAsync, not the background director run. The
    /// source may already be disposed by the time the operation ends, so ObjectDisposedException is
    /// ignored.
    /// </summary>
    public void Cancel() { try { operation?.Cancel(); } catch (ObjectDisposedException) { } }
    public async Task ExecuteAsync(Func<CancellationToken, Task> action)
    {
        // Waits without a token, so a call queues behind whatever operation currently holds the
        // gate.
        await gate.WaitAsync();
        try
        {
            // Checked after taking the gate because DisposeAsync sets disposed while holding it. A
            // queued call throws here to its caller instead of producing a message.
            ObjectDisposedException.ThrowIf(disposed, this);
            using CancellationTokenSource cancellation = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
            // Published so Cancel can reach this operation; Busy and Notify let the UI show
            // progress.
            operation = cancellation; Busy = true; Notify();
            // The filter separates a cancel of this token (through Cancel or dispose) from other
            // cancellations. An example is the 30-second HttpClient timeout, which raises
            // OperationCanceledException while this token is still uncancelled.
            try { await action(cancellation.Token); }
            catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { Say(UiText.T("Vorgang abgebrochen.")); }
            catch (OperationCanceledException) { Say(UiText.T("Ralrolia hat nicht rechtzeitig geantwortet. Bitte Verbindung prüfen und erneut versuchen."), RalroliaMessageKind.Error); }
            catch (Exception exception)
            {
                // Exception types map to fixed messages, and the first matching arm wins. For an
                // API error the HTTP status is shown as a number, for example 403.
                string message = exception switch
                {
                    ArgumentException => UiText.T("Ungültige Einstellungen. Bitte Werte und Pfad prüfen."),
                    RalroliaApiException apiError => UiText.F(UiText.T("Ralrolia-Anmeldung/Berechtigung prüfen (HTTP {0})."), (int)apiError.Status),
                    HttpRequestException => UiText.T("Ralrolia ist nicht erreichbar. Internetverbindung prüfen und erneut versuchen."),
                    System.IO.IOException => UiText.T("Datei- oder HLAE-Verbindung fehlgeschlagen. CS2 mit HLAE starten und erneut versuchen."),
                    _ => UiText.T("Ralrolia konnte den Vorgang nicht abschließen. Anmeldung, Internet und HLAE-Verbindung prüfen.")
                };
                // Failures end here as a message and are not rethrown. Callers such as SaveAsync
                // learn of them only through a flag that stays false.
                Say(message, RalroliaMessageKind.Error);
            }
            finally { operation = null; Busy = false; Notify(); }
        }
        finally { gate.Release(); }
    }
    /// <summary>
    /// Builds the identity, HTTP client and account lazily, once per controller, then reuses them.
    /// The client does not follow redirects and gives up after 30 seconds.
    /// </summary>
    private async Task EnsureAccount(CancellationToken ct = default)
    {
        if (account is not null) return;
        WindowsSecretStore secrets = new(profile); identity = await DeviceIdentity.LoadOrCreateAsync(secrets, ct);
        http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) };
        account = new(http, identity, secrets);
        // When the entitlement becomes invalid, the account is marked unlinked and any running
        // cloud session is asked to stop. A runStop that is already disposed is ignored.
        account.EntitlementInvalidated += () =>
        {
            Linked = false;
            try { runStop?.Cancel(); } catch (ObjectDisposedException) { }
            Notify();
        };
    }
    public Task RestoreAccountAsync() => ExecuteAsync(async ct =>
    {
        // The flag is set before any work, so only the first call checks the stored login, even if
        // that check fails.
        if (accountChecked) return;
        accountChecked = true;
        // Without a stored token file there is nothing to restore, and the call ends silently with
        // no message.
        if (!System.IO.File.Exists(System.IO.Path.Combine(profile, "tokens.dpapi"))) return;
        Say(UiText.T("Gespeicherte Anmeldung wird geprüft …"));
        await EnsureAccount(ct);
        try
        {
            await account!.RefreshSessionAsync(ct);
            Linked = true;
            Say(UiText.T("Ralrolia-Konto verbunden."), RalroliaMessageKind.Success);
        }
        catch (InvalidOperationException)
        {
            Linked = false;
            Say(UiText.T("Bitte bei ralrolia anmelden."), RalroliaMessageKind.Warning);
        }
    });

    /// <summary>
    /// Tries a session refresh first. Only InvalidOperationException, or an API 401/403, falls
    /// through to the device-link flow; other errors abort the login.
    /// </summary>
    public Task LoginAsync(Func<Uri, Task>? openBrowser = null) => ExecuteAsync(async ct =>
    {
        Say(UiText.T("Anmeldung wird vorbereitet …"));
        await EnsureAccount(ct);
        try
        {
            await account!.RefreshSessionAsync(ct);
            Linked = true;
            Link = null;
            Say(UiText.T("Ralrolia-Konto verbunden."), RalroliaMessageKind.Success);
            return;
        }
        catch (InvalidOperationException) { }
        catch (RalroliaApiException apiError) when (apiError.Status is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) { }
        DeviceLink link = await account!.BeginLinkAsync("dorviDex · " + Environment.MachineName, ct); Link = link;
        // If the browser cannot be opened, the flow still continues: Link stays set, so the UI can
        // show the verification address.
        if (!Link.Linked && Link.VerificationUrl is { } url && openBrowser is not null) { try { await openBrowser(url); } catch { Say(UiText.T("Browser konnte nicht geöffnet werden. Die Anmeldeadresse unten verwenden."), RalroliaMessageKind.Warning); } }
        // Polls every three seconds until the link is confirmed. The loop ends otherwise only
        // through cancellation or an exception from polling.
        while (!Link.Linked)
        {
            Say(UiText.T("Anmeldung im Browser bestätigen. Der Freigabestatus wird automatisch geprüft."));
            await Task.Delay(TimeSpan.FromSeconds(3), ct);
            link = await account.PollLinkAsync(ct);
            Link = link;
        }
        Linked = true; Link = null; Say(UiText.T("Ralrolia-Konto verbunden."), RalroliaMessageKind.Success);
    });

    public Task LogoutAsync() => ExecuteAsync(async ct =>
    {
        // Stops any run before revoking the device, so no cloud session keeps running on revoked
        // credentials.
        await StopCore(); await EnsureAccount(ct); await account!.LogoutAsync(ct); Linked = false; Link = null;
        Say(UiText.T("Ralrolia-Konto abgemeldet und Geräteverknüpfung widerrufen."), RalroliaMessageKind.Success);
    });
    /// <summary>
    /// Returns true only when SaveCoreAsync completed. Any failure becomes a message and leaves
    /// false.
    /// </summary>
    public async Task<bool> SaveAsync(RalroliaSettings settings)
    {
        bool saved = false;
        await ExecuteAsync(async ct => { await SaveCoreAsync(settings, ct); saved = true; });
        return saved;
    }
    public async Task<bool> SetCinematicAsync(string category, bool enabled)
    {
        // Unknown categories throw straight to the caller, because this check runs before
        // ExecuteAsync.
        if (category is not ("warmup" or "freezetime" or "live" or "objective" or "execute")) throw new ArgumentException(UiText.T("Unbekannte Kamerafahrt-Kategorie."), nameof(category));
        bool saved = false;
        await ExecuteAsync(async ct =>
        {
            RalroliaSettings settings = LoadSettings();
            // objective and execute pass validation but are refused here with a warning, so the
            // method returns false for them.
            if (category is "objective" or "execute") { Say(UiText.T("Live-Kamerafahrten werden von der Cloud-Regie gesteuert."), RalroliaMessageKind.Warning); return; }
            switch (category) { case "warmup": settings.Warmup = enabled; break; case "freezetime": settings.Freezetime = enabled; break; case "live": settings.LiveCinematics = enabled; break; }
            await SaveCoreAsync(settings, ct); saved = true;
        });
        return saved;
    }
    /// <summary>
    /// Writes the settings to a uniquely named temporary file, reconfigures a running director when
    /// the cinematic settings changed, then moves the file over settings.json. If any step fails,
    /// the director is put back to its previous configuration.
    /// </summary>
    private async Task SaveCoreAsync(RalroliaSettings settings, CancellationToken ct)
    {
        CinematicOptions nextOptions = settings.Cinematics();
        Directory.CreateDirectory(profile);
        string path = System.IO.Path.Combine(profile, "settings.json");
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        await File.WriteAllTextAsync(temporary, System.Text.Json.JsonSerializer.Serialize(settings), ct);
        CinematicOptions? previous = runningOptions;
        bool previousLiveCinematics = runningLiveCinematics;
        try
        {
            // Reconfigures only while a run is active and only when the options (compared with !=)
            // or the live-cinematics flag differ from what the director already has.
            if (Active && cloud is not null && (runningOptions != nextOptions || runningLiveCinematics != settings.LiveCinematics))
            {
                await cloud.ConfigureCinematicsAsync(nextOptions, settings.LiveCinematics, ct);
                runningOptions = nextOptions;
                runningLiveCinematics = settings.LiveCinematics;
            }
            SettingsFileStore.InFiles([path], () => { File.Move(temporary, path, overwrite: true); return true; });
        }
        catch
        {
            // Rolls back only when a run had been configured and this call changed it. A separate
            // three-second token is used because ct may already be cancelled.
            if (cloud is not null && previous is not null && (runningOptions != previous || runningLiveCinematics != previousLiveCinematics))
            {
                using CancellationTokenSource rollback = new(TimeSpan.FromSeconds(3));
                await cloud.ConfigureCinematicsAsync(previous, previousLiveCinematics, rollback.Token);
                runningOptions = previous;
                runningLiveCinematics = previousLiveCinematics;
            }
            throw;
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
        Say(UiText.T("Einstellungen gespeichert."), RalroliaMessageKind.Success);
    }
    /// <summary>
    /// Stops any earlier run, checks the HLAE connection and bridge support, ensures the account
    /// and camera assets, then starts the director on a background task. Each precondition that
    /// fails ends with a warning and starts nothing.
    /// </summary>
    public Task StartAsync() => ExecuteAsync(async ct =>
    {
        await StopCore(); if (!camera.Connected) { Say(UiText.T("Zuerst CS2 mit HLAE starten und eine Demo oder Observer-Sitzung öffnen. Steuerkanal noch nicht verbunden."), RalroliaMessageKind.Warning); return; }
        await EnsureAccount(ct); RalroliaSettings settings = LoadSettings(); CinematicOptions cinematics = settings.Cinematics();
        if (!camera.ObservationSupported) { Say(UiText.T("Der Cloud-Modus benötigt die aktuelle HLAE-Brücke für Spielerwechsel."), RalroliaMessageKind.Warning); return; }
        // The token itself is discarded. The call fetches a token up front, so authentication
        // errors surface in this operation rather than inside the background run.
        _ = await account!.GetAccessTokenAsync(false, ct);
        // The asset store is created once and kept across runs. Its Changed event is forwarded to
        // Notify.
        if (cameraAssets is null) { cameraAssets = new CloudCameraAssetStore(account, System.IO.Path.Combine(profile, "regie-camera-assets")); cameraAssets.Changed += Notify; }
        CloudCameraAssetStore assetStore = cameraAssets;
        Say(UiText.T("Kamerapaket wird geprüft …"));
        CloudCameraAssets assets = await assetStore.RefreshAsync(ct);
        ct.ThrowIfCancellationRequested();
        // The director receives token access, the final camera check, the snapshot age limit, the
        // response trace, the camera, the freshness check and the current cinematic settings.
        cloud = new RegieDirector(
            (refresh, token) => account.GetAccessTokenAsync(refresh, token),
            FinalReadyAsync,
            MaximumSnapshotAge, Responses, camera, SnapshotIsCurrent, cinematics, assets, assetStore.RefreshAsync,
            settings.LiveCinematics);
        cloud.Updated += OnUpdate;
        Linked = true; runningOptions = cinematics; runningLiveCinematics = settings.LiveCinematics;
        // Linking runStop to lifetime means disposing the controller also stops the run. The local
        // copies keep the task bound to this director even after cloud is cleared.
        runStop = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token); CancellationToken token = runStop.Token; RegieDirector activeCloud = cloud;
        // Cancellation ends the run silently, and any other exception becomes an error message.
        // Notify in finally lets the UI see Active turn false.
        Paused = false; running = Task.Run(async () => { try { await activeCloud.RunAsync(new RalroliaGameSource(state), token); } catch (OperationCanceledException) { } catch { Say(UiText.T("Cloud-Observer angehalten. Anmeldung, Internet und HLAE-Verbindung prüfen."), RalroliaMessageKind.Error); } finally { Notify(); } });
        Say(UiText.T("Cloud-Observer gestartet. Verbindung zu ralrolia wird hergestellt."), RalroliaMessageKind.Info);
    });

    /// <summary>
    /// Accepts a snapshot only when the camera is connected and the store holds live data received
    /// within MaximumSnapshotAge. The observer context, session, map round and map name must also
    /// all equal those of the snapshot. For example, data received 2.5 s ago, or a round that
    /// differs in its string form, returns false.
    /// </summary>
    private bool SnapshotIsCurrent(GameSnapshot snapshot)
    {
        LiveSnapshot current = state.Current;
        if (!camera.Connected || current.Freshness != DataFreshness.Live || current.ReceivedAt is null
            || DateTimeOffset.UtcNow - current.ReceivedAt.Value > MaximumSnapshotAge
            || !state.ObserverContextReady || snapshot.ContextId != state.ObserverContext
            || snapshot.SessionId != current.SessionId.ToString() || current.Game is null
            || !current.Game.SourceBlocks.TryGetValue("map", out System.Text.Json.JsonElement mapBefore)
            || !mapBefore.TryGetProperty("round", out System.Text.Json.JsonElement roundValue)
            || !snapshot.State.TryGetProperty("map", out System.Text.Json.JsonElement mapAfter)
            || !mapAfter.TryGetProperty("round", out System.Text.Json.JsonElement roundAfter)
            || roundAfter.ToString() != roundValue.ToString()
            || !mapBefore.TryGetProperty("name", out System.Text.Json.JsonElement mapName)
            || !mapAfter.TryGetProperty("name", out System.Text.Json.JsonElement mapAfterName)
            || mapName.ToString() != mapAfterName.ToString()) return false;
        return true;
    }

    private async ValueTask<bool> FinalReadyAsync(GameSnapshot snapshot, string id, CancellationToken token)
    {
        // Requires exactly one player with that id whose health is above zero; missing health
        // counts as zero. When Game is null the count is null, which also fails the comparison
        // with 1.
        if (!SnapshotIsCurrent(snapshot) || state.Current.Game?.Players.Count(p => p.SteamId == id && (p.Health ?? 0) > 0) != 1) return false;
        // The camera switches only after both checks pass, and true is returned only after the
        // switch completes.
        await camera.ObservePlayerAsync(id, token);
        return true;
    }

    private void OnUpdate(DirectorUpdate update)
    {
        Status = update;
        // Status is always updated. A message is raised only for cloud_ reasons and camera_failed,
        // and unknown cloud_ reasons fall through to null and say nothing.
        if (update.Reason.StartsWith("cloud_", StringComparison.Ordinal) || update.Reason == "camera_failed")
        {
            string? text = update.Reason switch
            {
                "cloud_already_connected" => "Dein ralrolia-Konto ist bereits auf einem anderen Gerät verbunden.",
                "cloud_forbidden" => "Dein ralrolia-Konto hat keine Berechtigung für die Cloud-Regie.",
                "cloud_replaced" => "Die Cloud-Sitzung wurde durch eine neue Verbindung dieses Geräts ersetzt.",
                "cloud_auth_failed" or "cloud_unauthorized" => "Die Cloud-Anmeldung ist abgelaufen. Bitte erneut bei ralrolia anmelden.",
                "cloud_message_too_large" or "cloud_protocol" or "cloud_handshake_failed" => "Die Cloud-Regie hat die Verbindung abgelehnt. Protokoll und Spieldaten prüfen.",
                "cloud_closed" => "Die Cloud-Regie hat die Sitzung beendet.",
                "cloud_reconnecting" => "Cloud-Verbindung unterbrochen. Erneuter Verbindungsversuch …",
                "cloud_connected" => "Cloud-Regie verbunden. Wartet auf aktuelle Spieldaten.",
                "cloud_auth_retry" => "Ralrolia-Anmeldung vorübergehend nicht erreichbar. Die Cloud-Sitzung bleibt verbunden.",
                "camera_failed" => "Cloud-Observer angehalten. Die HLAE-Kameraausgabe wurde nicht bestätigt.",
                _ => null
            };
            // The kind is Error only when the update's state is "stopped". Otherwise even messages
            // such as a refusal are shown as Info.
            if (text is not null) Say(UiText.T(text), update.State == "stopped" ? RalroliaMessageKind.Error : RalroliaMessageKind.Info);
        }
        Notify();
    }
    /// <summary>
    /// Pausing without a director does nothing. Resuming also needs an active run, but Paused is
    /// cleared even when cloud is null.
    /// </summary>
    public Task PauseAsync() => ExecuteAsync(async ct => { if (cloud is null) return; await cloud.PauseAsync(ct); Paused = true; Say(UiText.T("Manuelle Kamerasteuerung aktiv. Ralrolia wertet weiter aus; automatische Wechsel und Kamerafahrten sind gesperrt."), RalroliaMessageKind.Success); });
    public Task ResumeAsync() => ExecuteAsync(async ct => { if (!Active) return; if (cloud is not null) await cloud.ResumeAsync(ct); Paused = false; Say(UiText.T("Automatische Kamerasteuerung freigegeben."), RalroliaMessageKind.Success); });
    public async Task<bool> ObservePlayerAsync(string steamId, CancellationToken cancellationToken = default)
    {
        // The id must be exactly 17 ASCII digits.
        if (string.IsNullOrEmpty(steamId) || steamId.Length != 17 || steamId.Any(c => c is < '0' or > '9')) throw new ArgumentException(UiText.T("Ungültige Spieleridentität."), nameof(steamId));
        // The session is captured before waiting for the gate, so an override queued across a
        // session change is refused.
        Guid expectedSession = state.Current.SessionId;
        bool observed = false;
        await ExecuteAsync(async ct =>
        {
            async ValueTask OverrideAsync(CancellationToken token)
            {
                LiveSnapshot snapshot = state.Current;
                // Rechecked when the override actually runs, which may be later inside the
                // director's manual slot. The player must appear exactly once in the current live
                // session.
                if (snapshot.SessionId != expectedSession || snapshot.Freshness != DataFreshness.Live
                    || snapshot.Game?.Players.Count(p => p.SteamId == steamId) != 1)
                    throw new ArgumentException(UiText.T("Der Spieler ist in der aktuellen Sitzung nicht verfügbar."));
                await camera.ObservePlayerAsync(steamId, token);
            }
            // Either the operation's token or the caller's token can cancel the switch.
            using var combined = CancellationTokenSource.CreateLinkedTokenSource(ct, cancellationToken);
            if (Active && cloud is not null)
            {
                // Paused is set before the manual switch, so automatic control stays locked after
                // the override until ResumeAsync.
                Paused = true;
                await cloud.ExecuteManualAsync(OverrideAsync, combined.Token);
            }
            else await OverrideAsync(combined.Token);
            observed = true;
            Say(UiText.T("Spielerwechsel an CS2 übergeben. Manuelle Kamerasteuerung aktiv."), RalroliaMessageKind.Success);
        });
        return observed;
    }
    public Task StopAsync() => ExecuteAsync(async _ => { await StopCore(); Say(UiText.T("Observer und Kamerafahrten deaktiviert."), RalroliaMessageKind.Success); });
    /// <summary>
    /// Cancels the run, waits for its task, and then always clears and disposes the run state. It
    /// is safe to call when nothing is running.
    /// </summary>
    private async Task StopCore()
    {
        if (runStop is not null) await runStop.CancelAsync();
        try { if (running is not null) await running; }
        finally { running = null; runStop?.Dispose(); runStop = null; RegieDirector? finishing = cloud; cloud = null; if (finishing is not null) { finishing.Updated -= OnUpdate; await finishing.DisposeAsync(); } Status = null; Paused = false; runningOptions = null; }
    }
    public async ValueTask DisposeAsync()
    {
        // Cancelling lifetime first aborts any operation holding the gate so it releases it.
        // Taking the gate then keeps dispose from overlapping an operation.
        await lifetime.CancelAsync(); await gate.WaitAsync();
        try
        {
            // Repeated dispose calls return here. The first call stops the run and then releases
            // the account, identity and HTTP resources even if stopping fails.
            if (disposed) return; disposed = true;
            try { await StopCore(); }
            finally { cameraAssets?.Dispose(); account?.Dispose(); identity?.Dispose(); http?.Dispose(); }
        }
        finally { gate.Release(); }
    }
}
