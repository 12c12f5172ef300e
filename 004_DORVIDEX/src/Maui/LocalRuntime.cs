/*
 * Runs a locally hosted ASP.NET Core WebApplication, manages its lifetime, and hands the UI the
 * services that host registers. StartAsync, DisposeAsync and the public mobile remote methods take
 * one semaphore, so building or replacing the host never overlaps a mobile remote start. The
 * current host and status are published through Volatile fields, so getters resolve services from
 * whichever host is live and give null, or throw InvalidOperationException, when none is. UI
 * callbacks for the HUD overlay and the mobile HUD preview are stored under a separate lock and
 * applied again to the fresh service instances each time a host is built. State changes reach
 * listeners through the Changed event, and once the host runs, the saved mobile remote preferences
 * are loaded and may start the remote.
 */
using Microsoft.AspNetCore.Builder;
using DORVIDEX.Live;
using DORVIDEX.Live.Client;
using DORVIDEX.Live.Contracts;
using DORVIDEX.Local;
using DORVIDEX.Local.Recordings;
using Dorvidex.RemoteBridge;

namespace DORVIDEX.Maui;

public sealed class LocalRuntime : IAsyncDisposable
{
    /// <summary>
    /// Held across awaits, so methods holding it must not call the public gated methods; they call
    /// the private Core variants instead, or StartMobileRemoteAsync would deadlock on itself.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1);
    private readonly string[] hostArgs;
    private readonly CastLibraryStore? library;
    private readonly MobileRemoteSession mobileRemote;
    private readonly IPlayercamBrowserTransport? browserCameraTransport;
    private readonly IUsbCameraCapture? usbCameraCapture;
    private readonly INdiCameraCapture? ndiCameraCapture;
    private readonly INetworkCameraCapture? networkCameraCapture;
    /// <summary>
    /// Replaced as a whole record and never changed in place; until AutoStartMobileRemote loads the
    /// saved file it holds defaults.
    /// </summary>
    private MobileRemotePreferences mobileRemotePreferences = new();
    private string? mobileRemoteDetail;
    /// <summary>
    /// An immutable record that SetStatus swaps, so readers of ServiceStatus always see a state and
    /// its detail text that belong together.
    /// </summary>
    private LocalServiceStatus serviceStatus = new(LocalServiceState.Stopped, "Der lokale Dienst wurde noch nicht gestartet.");

    public LocalRuntime() : this([], null, null, null, null, null, null) { }

    public LocalRuntime(
        string[] hostArgs, CastLibraryStore? library = null, MobileRemoteSession? mobileRemote = null,
        IPlayercamBrowserTransport? browserCameraTransport = null, IUsbCameraCapture? usbCameraCapture = null, INdiCameraCapture? ndiCameraCapture = null,
        INetworkCameraCapture? networkCameraCapture = null)
    {
        this.hostArgs = hostArgs;
        this.library = library;
        this.browserCameraTransport = browserCameraTransport;
        this.usbCameraCapture = usbCameraCapture;
        this.ndiCameraCapture = ndiCameraCapture;
        this.networkCameraCapture = networkCameraCapture;
        // The lambdas are evaluated each time they are called, so they follow the host across
        // restarts. Stale time example: a StaleSeconds value of "0" gives 1 second through
        // Math.Max, and a missing or non-numeric value gives 15.
        DiscordPresence = new(
            () => Snapshot,
            stale: () => TimeSpan.FromSeconds(int.TryParse(Volatile.Read(ref host)?.Configuration["DorvidexLocal:StaleSeconds"], out var seconds) ? Math.Max(1, seconds) : 15),
            hlaeConnected: () => Service<HlaeCameraControl>()?.Connected == true,
            serviceStatus: () => !disposed && ServiceStatus.State == LocalServiceState.Running);
        DiscordPresence.Changed += NotifyChanged;
        // The directory is resolved lazily, so the session uses the data directory StartAsync
        // reads from configuration rather than the default in force at construction.
        this.mobileRemote = mobileRemote ??
            new MobileRemoteSession(() => Path.Combine(OverlayDataDirectory, "mobile-remote"));
        this.mobileRemote.Changed += MobileRemoteChanged;
    }

