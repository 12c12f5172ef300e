/*
 * Checks that release notes hold exactly one "## Deutsch" section followed by one "## English"
 * section, both nonempty, and splits them into the two texts. Require throws when that check
 * fails, and Select returns the section for a language, or the raw notes when they cannot be
 * split.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
namespace DORVIDEX.Contracts;
public static class BilingualReleaseNotes
{
    public static bool TryRead(string? notes, out string german, out string english)
    { german = english = ""; if (string.IsNullOrWhiteSpace(notes) || notes.Length > 8000 || notes.Any(c => char.IsControl(c) && c is not '\t' and not '\n' and not '\r')) return false; var text = notes.Replace("\r\n", "\n"); var headings = Regex.Matches(text, @"(?m)^## (Deutsch|English)[\t ]*$");
        if (headings.Count != 2 || headings[0].Groups[1].Value != "Deutsch" || headings[1].Groups[1].Value != "English") return false;
        var deutschStart = headings[0].Index + headings[0].Length;
        german = text[deutschStart..headings[1].Index].Trim('\n', '\r'); english = text[(headings[1].Index + headings[1].Length)..].Trim('\n', '\r');
        return !string.IsNullOrWhiteSpace(german) && !string.IsNullOrWhiteSpace(english); }
    public static void Require(string? notes)
    { if (!TryRead(notes, out _, out _)) throw new InvalidDataException("Release notes require nonempty ## Deutsch and ## English sections, in that order, within 8000 characters."); }
    /// <summary>
    /// A language starting with "en", such as "en-GB", gets English; null or any other value gets
    /// German.
    /// </summary>
    public static string? Select(string? notes, string? language)
    { if (!TryRead(notes, out var german, out var english)) return notes; return language?.StartsWith("en", System.StringComparison.OrdinalIgnoreCase) == true ? english : german; }
}
