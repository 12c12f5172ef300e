/*
 * Keeps at most one active presentation lease for a selected HUD, which Open mints after checking
 * the selection against the Stream Deck context and the package store. Callers present the lease
 * id to Authorize; Heartbeat renews it, and a lease idle for IdleTimeout is retired. A one-second
 * timer and library change events both sweep the lease. The current lease is read and replaced
 * only under gate, while Retire, which cancels the lease token and ends package use, runs after
 * the lock is released.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

namespace DORVIDEX.Local;

/// <summary>Room-local presentation identity bound to one HUD context.</summary>
public sealed record MobileHudWebTarget(string Id, string InstanceId,
  string WorkspaceId, string HudId, string Version, string Route,
  string EntryPath);

/// <summary>Capability advertised inside the protected Stream Deck channel.</summary>
public sealed record MobileHudWebCapability(bool Available = true);

/// <summary>
/// Carries an HTTP status code together with its user-facing message, so endpoints can return both
/// unchanged.
/// </summary>
public sealed class MobileHudWebException : Exception
{
  public MobileHudWebException(int statusCode, string message) : base(message) =>
    StatusCode = statusCode;

  public int StatusCode { get; }
}

/// <summary>
/// Owns the small bridge lifetime for the room-local presentation.
/// The Stream Deck channel only decides whether the current context allows
/// an opaque target; this component owns the current lease and its expiry.
/// </summary>
public sealed class MobileHudWeb : IAsyncDisposable
{
  /// <summary>
  /// A lease whose last renewal is 30 seconds old or more fails Authorize and is retired.
  /// </summary>
  public static readonly TimeSpan IdleTimeout = TimeSpan.FromSeconds(30);
  /// <summary>
  /// Matched by object identity in HttpContext.Items; Scope reads the lease stored under it.
  /// </summary>
  internal static readonly object ScopeKey = new();

  private readonly HudPackageStore packages;
  private readonly CastLibraryStore library;
  private readonly StreamDeckControl control;
  private readonly TimeProvider clock;
  /// <summary>
  /// Lets host shutdown call Stop; without a host lifetime it is the default registration.
  /// </summary>
  private readonly CancellationTokenRegistration stopping;
  private readonly object gate = new();
  private readonly CancellationTokenSource lifetime = new();
  private readonly Task expiry;
  /// <summary>
  /// The single active lease, or null when none is open.
  /// </summary>
  private MobileHudWebLease? current;
  private bool disposed;

  public MobileHudWeb(HudPackageStore packages, CastLibraryStore library,
    StreamDeckControl control, IHostApplicationLifetime? hostLifetime = null,
    TimeProvider? clock = null)
  {
    this.packages = packages;
    this.library = library;
    this.control = control;
    this.clock = clock ?? TimeProvider.System;
    // Reports the capability as unavailable once DisposeAsync has set disposed.
    control.HudWebCapability = () => new MobileHudWebCapability(!disposed);
    library.Changed += LibraryChanged;
    stopping = hostLifetime?.ApplicationStopping.Register(Stop) ??
      default;
    // Starts the sweep loop, which runs until DisposeAsync cancels lifetime.
    expiry = ExpireLoop();
  }

  private static MobileHudWebException Changed() =>
    new(409, "HUD-Webansicht nicht mehr gültig. HUD und Ansicht erneut auswählen.");

  /// <summary>
  /// Throws the generic 409 unless the context matches and one latest package has this id and
  /// version. A package found but reported incompatible throws 409 with its own message instead.
  /// More than one match makes SingleOrDefault throw InvalidOperationException.
  /// </summary>
  private InstalledHud Resolve(MobileHudPreviewOpen? selection)
  {
    if (selection is null ||
        !control.MatchesContext(selection.InstanceId, selection.WorkspaceId))
      throw Changed();
    // An incompatible package reports its specific, recoverable reason
    // before the generic change response.
    var ordinary = packages.ListLatest().SingleOrDefault(p =>
      p.Manifest.Id == selection.HudId && p.Manifest.Version == selection.Version);
    if (ordinary is not null)
    {
      HudCompatibilityResult? compatibility = packages.Compatibility(
        selection.HudId, selection.Version);
      if (compatibility is not null && !compatibility.IsCompatible)
        throw new MobileHudWebException(409, compatibility.Message);
    }
    // An "lhm" runtime needs an empty route. Others accept an empty route or one equal to a
    // subview route, so "/stats" passes only if a subview declares "/stats".
    if (ordinary is null ||
        !packages.MayStart(selection.HudId, selection.Version) ||
        selection.Route is null ||
        (ordinary.Manifest.Runtime == "lhm"
          ? selection.Route.Length != 0
          : selection.Route.Length != 0 && !ordinary.Manifest.Subviews.Any(v =>
            v.Route == selection.Route)))
      throw Changed();
    return ordinary;
  }

  private static MobileHudPreviewOpen Selection(MobileHudWebLease lease) =>
    new(lease.Target.InstanceId, lease.Target.WorkspaceId, lease.Target.HudId,
      lease.Target.Version, lease.Target.Route);

  public MobileHudWebTarget Open(MobileHudPreviewOpen selection)
  {
    // Resolve before taking the single state promotion below. A blocked or
    // incompatible selection returns its recoverable reason, while a
    // true context/lease change still exits with the generic 409.
    Resolve(selection);
    MobileHudWebLease? promoted;
    MobileHudWebTarget target;
    lock (gate)
    {
      if (disposed) throw Changed();
      // Checked again under the lock in case the context changed after the first check.
      InstalledHud package = Resolve(selection);

      // "lhm" packages get the compat path with isProd; other packages get their UrlPath followed
      // by the route.
      string entry = package.Manifest.Runtime == "lhm"
        ? $"/compat/huds/{selection.HudId}/{selection.Version}/?isProd=1"
        : "/" + package.UrlPath! + selection.Route;
      target = new MobileHudWebTarget(Guid.NewGuid().ToString("N"),
        selection.InstanceId, selection.WorkspaceId, selection.HudId,
        selection.Version, selection.Route, entry);
      // The BeginUse handle is kept so Retire can pass it to EndUse.
      var next = new MobileHudWebLease(target, package,
        packages.BeginUse(selection.HudId, selection.Version), clock.GetUtcNow());
      // Promote only after the target has been minted and the final guard
      // has passed.
      promoted = current;
      current = next;
    }
    // The replaced lease is retired outside the lock.
    Retire(promoted);
    return target;
  }

  /// <summary>
  /// Returns the current lease only if the id matches, it is not stopped, it is within IdleTimeout
  /// and its selection still resolves. If any check after the id fails, it clears current, retires
  /// the lease and throws 409. Example: last heartbeat at t=0 s passes at t=29 s, but at t=30 s the
  /// difference equals IdleTimeout and fails.
  /// </summary>
  internal MobileHudWebLease Authorize(string id, bool renew = false)
  {
    MobileHudWebLease lease;
    lock (gate)
    {
      if (disposed ||
          current is not { } active ||
          active.Target.Id != id ||
          active.Stop.IsCancellationRequested)
        throw Changed();
      lease = active;

      if (clock.GetUtcNow() - lease.LastHeartbeat < IdleTimeout)
      {
        try
        {
          _ = Resolve(Selection(lease));
          if (renew)
            lease.LastHeartbeat = clock.GetUtcNow();
          return lease;
        }
        catch (MobileHudWebException)
        {
          // The selection is no longer valid; the lease is retired below.
        }
      }
      // Reached on idle expiry or when the selection no longer resolves.
      current = null;
    }
    Retire(lease);
    throw Changed();
  }

  public void Heartbeat(string id) => Authorize(id, renew: true);

  /// <summary>
  /// An id that is not the current lease's id is ignored, so a stale close leaves a newer lease
  /// running.
  /// </summary>
  public void Close(string id)
  {
    MobileHudWebLease? lease;
    lock (gate)
    {
      lease = current;
      if (lease?.Target.Id != id)
        return;
      current = null;
    }
    Retire(lease);
  }

  public void Stop()
  {
    MobileHudWebLease? lease;
    lock (gate)
    {
      lease = current;
      current = null;
    }
    Retire(lease);
  }

  /// <summary>
  /// Each lease is removed from current under gate before it reaches here, so each lease is retired
  /// at most once.
  /// </summary>
  private void Retire(MobileHudWebLease? lease)
  {
    if (lease is null)
      return;
    lease.Stop.Cancel();
    packages.EndUse(lease.Use);
  }

  private void LibraryChanged() => SweepExpired();

  /// <summary>
  /// Takes a snapshot without holding the lock. If the lease is replaced in the meantime, Authorize
  /// fails the id check before retiring anything, so the new lease survives.
  /// </summary>
  internal void SweepExpired()
  {
    MobileHudWebLease? lease;
    lock (gate)
      lease = current;
    if (lease is null)
      return;
    try
    {
      _ = Authorize(lease.Target.Id);
    }
    catch (MobileHudWebException)
    {
      // Authorize retired the lease.
    }
  }

  private async Task ExpireLoop()
  {
    // Because it ticks each second, an idle lease is retired at most about one second after
    // IdleTimeout.
    using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
    try
    {
      while (await timer.WaitForNextTickAsync(lifetime.Token).ConfigureAwait(false))
        SweepExpired();
    }
    catch (OperationCanceledException)
    {
      // Normal host/renderer shutdown.
    }
  }

  internal static MobileHudWebLease? Scope(HttpContext? context) =>
    context is not null &&
      context.Items.TryGetValue(ScopeKey, out object? value)
      ? value as MobileHudWebLease
      : null;

  /// <summary>
  /// Setting disposed first makes Open and Authorize refuse. The loop is cancelled and awaited
  /// before its token source is disposed, and Stop retires any remaining lease.
  /// </summary>
  public async ValueTask DisposeAsync()
  {
    lock (gate)
    {
      if (disposed)
        return;
      disposed = true;
    }
    library.Changed -= LibraryChanged;
    stopping.Dispose();
    lifetime.Cancel();
    Stop();
    await expiry.ConfigureAwait(false);
    lifetime.Dispose();
  }
}

/// <summary>
/// Per-lease state: the minted target, the resolved package, the package use handle, a token
/// cancelled on retirement, and the last renewal time.
/// </summary>
internal sealed class MobileHudWebLease
{
  public MobileHudWebLease(MobileHudWebTarget target, InstalledHud package,
    Guid use, DateTimeOffset now)
  {
    Target = target;
    Package = package;
    Use = use;
    Stop = new CancellationTokenSource();
    LastHeartbeat = now;
  }

  public MobileHudWebTarget Target { get; }
  public InstalledHud Package { get; }
  public Guid Use { get; }
  public CancellationTokenSource Stop { get; }
  /// <summary>
  /// Written only by Authorize while holding gate.
  /// </summary>
  public DateTimeOffset LastHeartbeat;
}