    public MobileRemotePreferences MobileRemotePreferences => Volatile.Read(ref mobileRemotePreferences);
    public string? MobileRemoteDetail => Volatile.Read(ref mobileRemoteDetail);

    private WebApplication? host;

    /// <summary>
    /// Gives null when no host is running, when T is not registered, or when the provider was
    /// already disposed because a restart or DisposeAsync replaced the host between the read and
    /// the lookup.
    /// </summary>
    private T? Service<T>() where T : class
    {
        var current = Volatile.Read(ref host);
        try { return current?.Services.GetService(typeof(T)) as T; }
        catch (ObjectDisposedException) { return null; }
    }
    private RalroliaController? ralrolia;
    /// <summary>
    /// Kept after a host is gone so Settings still reports the port and base URL that were last
    /// configured.
    /// </summary>
    private LocalSettings? lastSettings;
    private string? dataDirectory;
    private IDisposable? stoppedRegistration;
    private bool disposed;
    /// <summary>
    /// Guards each callback together with the instance it binds, so a Bind call racing StartAsync
    /// either reaches the new instance directly or is replayed by StartAsync.
    /// </summary>
    private readonly object overlayBindingGate = new();
    private Action<HudOverlayOutput>? configureOverlay;
    private HudOverlayOutput? hudOverlay;
    private Action<Local.MobileHudPreview>? configureMobileHudPreview;
    private Local.MobileHudPreview? mobileHudPreview;
    public event Action? Changed;
    public LocalServiceStatus ServiceStatus => Volatile.Read(ref serviceStatus);
    public DiscordCastingPresence DiscordPresence { get; }
    public MobileRemoteSession? MobileRemote => mobileRemote;
    public MatchRecordingService? Recordings => Service<MatchRecordingService>();
    public PlayercamLocalService? Playercams => Service<PlayercamLocalService>();
    public Action<PlayercamLocalService, IPlayercamBrowserTransport?>? ConfigurePlayercams { get; set; }
    public IPlayercamBrowserTransport? BrowserCameraTransport => Service<IPlayercamBrowserTransport>();
    public LocalCameraSourceService? CameraInputs => Service<LocalCameraSourceService>();
    public PlayercamObsSources? PlayercamObs => Service<PlayercamObsSources>();
    /// <summary>
    /// Non-null only while the local service and the mobile session both run and the pairing is
    /// valid, so a stale pairing code is not shown after either stops.
    /// </summary>
    public MobilePairingSecrets? CurrentMobilePairing => ServiceStatus.State == LocalServiceState.Running
        && mobileRemote.Status == MobileRemoteSessionStatus.Running && mobileRemote.Pairing is { IsValid: true } pairing
        ? pairing
        : null;

    /// <summary>
    /// Calls each subscriber separately and swallows its exception, so one faulty listener neither
    /// blocks the others nor breaks the caller, for example SetStatus in the middle of StartAsync.
    /// </summary>
    private void NotifyChanged() { foreach (Delegate subscriber in Changed?.GetInvocationList() ?? []) { try { ((Action)subscriber)(); } catch (Exception) { } } }
    private void MobileRemoteChanged(object? sender, EventArgs e)
    {
        // Fire and forget: the event handler cannot await, and StopMobileHudPreview swallows its
        // own errors.
        if (mobileRemote.Status != MobileRemoteSessionStatus.Running) _ = StopMobileHudPreview();
        NotifyChanged();
    }

