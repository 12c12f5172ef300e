/*
 * Checks HUD package manifests against the features and version this host offers, and provides
 * small helpers for the native overlay window and for binding a browser session. The
 * HudCompatibility constructor fixes a host version and a frozen feature set. Evaluate first runs
 * ValidateManifest, which throws on malformed manifests, and then picks at most one blocking
 * message by priority: API version, then minimum host version, then missing required features.
 * HudOverlayOutput forwards status and open calls to delegates installed by Bind.
 * HudBrowserSession compares a per-instance random secret with a cookie whose name depends on the
 * port.
 */
using System.Collections.Frozen;
using System.Numerics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Http;
using DORVIDEX.Contracts;
using DORVIDEX.Localization;

namespace DORVIDEX.Local;

public sealed record HudCompatibilityResult(bool IsCompatible, bool IsLegacy, string? Message,
    string[] MissingFeatures, string[] UnavailableOptionalFeatures);

public sealed class HudCompatibility
{
    public const string Header = "X-DORVIDEX-HUD-Compatibility";
    /// <summary>
    /// Default feature list, used when the constructor receives no supportedFeatures.
    /// </summary>
    public static IReadOnlyList<string> SupportedFeatures { get; } = Array.AsReadOnly(
        [
            "host.compatibility.v1", "game.v2", "game.v3", "session.v3", "panel.v1", "clock.v1",
            "recordings.push.v1", "recordings.round-history.v1", "recordings.stage2.v1",
            "recordings.economy.v1", "recordings.stage3.v1", "killfeed.trades.v1",
        ]);
    private readonly FrozenSet<string> features;
    private readonly bool checkMinimumVersion;
    public IReadOnlySet<string> Features => features;
    public string DorvidexVersion { get; }

