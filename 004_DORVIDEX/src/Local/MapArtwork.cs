/*
 * Picks a map image: the stored image if the preview callback yields one, otherwise bundled
 * artwork when the game name is listed. CastImagePreview reads /cast-media/ images through the
 * store and turns them into base64 data URIs, keeping a cache of at most 32 entries.
 */
using DORVIDEX.Live.Contracts;
namespace DORVIDEX.Local;
/// <summary>Selects the stored map image, falling back to bundled artwork for known official map names.</summary>
public static class MapArtwork
{
    static readonly HashSet<string> Known = new(StringComparer.Ordinal) { "de_ancient", "de_anubis", "de_cache", "de_cbble", "de_dust2", "de_inferno", "de_mirage", "de_nuke", "de_overpass", "de_train", "de_vertigo", "cs_italy", "cs_office" };
    /// <summary>
    /// background selects Background with a png fallback, otherwise Logo with an svg fallback; for
    /// example GameName " DE_Mirage " with no stored background gives "map-art/de_mirage.png".
    /// </summary>
    public static string? Source(CastMap map, bool background, Func<string, string?> preview)
    {
        var stored = preview(background ? map.Background : map.Logo);
        if (stored is not null) return stored;
        var key = Key(map.GameName);
        return key is null ? null : "map-art/" + key + "." + (background ? "png" : "svg");
    }
    /// <summary>
    /// Trims the name and lower-cases it invariantly before an ordinal lookup; a null or unlisted
    /// name gives null.
    /// </summary>
    public static string? Key(string? gameName) => gameName?.Trim().ToLowerInvariant() is { } k && Known.Contains(k) ? k : null;
}
/// <summary>Inlines imported cast images as data URIs, keeping a small cache.</summary>
public sealed class CastImagePreview
{
    /// <summary>
    /// Keyed by the full URL.
    /// </summary>
    readonly Dictionary<string, string> cache = new();
    public string? Read(CastLibraryStore store, string? url)
    {
        // Only /cast-media/ URLs are read; anything else returns null.
        if (url is null || !url.StartsWith("/cast-media/", StringComparison.Ordinal)) return null;
        if (cache.TryGetValue(url, out var cached)) return cached;
        var path = store.ResolveImage(url["/cast-media/".Length..]);
        if (path is null) return null;
        // Once 32 entries are cached the whole cache is cleared before the new entry is added; a
        // failed read returns null and is not cached.
        try { var value = "data:" + CastLibraryStore.ImageContentType(path) + ";base64," + Convert.ToBase64String(File.ReadAllBytes(path)); if (cache.Count >= 32) cache.Clear(); return cache[url] = value; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }
}