    /// <summary>
    /// Each stop has its own try block, so a failing component does not leave the later ones
    /// running.
    /// </summary>
    private async Task StopMobileHudPreview()
    {
        try { Service<MobileHudWeb>()?.Stop(); } catch (Exception) { }
        try { Service<MobileObserverMap>()?.Stop(); } catch (Exception) { }
        try { var preview = Service<Local.MobileHudPreview>(); if (preview is not null) await preview.StopAsync().ConfigureAwait(false); }
        catch (Exception) { }
    }

    private void SetStatus(LocalServiceState state, string detail)
    {
        Volatile.Write(ref serviceStatus, new LocalServiceStatus(state, detail));
        NotifyChanged();
    }

    public RalroliaController Ralrolia => ralrolia ?? throw new InvalidOperationException("Lokalen Dienst zuerst starten.");
    /// <summary>
    /// Needs the HlaeCameraControl secret of the running host and throws before any script is
    /// written when there is none.
    /// </summary>
    public string WriteHlaeScript()
    {
        var host = OverlayDataDirectory;
        var port = Settings.Port;
        var secret = Service<HlaeCameraControl>()?.Secret ?? throw new InvalidOperationException("Lokalen Dienst zuerst starten.");
        return HlaeSetup.WriteScript(host, port, secret);
    }
    public Action<HudPackageStore>? ConfigurePackages { get; set; }
    public string OverlayDataDirectory => dataDirectory ?? LocalSettings.DefaultDirectory;
    /// <summary>
    /// Stores the binding and applies it right away if an overlay instance exists; StartAsync
    /// applies it again to every new host's HudOverlayOutput.
    /// </summary>
    public void BindHudOverlay(Func<Func<HudOverlayTarget?>, CancellationToken, Task<HudOverlayTarget?>> open, Func<HudOverlayStatus> status)
    {
        lock (overlayBindingGate)
        {
        configureOverlay = output => output.Bind(open, status);
        if (hudOverlay is not null) configureOverlay(hudOverlay);
        }
    }
    public HudViewManager HudManager => Service<HudViewManager>() ?? throw new InvalidOperationException("Lokalen Dienst zuerst starten.");
    public HudViewStore HudViews => Service<HudViewStore>() ?? throw new InvalidOperationException("Lokalen Dienst zuerst starten.");
    internal void CancelPendingHudOutputRequests() => Service<HudOverlayOutput>()?.InvalidatePending();
    /// <summary>
    /// Same pattern as BindHudOverlay: stored under the lock and replayed onto each new
    /// MobileHudPreview instance.
    /// </summary>
    public void BindMobileHudPreview(Func<Uri, CancellationToken, Task> open, Func<CancellationToken, Task<byte[]>> capture, Func<Task> stop)
    {
        lock (overlayBindingGate)
        {
            configureMobileHudPreview = preview => preview.Bind(open, capture, stop);
            if (mobileHudPreview is not null) configureMobileHudPreview(mobileHudPreview);
        }
    }
    public int ConnectedHuds => Service<HudConnections>()?.Count ?? 0;

    /// <summary>
    /// Keeps all other saved preferences and changes only address and port, with 49495 as the
    /// default port.
    /// </summary>
    public async Task<bool> StartMobileRemoteAsync(string address, bool rotate = false, int port = 49495)
        => await StartMobileRemoteAsync(MobileRemotePreferences with { Address = address, Port = port }, rotate).ConfigureAwait(false);

