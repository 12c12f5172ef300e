/*
 * Binds a HUD director to a downloaded model bundle and map bundle for as long as the account's
 * entitlement holds. CreateAsync downloads both bundles and builds the session, which takes
 * artifact roots from the manifests, gives the director a deadline it reads atomically, and starts
 * a loop that renews the deadline from key leases every 45 seconds. An entitlement event, a failed
 * check or disposal cancels the stop token, after which the director is paused.
 */
using System.Text.Json.Nodes;

namespace Ralrolia.Hud;

/// <summary>One authenticated subscription and its downloaded camera models.</summary>
public sealed class RalroliaSession : IAsyncDisposable
{
    readonly CancellationTokenSource stop = new();
    readonly RalroliaAccount account;
    readonly ArtifactBundle models;
    readonly ArtifactBundle maps;
    readonly Task validation;
    long validUntilTicks;
    int disposed;
    public HudDirector Director { get; }
    public string? ValidationFailure { get; private set; }

    RalroliaSession(RalroliaAccount account, ArtifactBundle models, ArtifactBundle maps, IHudCameraControl camera,
        HudDirectorOptions? options)
    {
        this.account = account;
        this.models = models;
        this.maps = maps;
        // Until the first check, the deadline is two minutes away, or sooner if a bundle expires
        // earlier.
        RenewDeadline(models.ExpiresAt, maps.ExpiresAt);
        var roots = models.Release["manifestJson"]!["roots"]!;
        Director = new HudDirector(models, maps, camera, options, expiresAt: () => new DateTimeOffset(Interlocked.Read(ref validUntilTicks), TimeSpan.Zero),
            ownerRoot: Root(roots, "directorOwner"), decisionRoot: Root(roots, "directorDecision"),
            sceneRoot: Root(roots, "directorScene"), horizonRoot: Root(roots, "horizonModels"),
            mapRoot: Root(maps.Release["manifestJson"]!["roots"]!, "mapAssets"));
        account.EntitlementInvalidated += Revoke;
        // The loop starts unawaited here and is awaited only in DisposeAsync.
        validation = ValidateAsync();
    }

    /// <summary>Downloads the model and map artifact bundles.</summary>
    public static async Task<RalroliaSession> CreateAsync(RalroliaAccount account, ModelDownload download, IHudCameraControl camera,
        HudDirectorOptions? options = null, IProgress<DownloadProgress>? progress = null, CancellationToken ct = default)
    {
        var models = await download.DownloadAsync("v3_models", progress, ct);
        ArtifactBundle? maps = null;
        try
        {
            maps = await download.DownloadAsync("v3_map_assets", progress, ct);
            ct.ThrowIfCancellationRequested();
            return new RalroliaSession(account, models, maps, camera, options);
        }
        catch
        {
            // Whatever was downloaded is released on failure or cancellation; once the constructor
            // returns, the session owns both bundles.
            models.Dispose();
            maps?.Dispose();
            throw;
        }
    }

    static string Root(JsonNode roots, string key)
    {
        var value = roots[key]?.GetValue<string>() ?? throw new InvalidDataException("Missing artifact root.");
        // Roots must be relative, with no backslashes or "." or ".." segments; "models/director/"
        // comes back as "models/director".
        if (value.StartsWith('/') || value.Contains('\\') || value.Split('/').Any(p => p == ".." || p == ".")) throw new InvalidDataException("Invalid artifact root.");
        return value.TrimEnd('/');
    }

    void RenewDeadline(params DateTimeOffset?[] expiries)
    {
        // At 12:00, with one lease ending 12:01 and the other null, the deadline becomes 12:01;
        // with both null it is 12:02.
        var deadline = DateTimeOffset.UtcNow.AddMinutes(2);
        foreach (var expiry in expiries) if (expiry is { } actual && actual < deadline) deadline = actual;
        Interlocked.Exchange(ref validUntilTicks, deadline.UtcTicks);
    }

    void Revoke()
    {
        // MinValue makes the director see expiry at once, before the loop is cancelled.
        Interlocked.Exchange(ref validUntilTicks, DateTimeOffset.MinValue.UtcTicks);
        stop.Cancel();
    }

    async Task ValidateAsync()
    {
        try
        {
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(45));
            while (await timer.WaitForNextTickAsync(stop.Token))
            {
                var expiries = new List<DateTimeOffset?>();
                foreach (var bundle in new[] { models, maps })
                {
                    var keyId = bundle.Release["encryption"]?["keyId"]?.GetValue<string>() ?? throw new InvalidDataException("Missing model key id.");
                    var lease = await account.GetAuthorizedAsync("/api/v3/model-keys/" + Uri.EscapeDataString(keyId), stop.Token);
                    var expiryText = (string?)lease["expiresAt"];
                    DateTimeOffset? expiry = null;
                    if (expiryText is not null)
                    {
                        // A missing expiresAt adds null, leaving only the two-minute cap; an
                        // unparseable or past expiry throws and revokes the session.
                        if (!DateTimeOffset.TryParse(expiryText, out var parsed) || parsed <= DateTimeOffset.UtcNow) throw new InvalidDataException("Expired or invalid entitlement lease.");
                        expiry = parsed;
                    }
                    expiries.Add(expiry);
                }
                RenewDeadline(expiries.ToArray());
            }
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { }
        catch (Exception error)
        {
            // Any failure, including one from GetAuthorizedAsync, is recorded only by its
            // exception type name and revokes the session.
            ValidationFailure = error.GetType().Name;
            Revoke();
        }
        finally
        {
            if (stop.IsCancellationRequested)
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                // Pausing gets at most three seconds.
                await Director.PauseAsync(timeout.Token);
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        // Unsubscribing first means later entitlement events no longer reach this session.
        account.EntitlementInvalidated -= Revoke;
        await stop.CancelAsync();
        try { await validation; }
        finally
        {
            // The nested finally blocks still release the director, the bundles and the token
            // source if an earlier step throws.
            try { await Director.DisposeAsync(); }
            finally { models.Dispose(); maps.Dispose(); stop.Dispose(); }
        }
    }
}
