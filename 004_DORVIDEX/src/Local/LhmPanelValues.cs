/*
 * Builds the panel values sent to an LHM HUD from the stored panel state. It copies every value,
 * then walks the schema and replaces image paths with base64 file contents. Player, team and match
 * IDs become full profiles from the cast library. Fields missing from the state are left out.
 */
using System.Text.Json;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Local;

public static class LhmPanelValues
{
    public static Dictionary<string, Dictionary<string, JsonElement>> Project(HudPanelState state, HudPanelSection[] schema, CastLibraryStore library)
    {
        // Elements are cloned and the dictionaries rebuilt, so the replacements below never change
        // the state itself.
        var values = state.Values.ToDictionary(s => s.Key, s => s.Value.ToDictionary(f => f.Key, f => f.Value.Clone()));
        var cast = library.Load();
        // Only "/cast-media/" paths are resolved, minus their 12-character prefix. An unresolved
        // image, or one over 4 MiB, becomes an empty string.
        string Processed(string path) => string.IsNullOrEmpty(path) ? "" : path.StartsWith("/cast-media/", StringComparison.Ordinal) && library.ResolveImage(path[12..]) is { } image && new FileInfo(image).Length <= 4_194_304 ? Convert.ToBase64String(File.ReadAllBytes(image)) : "";
        foreach (var section in schema) foreach (var input in section.Inputs) if (values.TryGetValue(section.Name, out var group) && group.TryGetValue(input.Name, out var value))
        {
            if (input.Type == HudPanelFieldType.Image) group[input.Name] = JsonSerializer.SerializeToElement(Processed(value.GetString()));
            if (input.Type == HudPanelFieldType.Images) group[input.Name] = JsonSerializer.SerializeToElement(value.EnumerateArray().Select(v => Processed(v.GetString())).ToArray());
            // An unknown SteamId gives {"player": null}, not a missing field.
            if (input.Type == HudPanelFieldType.Player) group[input.Name] = JsonSerializer.SerializeToElement(new { player = cast.Players.FirstOrDefault(p => p.SteamId == value.GetString()) is { } p ? LhmProjection.PlayerProfile(p) : null });
            if (input.Type == HudPanelFieldType.Team) group[input.Name] = JsonSerializer.SerializeToElement(new { team = cast.Teams.FirstOrDefault(t => t.Id == value.GetString()) is { } t ? LhmProjection.TeamProfile(t) : null });
            if (input.Type == HudPanelFieldType.Match) group[input.Name] = JsonSerializer.SerializeToElement(new { match = cast.Matches.FirstOrDefault(m => m.Id == value.GetString()) is { } m ? LhmProjection.StoredMatch(m, cast) : null });
        }
        return values;
    }
}