    public HudCompatibility(
        string? dorvidexVersion = null,
        IEnumerable<string>? supportedFeatures = null,
        bool checkMinimumVersion = true)
    {
        this.checkMinimumVersion = checkMinimumVersion;
        // An explicit argument wins. Otherwise the informational version is used with any build
        // metadata after '+' dropped, so "1.4.0+abc" becomes "1.4.0". If that is not valid,
        // Major.Minor.Build is used, with Build clamped because it is -1 when unset: Version(1,2)
        // gives "1.2.0".
        var assembly = typeof(HudCompatibility).Assembly;
        var version = assembly.GetName().Version ?? new Version(0, 0, 0);
        var informational = assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+', 2)[0];
        DorvidexVersion = dorvidexVersion
            ?? (ValidVersion(informational) ? informational! : $"{version.Major}.{version.Minor}.{Math.Max(0, version.Build)}");
        // Only an invalid explicit argument can reach this throw.
        if (!ValidVersion(DorvidexVersion))
        {
            throw new ArgumentException("Invalid dorviDex host version.", nameof(dorvidexVersion));
        }

        // Ordinal comparison makes feature names case-sensitive.
        features = (supportedFeatures ?? SupportedFeatures).ToFrozenSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// Accepts three numeric parts plus an optional hyphen prerelease of dot-separated identifiers,
    /// with no '+' metadata. For example, "2.0.0-beta.1" passes and "2.0" fails.
    /// </summary>
    public static bool ValidVersion(string? version) =>
        version is not null && version.Length is > 0 and <= 100 &&
        Regex.IsMatch(version,
            /*lang=regex*/ """\A[0-9]+\.[0-9]+\.[0-9]+(?:-[0-9A-Za-z-]+(?:\.[0-9A-Za-z-]+)*)?\z""");

    public static void ValidateManifest(HudPackageManifest manifest)
    {
        // Format 1 passes only with neither SdkVersion nor Requirements. A format-1 manifest
        // carrying either one falls through and throws, because FormatVersion is not 2.
        if (manifest.FormatVersion == 1 && manifest.SdkVersion is null && manifest.Requirements is null) return;
        // Format 2 requires that the required and optional lists do not overlap, and that the
        // required list names host.compatibility.v1 and the game feature for its API. An
        // ApiVersion of 3 therefore needs "game.v3".
        if (manifest.FormatVersion != 2 || !ValidVersion(manifest.SdkVersion) ||
            manifest.Requirements is not { } requirements ||
            requirements.MinimumDorvidexVersion is not null && !ValidVersion(requirements.MinimumDorvidexVersion) ||
            !ValidFeatures(requirements.RequiredFeatures) || !ValidFeatures(requirements.OptionalFeatures) ||
            requirements.RequiredFeatures.Intersect(requirements.OptionalFeatures, StringComparer.Ordinal).Any() ||
            !requirements.RequiredFeatures.Contains("host.compatibility.v1", StringComparer.Ordinal) ||
            !requirements.RequiredFeatures.Contains("game.v" + manifest.ApiVersion, StringComparer.Ordinal))
            throw new InvalidDataException(UiText.T("Neue HUD-Pakete benötigen Format 2, eine gültige SDK-Version und vollständige Anforderungen."));
    }

    /// <summary>
    /// Allows up to 64 distinct names, each starting with a lowercase letter, with segments joined
    /// by '.' or '-'.
    /// </summary>
    private static bool ValidFeatures(string[] values) => values is { Length: <= 64 } &&
        values.All(v => v is not null && v.Length is > 0 and <= 100 &&
            Regex.IsMatch(v, /*lang=regex*/ """\A[a-z][a-z0-9]*(?:[.-][a-z0-9]+)*\z""")) &&
        values.Distinct(StringComparer.Ordinal).Count() == values.Length;

    public HudCompatibilityResult Evaluate(HudPackageManifest manifest)
    {
        ValidateManifest(manifest);
        var legacy = manifest.FormatVersion == 1;
        var requirements = manifest.Requirements;
        // Legacy manifests have no requirements, so both lists are empty. They are then blocked
        // only by the API check.
        var missing = (requirements?.RequiredFeatures ?? []).Where(f => !features.Contains(f)).ToArray();
        var unavailable = (requirements?.OptionalFeatures ?? []).Where(f => !features.Contains(f)).ToArray();
        string? message = null;
        // Only the first failing check produces a message. Unavailable optional features are
        // reported but never make the result incompatible.
        if (manifest.ApiVersion is not (2 or 3))
            message = UiText.F("Dieses HUD benötigt API {0}. Bitte dorviDex aktualisieren.", manifest.ApiVersion);
        else if (checkMinimumVersion && requirements?.MinimumDorvidexVersion is { } minimum && CompareVersion(DorvidexVersion, minimum) < 0)
            message = UiText.F("Dieses HUD benötigt mindestens dorviDex {0}; installiert ist {1}.", minimum, DorvidexVersion);
        else if (missing.Length != 0)
            message = UiText.F("Dieses HUD benötigt nicht unterstützte Funktionen: {0}. Bitte dorviDex aktualisieren.", string.Join(", ", missing));
        return new HudCompatibilityResult(message is null, legacy, message, missing, unavailable);
    }

    /// <summary>
    /// Returns negative, zero or positive for left below, equal to or above right. Core parts
    /// decide first through HudVersionOrder.Compare.
    /// </summary>
    private static int CompareVersion(string left, string right)
    {
        var l = left.Split('-', 2);
        var r = right.Split('-', 2);
        var core = HudVersionOrder.Compare(l[0], r[0]);
        if (core != 0) return core;
        if (l.Length != r.Length) return l.Length == 1 ? 1 : -1; // release > prerelease
        if (l.Length == 1) return 0;
        // Prerelease identifiers are compared pairwise.
        var leftParts = l[1].Split('.');
        var rightParts = r[1].Split('.');
        for (var i = 0; i < Math.Min(leftParts.Length, rightParts.Length); i++)
        {
            // Numeric identifiers compare as numbers, so "rc.2" sorts before "rc.10". An ordinal
            // string comparison would reverse that. A numeric identifier sorts below a non-numeric
            // one.
            var lNumeric = BigInteger.TryParse(leftParts[i], out var lNumber);
            var rNumeric = BigInteger.TryParse(rightParts[i], out var rNumber);
            var item = lNumeric && rNumeric
                ? lNumber.CompareTo(rNumber)
                : lNumeric != rNumeric ? (lNumeric ? -1 : 1) : StringComparer.Ordinal.Compare(leftParts[i], rightParts[i]);
            if (item != 0) return item;
        }
        // When all shared identifiers match, the longer list ranks higher, so "1.0.0-rc" is below
        // "1.0.0-rc.1".
        return leftParts.Length.CompareTo(rightParts.Length);
    }
}

public sealed record HudOverlayTarget(string Id, string Version, string Route, Uri Address);
public sealed record HudOverlayStatus(bool Available, bool Running, Uri? Address);

/// <summary>Small native-window controller.</summary>
public sealed class HudOverlayOutput
{
    /// <summary>
    /// Both delegates stay null until Bind; a later Bind replaces them.
    /// </summary>
    private Func<Func<HudOverlayTarget>, CancellationToken, Task<HudOverlayTarget>>? open;
    private Func<HudOverlayStatus>? status;
    /// <summary>
    /// InvalidatePending increments this counter, so a value read earlier through RequestGeneration
    /// no longer matches.
    /// </summary>
    private long requestGeneration;
    internal long RequestGeneration => Volatile.Read(ref requestGeneration);
    internal void InvalidatePending() => Interlocked.Increment(ref requestGeneration);
    public void Bind(Func<Func<HudOverlayTarget>, CancellationToken, Task<HudOverlayTarget>> open, Func<HudOverlayStatus> status)
    {
        this.status = status;
        this.open = open;
    }
    /// <summary>
    /// Before Bind, the status reports not available, not running, and no address.
    /// </summary>
    public HudOverlayStatus Status => status?.Invoke() ?? new HudOverlayStatus(false, false, null);
    public Task<HudOverlayTarget> OpenAsync(Func<HudOverlayTarget> resolve, CancellationToken token) =>
        open?.Invoke(resolve, token)
        ?? throw new InvalidDataException(UiText.T("Die native Desktop-Ausgabe ist nicht verbunden."));
}

/// <summary>Host-owned unguessable browser binding.</summary>
public sealed class HudBrowserSession
{
    public string Epoch { get; } = Guid.NewGuid().ToString("N");
    /// <summary>
    /// The secret is 32 random bytes rendered as 64 uppercase hex characters.
    /// </summary>
    public string Secret { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    /// <summary>
    /// Including the port keeps cookies of hosts on different ports apart.
    /// </summary>
    public static string CookieName(HttpContext context)
        => "dorvidex-hud-browser-" + context.Request.Host.Port;
    public bool Accepts(HttpContext context)
    {
        // The mobile remote has a separately scoped phone binding and is authorized
        // independently by the middleware. Its pairing secret must not be equated
        // with the desktop cookie, otherwise a correct PIN can never reach assets.
        if (MobileHudWeb.Scope(context) is not null || MobileObserverMap.Scope(context) is not null) return true;
        // The length check precedes FixedTimeEquals, whose timing depends on length rather than on
        // where the bytes differ. The match is exact, so the case of the hex digits matters.
        var cookie = context.Request.Cookies[CookieName(context)];
        return cookie is not null && cookie.Length == Secret.Length &&
            CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(cookie), Encoding.UTF8.GetBytes(Secret));
    }
}