    /// <summary>
    /// Throws when the service is not running; gives false when the running session would need a
    /// new endpoint.
    /// </summary>
    public async Task<bool> SaveMobileRemotePreferencesAsync(MobileRemotePreferences preferences)
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (host is null || ServiceStatus.State != LocalServiceState.Running) throw new InvalidOperationException("Lokalen Dienst zuerst starten.");
            return SaveMobileRemotePreferencesCore(preferences);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Takes no gate; every caller here already holds it, either a public method or
    /// AutoStartMobileRemote, which runs inside StartAsync.
    /// </summary>
    private bool SaveMobileRemotePreferencesCore(MobileRemotePreferences preferences)
    {
        preferences.Validate();
        var current = MobileRemotePreferences;
        // The running session stays bound to its endpoint, so only fields other than address, port
        // and bind mode may change. Example: running on 49495, saving port 49496 gives false and
        // writes nothing.
        if (mobileRemote.Status == MobileRemoteSessionStatus.Running &&
            (current.Address != preferences.Address || current.Port != preferences.Port || current.BindMode != preferences.BindMode)) return false;
        // Persisted before being published, so if Save throws, the in-memory preferences keep
        // their old value.
        MobileRemotePreferencesStore.Save(OverlayDataDirectory, preferences);
        Volatile.Write(ref mobileRemotePreferences, preferences);
        Volatile.Write(ref mobileRemoteDetail, null);
        NotifyChanged();
        return true;
    }

    /// <summary>
    /// With rotatePairing the address must be available and the preferences must save, or it gives
    /// false without setting a detail message. Otherwise the pairing is rotated against the host's
    /// stopping token.
    /// </summary>
    public async Task<bool> StartMobileRemoteAsync(MobileRemotePreferences preferences, bool rotatePairing = false)
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (host is null || ServiceStatus.State != LocalServiceState.Running) throw new InvalidOperationException("Lokalen Dienst zuerst starten.");
            if (rotatePairing)
            {
                preferences.Validate();
                if (!MobileRemoteNetworks.Available().Any(n => n.Address == preferences.Address) ||
                    !SaveMobileRemotePreferencesCore(preferences)) return false;
                var rotation = await mobileRemote.RotatePairingAsync(host.Lifetime.ApplicationStopping).ConfigureAwait(false);
                SetMobileResult(rotation);
                // When the secret commit is uncertain, the session is started again through
                // StartMobileRemoteCore, and that result is what gets returned.
                if (rotation.Status == MobileRemoteStartStatus.SecretCommitUncertain)
                    return await StartMobileRemoteCore(preferences).ConfigureAwait(false);
                return rotation.Success;
            }
            var available = MobileRemoteNetworks.Available();
            if (!available.Any(n => n.Address == preferences.Address))
            {
                Volatile.Write(ref mobileRemoteDetail, "Die gespeicherte Netzwerkadresse ist nicht verfügbar. Wähle eine aktuelle Adresse für die App.");
                NotifyChanged();
                return false;
            }
            if (!SaveMobileRemotePreferencesCore(preferences)) return false;
            return await StartMobileRemoteCore(preferences).ConfigureAwait(false);
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Rechecks the address because the network list can change between calls. The host is captured
    /// before the await; current! relies on every caller having checked or just set host.
    /// </summary>
    private async Task<bool> StartMobileRemoteCore(MobileRemotePreferences preferences)
    {
        var current = host;
        var available = MobileRemoteNetworks.Available();
        if (!available.Any(n => n.Address == preferences.Address))
        {
            Volatile.Write(ref mobileRemoteDetail, "Die gespeicherte Netzwerkadresse ist nicht verfügbar. Wähle eine aktuelle Adresse für die App.");
            NotifyChanged();
            return false;
        }
        var result = await mobileRemote.StartAsync(preferences.Address, Path.Combine(OverlayDataDirectory, "streamdeck", "connection.json"),
            preferences.Port, preferences.BindMode, current!.Lifetime.ApplicationStopping).ConfigureAwait(false);
        // If the host stopped, was replaced, or left Running during the start, the session is
        // stopped again so no remote runs without its host.
        if (current.Lifetime.ApplicationStopping.IsCancellationRequested || !ReferenceEquals(host, current) ||
            ServiceStatus.State != LocalServiceState.Running)
        {
            await mobileRemote.StopAsync().ConfigureAwait(false);
            return false;
        }
        SetMobileResult(result);
        return result.Success;
    }

