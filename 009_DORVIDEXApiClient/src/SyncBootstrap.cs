/*
 * Builds starting data from defaults that the local side has left unchanged.
 */
using System.Text.Json.Nodes;
using DORVIDEX.Contracts;

namespace DORVIDEX.ApiClient;

public static class SyncBootstrap
{
    /// <summary>
    /// Returns only the default keys whose local value deep-equals the default; local keys that are
    /// not among the defaults are dropped.
    /// </summary>
    public static JsonObject Preferences(JsonObject local, JsonObject defaults)
    {
        var output = new JsonObject();
        foreach (var pair in defaults)
            if (local.ContainsKey(pair.Key) && JsonNode.DeepEquals(local[pair.Key], pair.Value)) output[pair.Key] = pair.Value?.DeepClone();
        return output;
    }

    public static CloudDocument[] Documents(CloudDocument[] baseline, CloudDocument[] local, CloudDocument[] remote, CloudDocument[] defaults, bool firstSync)
    {
        if (!firstSync) return baseline;
        var output = baseline.ToList();
        // On first sync, a default is added when the remote has a document with its key and the
        // local copy still holds the default data.
        foreach (var value in defaults)
            if (remote.Any(d => Key(d) == Key(value)) && local.Any(d => Key(d) == Key(value) && JsonNode.DeepEquals(d.Data, value.Data))) output.Add(value);
        return output.ToArray();
    }

    public static string Key(CloudDocument value) => $"{value.Kind}/{value.Id}";
}
