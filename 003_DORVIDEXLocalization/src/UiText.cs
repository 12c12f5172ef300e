/*
 * Translates German source strings into English through an embedded JSON map whose keys are the
 * German texts. The active language is a per-async-flow override set by Use. Without one, it is
 * the desktop language once SetDesktopLanguage has run, and otherwise "en" or "de" from the
 * current UI culture. T, F and M all read Language at call time, and Changed tells listeners such
 * as LocalizedRoot to re-render.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Net;

namespace DORVIDEX.Localization;

/// <summary>Language-only translation; exact markup/logs/protocol identifiers remain untouched.</summary>
public static class UiText
{
    /// <summary>German source text of an update status that was never checked.</summary>
    public const string NOT_CHECKED = "Noch nicht geprüft";

    private static readonly IReadOnlyDictionary<string, string> English =
        JsonSerializer.Deserialize<Dictionary<string, string>>(
            typeof(UiText).Assembly.GetManifestResourceStream($"{typeof(UiText).Namespace}.en.json")!)!;

    private static readonly AsyncLocal<string?> RequestLanguage = new();
    /// <summary>
    /// Volatile because SetDesktopLanguage writes these and other threads read them without a lock.
    /// </summary>
    private static volatile string desktopLanguage = "de";
    private static volatile bool desktopMode;

    public static event Action? Changed;

    public static string Language => RequestLanguage.Value ?? AppLanguage;

    private static string AppLanguage => desktopMode ? desktopLanguage : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "en" ? "en" : "de";

    public static bool Supported(string language) => language is "de" or "en";

    public static CultureInfo Culture => CultureInfo.GetCultureInfo(Language == "en" ? "en-GB" : "de-DE");

    public static void SetDesktopLanguage(string language)
    {
        if (!Supported(language))
            throw new ArgumentException("Unsupported language.", nameof(language));
        // Changed fires only when the effective language actually changes. The first call still
        // switches to desktop mode even when the language stays the same.
        var previous = AppLanguage;
        desktopLanguage = language;
        desktopMode = true;
        if (previous == language)
            return;
        Changed?.Invoke();
    }

    public static IDisposable Use(string language)
    {
        if (!Supported(language))
            throw new ArgumentException("Unsupported language.", nameof(language));
        // Restoring the previous value lets scopes nest: disposing an inner scope returns to the
        // outer scope's language.
        var previous = RequestLanguage.Value;
        RequestLanguage.Value = language;
        return new Scope(() => RequestLanguage.Value = previous);
    }

    /// <summary>
    /// Missing keys fall back to the German source text.
    /// </summary>
    public static string T(string source)
        => Language == "en" && English.TryGetValue(source, out var translated) ? translated : source;

    /// <summary>
    /// Formats with en-GB or de-DE so numbers and dates match the language of the text.
    /// </summary>
    public static string F(string source, params object?[] arguments)
        => string.Format(Culture, T(source), arguments);

    /// <summary>
    /// Translates each text run that starts the markup or follows a '&gt;', keeping tags and
    /// surrounding whitespace. For "&lt;b&gt; X &lt;/b&gt;", the run " X " is trimmed, HTML-decoded
    /// and looked up, and the translation is re-encoded between the original spaces. Runs without a
    /// matching key stay unchanged.
    /// </summary>
    public static string M(string markup)
        => Language != "de"
            ? Regex.Replace(markup, "(^|>)([^<]+)", match =>
            {
                var text = match.Groups[2].Value;
                var trimmed = text.Trim();
                var decoded = WebUtility.HtmlDecode(trimmed);
                return English.TryGetValue(decoded, out var translated)
                    ? match.Groups[1].Value + text[..text.IndexOf(trimmed, StringComparison.Ordinal)] + WebUtility.HtmlEncode(translated) + text[(text.IndexOf(trimmed, StringComparison.Ordinal) + trimmed.Length)..]
                    : match.Value;
            })
            : markup;

    private sealed class Scope(Action dispose) : IDisposable
    {
        public void Dispose() => dispose();
    }
}