    /// <summary>
    /// Success clears the detail; an unreadable saved pairing gets its own message, and any other
    /// failure gets the generic one.
    /// </summary>
    private void SetMobileResult(MobileRemoteStartResult result)
    {
        Volatile.Write(ref mobileRemoteDetail, result.Success ? null :
            result.Status == MobileRemoteStartStatus.PersistedSecretUnreadable
                ? "Die gespeicherte Kopplung konnte nicht geöffnet werden. Erstelle einen neuen Code, um den bisherigen Zugang zu widerrufen."
                : "Die mobile Fernsteuerung konnte nicht gestartet werden. Prüfe Netzwerkadresse und Anschluss.");
        NotifyChanged();
    }

    /// <summary>
    /// Never throws into StartAsync: any error resets the preferences to defaults and leaves a
    /// detail message. Changed is raised on every path.
    /// </summary>
    private async Task AutoStartMobileRemote()
    {
        try
        {
            var preferences = MobileRemotePreferencesStore.Load(OverlayDataDirectory);
            Volatile.Write(ref mobileRemotePreferences, preferences);
            Volatile.Write(ref mobileRemoteDetail, null);
            if (preferences.AutoStart)
            {
                var available = MobileRemoteNetworks.Available();
                // In SelectedAddress mode a saved address that has vanished is replaced by the
                // first available one and persisted. With no networks at all, the original address
                // is kept and StartMobileRemoteCore reports it as unavailable.
                if (preferences.BindMode == MobileRemoteBindMode.SelectedAddress && available.All(n => n.Address != preferences.Address) &&
                    available.FirstOrDefault() is { } first)
                {
                    preferences = preferences with { Address = first.Address };
                    _ = SaveMobileRemotePreferencesCore(preferences);
                }
                _ = await StartMobileRemoteCore(preferences).ConfigureAwait(false);
            }
        }
        catch (Exception)
        {
            Volatile.Write(ref mobileRemotePreferences, new MobileRemotePreferences());
            Volatile.Write(ref mobileRemoteDetail, "Die Einstellungen der mobilen Fernsteuerung konnten nicht geladen werden. Prüfe und speichere sie erneut.");
        }
        NotifyChanged();
    }

    public async Task StopMobileRemoteAsync()
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try { await mobileRemote.StopAsync().ConfigureAwait(false); }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Runs from the ApplicationStopped callback, where no caller observes a failure, so errors are
    /// swallowed.
    /// </summary>
    private async Task MobileHostStopped()
    {
        try { await mobileRemote.StopAsync().ConfigureAwait(false); } catch (Exception) { }
    }

