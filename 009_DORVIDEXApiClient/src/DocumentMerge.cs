/*
 * Merges two JSON objects against their shared baseline one property at a time, taking each side's
 * change and listing keys both sides changed to different values.
 */
using System.Text.Json.Nodes;

namespace DORVIDEX.ApiClient;

// Feldgenaues Zusammenführen zweier abweichender Dokumentfassungen gegen die
// letzte gemeinsame Basis. Einseitige Änderungen gewinnen; beide Seiten nur
// bei wirklich widersprüchlichen Werten als Konflikt.
public sealed record MergeOutcome(JsonObject Data, IReadOnlyList<string> Conflicts);

public static class DocumentMerge
{
    public static MergeOutcome Merge(JsonObject baseline, JsonObject local, JsonObject remote)
    {
        var merged = new JsonObject();
        var conflicts = new List<string>();
        foreach (var key in baseline.Select(p => p.Key).Concat(local.Select(p => p.Key)).Concat(remote.Select(p => p.Key)).Distinct())
        {
            var localChanged = !Same(baseline, local, key);
            var remoteChanged = !Same(baseline, remote, key);
            // When both sides changed a key to different values, the key is reported as a
            // conflict, but the local value is still the one written below.
            if (localChanged && remoteChanged && !Same(local, remote, key)) conflicts.Add(key);
            var source = localChanged ? local : remote;
            // If the chosen source lacks the key, the key was deleted, so it stays out of the
            // result; the node is cloned because a node can belong to only one parent.
            if (source.ContainsKey(key)) merged[key] = source[key]?.DeepClone();
        }
        return new(merged, conflicts);
    }

    private static bool Same(JsonObject a, JsonObject b, string key) => a.ContainsKey(key) == b.ContainsKey(key) && JsonNode.DeepEquals(a[key], b[key]);
}
