using System.Text.RegularExpressions;

namespace DORVIDEX.Local;

/// <summary>Merges independently-created equivalents of dorviDex Standard without rewriting selected files.</summary>
public static partial class StandardStartupConfigs
{
    /// <summary>
    /// A name counts as standard when it is "dorviDex Standard" with zero or more " (n)" suffixes, so
    /// import-renamed copies such as "dorviDex Standard (2)" still match.
    /// </summary>
    [GeneratedRegex(@"\AdorviDex Standard(?: \([0-9]+\))*\z", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex StandardName();

    // Matches only the value Local writes. Other custom tokens, including same-value flags, remain relevant.
    [GeneratedRegex(@"\Acl_trueview_show_status[ \t]+(?:""0""|0)\z", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex TrueViewZero();
    /// <summary>
    /// The built-in id is always standard, even after the user renames it.
    /// </summary>
    private static bool IsStandard(StartupConfig config) => config.Id == StartupConfigStore.DefaultId || StandardName().IsMatch(config.Name);

    /// <summary>
    /// The BOM is stripped and line endings are unified before lines are compared, so CRLF and LF
    /// copies produce the same signature.
    /// </summary>
    private static IEnumerable<string> Lines(string content) => content.TrimStart('\uFEFF').ReplaceLineEndings("\n").Split('\n').Select(line => line.Trim());
    /// <summary>
    /// Blank lines and "//" comments are ignored. A single "cl_trueview_show_status 0" line is
    /// removed and recorded as a flag, so a copy with the upgrade line and a copy without it
    /// compare equal.
    /// </summary>
    private static (bool TrueViewZero, string Normalized) Signature(StartupConfig config)
    {
        var lines = Lines(StartupConfigUpgrade.AddTrueViewIfMissing(config.Content)).Where(line => line.Length > 0 && !line.StartsWith("//", StringComparison.Ordinal)).ToList();
        var tokens = lines.Where(line => line.Contains("cl_trueview_show_status", StringComparison.OrdinalIgnoreCase)).ToArray();
        // This applies only when exactly one trueview line exists. Two such lines, or any other
        // value, stay part of the normalized text.
        var zero = tokens.Length is 1 && TrueViewZero().IsMatch(tokens[0]);
        if (zero) lines.Remove(tokens[0]);
        return (zero, string.Join('\n', lines));
    }
    /// <summary>
    /// The built-in id wins, and other ids follow in ordinal order, so the same group always picks
    /// the same survivor.
    /// </summary>
    private static IOrderedEnumerable<StartupConfig> Preferred(IEnumerable<StartupConfig> configs) => configs.OrderByDescending(c => c.Id == StartupConfigStore.DefaultId).ThenBy(c => c.Id, StringComparer.Ordinal);

    /// <summary>Returns the preferred equivalent standard config; custom configs are intentionally unaffected.</summary>
    public static StartupConfig? Equivalent(StartupConfig candidate, IEnumerable<StartupConfig> existing)
    {
        // Custom configs never merge, even when their content is identical.
        if (!IsStandard(candidate)) return null;
        var signature = Signature(candidate);
        return Preferred(existing.Where(IsStandard)).FirstOrDefault(c => Signature(c) == signature);
    }

    /// <summary>Retains only the preferred standard artifact; comments from merged duplicates are appended once. Custom configs are not rewritten.</summary>
    public static (StartupConfig[] Configs, Dictionary<string, string> Aliases) Consolidate(StartupConfig[] configs)
    {
        var aliases = new Dictionary<string, string>(StringComparer.Ordinal);
        var retained = new Dictionary<string, StartupConfig>(StringComparer.Ordinal);
        foreach (var group in configs.Where(IsStandard).GroupBy(Signature))
        {
            // Singleton groups are left exactly as stored, so their text is never rewritten.
            if (group.Count() < 2) continue;
            var ordered = Preferred(group).ToArray();
            var first = ordered[0];
            var content = first.Content;
            var comments = Lines(content).Where(line => line.StartsWith("//", StringComparison.Ordinal)).ToHashSet(StringComparer.Ordinal);
            var appended = new List<string>();
            foreach (var duplicate in ordered.Skip(1))
            {
                // Each duplicate id maps to the survivor, and callers use this to move a selection
                // that pointed at a removed copy.
                aliases.Add(duplicate.Id, first.Id);
                // The trueview line is re-added only when a merged duplicate stated it explicitly.
                // AddTrueViewIfMissing leaves the text unchanged if the survivor already mentions
                // the setting.
                if (group.Key.TrueViewZero && Lines(duplicate.Content).Any(TrueViewZero().IsMatch)) content = StartupConfigUpgrade.AddTrueViewIfMissing(content);
                // Only comments missing from the survivor are added, each once, in duplicate
                // order.
                foreach (var line in Lines(duplicate.Content).Where(line => line.StartsWith("//", StringComparison.Ordinal))) if (comments.Add(line)) appended.Add(line);
            }
            if (appended.Count > 0)
            {
                // Appended lines reuse the survivor's line ending, with "\r\n" taking priority
                // over a lone "\r".
                var newline = content.Contains("\r\n", StringComparison.Ordinal) ? "\r\n" : content.Contains('\r') ? "\r" : "\n";
                if (content.Length > 0 && !content.EndsWith('\n') && !content.EndsWith('\r')) content += newline;
                content += string.Join(newline, appended) + newline;
            }
            retained.Add(first.Id, first with { Content = content });
        }
        // With nothing merged, the input array is returned unchanged. Otherwise duplicates are
        // removed and survivors are replaced in their original positions.
        return aliases.Count == 0 ? (configs, aliases) : (configs.Where(c => !aliases.ContainsKey(c.Id)).Select(c => retained.GetValueOrDefault(c.Id, c)).ToArray(), aliases);
    }
}