    /// <summary>
    /// Gives back at once if a host is already running; a host left in Failed state is torn down
    /// and rebuilt.
    /// </summary>
    public async Task StartAsync()
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (host is not null && ServiceStatus.State == LocalServiceState.Running) return;
            SetStatus(LocalServiceState.Starting, "Empfang und lokale HUD-Verbindung werden vorbereitet.");
            WebApplication? runningHost = null;
            try
            {
                // The old stop registration is removed first, and references are cleared before
                // disposal. That way stopping the old host cannot mark the runtime Failed, and
                // getters stop handing out disposed services.
                stoppedRegistration?.Dispose(); stoppedRegistration = null;
                var oldRalrolia = ralrolia; ralrolia = null;
                var oldHost = host; host = null;
                lock (overlayBindingGate)
                {
                    mobileHudPreview = null;
                }
                await mobileRemote.StopAsync().ConfigureAwait(false);
                if (oldRalrolia is not null) await oldRalrolia.DisposeAsync().ConfigureAwait(false);
                if (oldHost is not null) await oldHost.DisposeAsync().ConfigureAwait(false);

                // Settings and the data directory are captured before the presence settings load,
                // so LoadDiscordPresenceSettings reads from the new host's directory.
                runningHost = LocalHost.Create(hostArgs, library, null, browserCameraTransport, usbCameraCapture, ndiCameraCapture, networkCameraCapture);
                lastSettings = (LocalSettings)runningHost.Services.GetService(typeof(LocalSettings))!;
                dataDirectory = runningHost.Configuration["DorvidexLocal:DataDirectory"] ?? LocalSettings.DefaultDirectory;
                LoadDiscordPresenceSettings();
                // The configuration callbacks run before runningHost.StartAsync, so services are
                // set up before they begin serving requests.
                ConfigurePackages?.Invoke((HudPackageStore)runningHost.Services.GetService(typeof(HudPackageStore))!);
                ((HudConnections)runningHost.Services.GetService(typeof(HudConnections))!).Connected += NotifyChanged;
                var playercams = (PlayercamLocalService)runningHost.Services.GetService(typeof(PlayercamLocalService))!;
                ConfigurePlayercams?.Invoke(playercams, (IPlayercamBrowserTransport?)runningHost.Services.GetService(typeof(IPlayercamBrowserTransport)));
                lock (overlayBindingGate)
                {
                    hudOverlay = (HudOverlayOutput)runningHost.Services.GetService(typeof(HudOverlayOutput))!;
                    configureOverlay?.Invoke(hudOverlay);
                    mobileHudPreview = (Local.MobileHudPreview)runningHost.Services.GetService(typeof(Local.MobileHudPreview))!;
                    configureMobileHudPreview?.Invoke(mobileHudPreview);
                }
                // this.host is published only after a successful start, so a host that fails to
                // start is never visible to getters.
                await runningHost.StartAsync().ConfigureAwait(false);

                this.host = runningHost;
                ((HudPackageStore)runningHost.Services.GetService(typeof(HudPackageStore))!).Activate();
                ralrolia = (RalroliaController)this.host.Services.GetService(typeof(RalroliaController))!;
                SetStatus(LocalServiceState.Running, "Der lokale Dienst läuft. CS2- und HLAE-Empfang lassen sich unter Verbindungen prüfen.");
                // Marks the runtime Failed only when the stopping host is still current and the
                // runtime is not being disposed. A deliberate replacement or DisposeAsync
                // therefore never reports an interruption.
                stoppedRegistration = runningHost.Lifetime.ApplicationStopped.Register(() =>
                {
                    if (!disposed && ReferenceEquals(this.host, runningHost))
                    {
                        SetStatus(LocalServiceState.Failed, "Der lokale Dienst wurde unterbrochen. Unter Verbindungen erneut starten.");
                        _ = MobileHostStopped();
                    }
                });
                // Runs while the gate is still held, which is what allows it to use the Core
                // methods without locking.
                await AutoStartMobileRemote().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                // Rolls back to no host and no bound instances, so a Bind call between attempts is
                // only stored until the next start.
                host = null;
                ralrolia = null;
                lock (overlayBindingGate)
                {
                    hudOverlay = null;
                    mobileHudPreview = null;
                }
                SetStatus(LocalServiceState.Failed, "Der lokale Dienst konnte nicht gestartet werden. Unter Verbindungen prüfen und erneut starten.");
                if (runningHost is not null)
                {
                    // The failed host gets 5 seconds to stop and is then disposed. If the stop
                    // throws, that exception replaces ex; otherwise ex is rethrown with its
                    // original stack through ExceptionDispatchInfo.
                    Exception? disposeFailure = null;
                    try
                    {
                        using var cleanupTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                        await runningHost.StopAsync(cleanupTimeout.Token).ConfigureAwait(false);
                    }
                    catch (Exception disposalFailure) { disposeFailure = disposalFailure; }
                    await runningHost.DisposeAsync().ConfigureAwait(false);
                    if (disposeFailure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(disposeFailure).Throw();
                }
                System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(ex).Throw();
            }
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Idempotent. disposed is set first so the ApplicationStopped callback and the presence status
    /// lambda see it during teardown.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            if (disposed) return;
            disposed = true;
            await DiscordPresence.DisposeAsync().ConfigureAwait(false);
            DiscordPresence.Changed -= NotifyChanged;
            SetStatus(LocalServiceState.Stopping, "Der lokale Dienst wird beendet.");
            stoppedRegistration?.Dispose(); stoppedRegistration = null;
            var oldRalrolia = ralrolia; ralrolia = null;
            var oldHost = host; host = null;
            lock (overlayBindingGate)
            {
                hudOverlay = null;
                mobileHudPreview = null;
            }
            // Each teardown step records its failure and lets the later steps run; the last
            // failure is rethrown at the end, and the status then stays Stopping instead of
            // Stopped.
            Exception? disposalFailure = null; try { await mobileRemote.DisposeAsync().ConfigureAwait(false); }
            catch (Exception failure) { disposalFailure = failure; }
            mobileRemote.Changed -= MobileRemoteChanged;
            try { if (oldRalrolia is not null) await oldRalrolia.DisposeAsync().ConfigureAwait(false); }
            catch (Exception failure) { disposalFailure = failure; }
            try
            {
                if (oldHost is not null)
                {
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
                    await oldHost.StopAsync(timeout.Token).ConfigureAwait(false);
                }
            }
            catch (Exception failure) { disposalFailure = failure; }
            finally { if (oldHost is not null) await oldHost.DisposeAsync().ConfigureAwait(false); }
            if (disposalFailure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(disposalFailure).Throw();
            SetStatus(LocalServiceState.Stopped, "Der lokale Dienst ist beendet.");
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Null when no host runs, which also feeds DiscordPresence its snapshot through the
    /// constructor lambda.
    /// </summary>
    public LiveSnapshot? Snapshot => Service<LiveStateStore>()?.Current;

    public async Task StartDiscordPresenceAsync()
    {
        // Reloads from disk first, so edits made since the last start apply before monitoring
        // begins.
        LoadDiscordPresenceSettings();
        await DiscordPresence.StartMonitoringAsync().ConfigureAwait(false);
    }

    public void LoadDiscordPresenceSettings()
    {
        DiscordPresenceSettings settings;
        // Unreadable settings fall back to a disabled presence instead of failing the caller.
        try { settings = DiscordPresenceSettings.Load(OverlayDataDirectory); }
        catch (Exception) { settings = new DiscordPresenceSettings { Enabled = false }; }
        DiscordPresence.Configure(settings);
    }

    public void SaveDiscordPresenceSettings(bool enabled)
    {
        // Copies the current settings and changes only Enabled. If Save throws, the presence keeps
        // its old configuration.
        var settings = DiscordPresence.Settings with { Enabled = enabled };
        settings.Save(OverlayDataDirectory);
        DiscordPresence.Configure(settings);
        NotifyChanged();
    }

    public async Task LaunchCs2Async(string hlae, string cs2, string script, CancellationToken token,
        GameLaunchSettings? options)
    {
        LoadDiscordPresenceSettings();
        // Read before launching, so TrackAsync receives the last snapshot time from before the
        // process started.
        var previousGsiAt = Snapshot?.ReceivedAt;
        var process = await HlaeSetup.LaunchAsync(hlae, cs2, script, token, options).ConfigureAwait(false);
        // A null process goes to ReportUnidentifiedLaunch instead of being tracked.
        if (process is not null) await DiscordPresence.TrackAsync(process.IsRunning, process.StartedAt, previousGsiAt).ConfigureAwait(false);
        else DiscordPresence.ReportUnidentifiedLaunch();
    }
    public HudPackageStore HudPackages => Service<HudPackageStore>() ?? throw new InvalidOperationException("Lokalen Dienst zuerst starten.");
    public HudPanelStore HudPanels => Service<HudPanelStore>() ?? throw new InvalidOperationException("Lokalen Dienst zuerst starten.");
    /// <summary>
    /// Does nothing without a running host; an address that matches no package clears the outline
    /// colors by passing null.
    /// </summary>
    public void SetOverlayPresentation(Uri? address)
    {
        var presentation = Service<ActiveHudPresentation>();
        if (presentation is null)
        {
            return;
        }

        var package = address is not null && address.GetLeftPart(UriPartial.Authority) == Settings.BaseUrl.TrimEnd('/')
            ? HudPackages.ListLatest().SingleOrDefault(p => IsView(address.AbsolutePath, p, p.LatestUrlPath)) ??
              HudPackages.List().SingleOrDefault(p => IsView(address.AbsolutePath, p, p.UrlPath))
            : null;
        presentation.Set(package?.Manifest.OutlineColors);
    }

    public bool TryCommitOverlayNavigation(Uri address, string id, string version, string route)
    {
        if (disposed || ServiceStatus.State != LocalServiceState.Running || address.Scheme != Uri.UriSchemeHttp ||
            address.Host != "127.0.0.1" || address.UserInfo.Length != 0 ||
            address.GetLeftPart(UriPartial.Authority) != Settings.BaseUrl.TrimEnd('/')) return false;
        var packages = Service<HudPackageStore>();
        var views = Service<HudViewStore>();
        var library = Service<CastLibraryStore>();
        var presentation = Service<ActiveHudPresentation>();
        if (packages is null || views is null || library is null || presentation is null || route is null) return false;
        // The lookup and the confirmation run inside the library's current workspace, and the
        // package must match id and version exactly.
        return library.InCurrentWorkspace(() =>
        {
            var package = packages.List().SingleOrDefault(p => p.Manifest.Id == id && p.Manifest.Version == version);
            if (package is null || packages.StartBlockReason(id, version) is not null ||
                (route.Length > 0 && !package.Manifest.Subviews.Any(view => view.Route == route))) return false;
            // Route example: UrlPath "huds/demo/1.0/" and route "map" give root "/huds/demo/1.0"
            // and suffix "/map", so "/huds/demo/1.0/map/" matches once its trailing slash is
            // trimmed.
            var requestPath = address.AbsolutePath.TrimEnd('/');
            var root = "/" + package.UrlPath.TrimEnd('/');
            var latestRoot = "/" + package.LatestUrlPath.TrimEnd('/');
            var suffix = route.Length == 0 ? "" : "/" + route;
            bool exactRoute = requestPath == root + suffix || requestPath == latestRoot + suffix ||
                (route.Length == 0 && requestPath == root + "/" + package.Manifest.EntryPoint) ||
                (package.Manifest.Runtime == "lhm" && route.Length == 0 &&
                 (requestPath == "/compat/huds/" + id + "/" + version || requestPath == $"/compat/huds/{id}/{version}/{package.Manifest.EntryPoint}"));
            if (!exactRoute) return false;
            // A view store that rejects the data with InvalidDataException turns into false, so
            // the navigation is not committed.
            try { views.SetConfirmed(id, version, route, library.DataDirectory); }
            catch (InvalidDataException) { return false; }
            presentation.Set(package.Manifest.OutlineColors);
            return true;
        });
    }

    /// <summary>
    /// For subviews the untrimmed root is joined directly with the route, e.g. root "huds/a/" and
    /// route "map" give "/huds/a/map".
    /// </summary>
    private static bool IsView(string path, InstalledHud package, string root) =>
        path.TrimEnd('/') == "/" + root.TrimEnd('/') ||
        package.Manifest.Subviews.Any(v => path.TrimEnd('/') == "/" + root + v.Route);
    /// <summary>
    /// Falls back from the live service to the settings of the last host, then to loading or
    /// creating the default directory's settings.
    /// </summary>
    public LocalSettings Settings => Service<LocalSettings>() ?? lastSettings ?? LocalSettings.LoadOrCreate(LocalSettings.DefaultDirectory);
}
