using DORVIDEX.Contracts;

namespace DORVIDEX.ApiClient;

// Aufteilung der Datensynchronisation: Bibliotheksdateien und einzelne
// Einstellungsdateien (startupConfig/panelTemplate) konfliktieren getrennt
// voneinander — so sperrt ein Konflikt in einer Partition NIE die andere.

public static class SyncPartitions
{
    // Partitionsgruppenname: "library" (alle Bibliotheksdateien), sonst der volle
    // Schlüssel (einzeln angehaltene Einstellungsdatei).
    private static string Group(string key) => key.StartsWith("startupConfig/", StringComparison.Ordinal) || key.StartsWith("panelTemplate/", StringComparison.Ordinal) ? key : "library";

    // Angehaltene Dateischlüssel: alle Dokumente der Partitionen, aus denen mind.
    // ein Konflikteintrag stammt (Eintragform "library" · "startupConfig/<id>" ·
    // "panelTemplate/<name>").
    public static HashSet<string> Blocked(IEnumerable<string> conflicts, IEnumerable<CloudDocument> documents)
    {
        // Every conflict entry without one of the two prefixes, including "library", maps to the
        // shared "library" group. No conflicts give an empty set.
        var groups = conflicts.Select(Group).ToHashSet();
        return documents.Select(SyncBootstrap.Key).Where(key => groups.Contains(Group(key))).ToHashSet();
    }

    // Neue Basis: die bisherige Fassung der angehaltenen Dateien plus die
    // aktuelle Fassung aller freigegebenen Dateien.
    public static CloudDocument[] Baseline(IEnumerable<CloudDocument> previous, IEnumerable<CloudDocument> remote, HashSet<string> blocked) =>
        previous.Where(d => blocked.Contains(SyncBootstrap.Key(d))).Concat(remote.Where(d => !blocked.Contains(SyncBootstrap.Key(d)))).ToArray();
}
