/*
 * Stores a per-user interface language as JSON. Reads and writes go through SettingsFileStore,
 * which locks each path in sorted order and replaces files through a temp file, so a reader
 * holding the same lock in this process sees no half-written file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using DORVIDEX.Localization;

namespace DORVIDEX.Local;
public sealed record InterfacePreferences(string Language = "de", bool Explicit = false)
{
    /// <summary>
    /// A null user maps to one shared file; any other id is hashed to 64 lowercase hex characters,
    /// so it always forms a plain folder name.
    /// </summary>
    public static string FileName(string root, string userId) =>
        userId is null
            ? Path.Combine(root, "interface.json")
            : Path.Combine(root, "user-preferences", Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
                    Encoding.UTF8.GetBytes(userId))).ToLowerInvariant(),
                "interface.json");

    public static InterfacePreferences Load(string root, string userId)
    {
        var file = FileName(root, userId);
        return SettingsFileStore.InFiles([file], () =>
        {
            // A missing file yields the defaults, language "de" and Explicit false; an unsupported
            // stored language throws instead of falling back.
            if (!File.Exists(file))
                return new();
            var value = JsonSerializer.Deserialize<InterfacePreferences>(File.ReadAllText(file)) ?? new();
            if (!UiText.Supported(value.Language))
                throw new InvalidDataException(UiText.T("Nicht unterstützte Oberflächensprache."));
            return value;
        });
    }

    public void Save(string root, string userId)
    {
        if (!UiText.Supported(Language))
            throw new InvalidDataException(UiText.T("Nicht unterstützte Oberflächensprache."));
        SettingsFileStore.Write(FileName(root, userId), JsonSerializer.Serialize(this));
    }
}

public static class SettingsFileStore
{
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, object> Gates = new(StringComparer.OrdinalIgnoreCase);

    public static T InFiles<T>(IEnumerable<string> paths, Func<T> action)
    {
        // Full paths are deduplicated and sorted case-insensitively so overlapping callers take
        // their shared locks in one order.
        var gates = paths.Select(Path.GetFullPath).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase)
            .Select(path => Gates.GetOrAdd(path, _ => new object())).ToArray();
        return Enter(0);

        // Each recursion level holds one lock, so action runs with all of them held and they
        // release in reverse order.
        T Enter(int index)
        {
            if (index == gates.Length)
                return action();
            lock (gates[index])
                return Enter(index + 1);
        }
    }

    public static void Write(string path, string content) => InFiles([path], () =>
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, content);
            File.Move(temp, path, true);
        }
        finally
        {
            if (File.Exists(temp))
                File.Delete(temp);
        }
        return true;
    });
}
