/*
 * Translates German source text to English using an embedded JSON dictionary. The language comes
 * from a per-async-flow override when one is set, otherwise from the desktop setting or the UI
 * culture. T returns plain strings, F formats them with the matching culture, and M translates the
 * text runs between tags in HTML. Changed fires only when SetDesktopLanguage alters the effective
 * app language.
 */
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DORVIDEX.Localization;

/// <summary>Language-only translation; exact markup/logs/protocol identifiers remain untouched.</summary>
public static class UiText
{
    private static readonly IReadOnlyDictionary<string, string> English = JsonSerializer.Deserialize<Dictionary<string, string>>(
        typeof(UiText).Assembly.GetManifestResourceStream("DORVIDEX.Localization.en.json")!)!;
    /// <summary>
    /// The value flows with async calls, so a Use scope affects only code in that logical flow.
    /// </summary>
    private static readonly AsyncLocal<string?> RequestLanguage = new();
    private static volatile string desktopLanguage = "de";
    private static volatile bool desktopMode;

    public static string Language => RequestLanguage.Value ?? AppLanguage;
    /// <summary>
    /// Until desktop mode is switched on, only an "en" UI culture gives English; every other
    /// culture gives German.
    /// </summary>
    private static string AppLanguage => desktopMode ? desktopLanguage :
        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "en" ? "en" : "de";
    public static bool Supported(string language) => language is "de" or "en";
    public static CultureInfo Culture => CultureInfo.GetCultureInfo(Language == "en" ? "en-GB" : "de-DE");
    public static event Action? Changed;

    public static void SetDesktopLanguage(string language)
    {
        if (!Supported(language)) throw new ArgumentException("Unsupported language.", nameof(language));
        string previous = AppLanguage;
        desktopLanguage = language;
        desktopMode = true;
        // Desktop mode is switched on even when the language is unchanged, so the first call with
        // the language already in effect stops culture detection without raising Changed.
        if (previous == language) return;
        Changed?.Invoke();
    }

    public static IDisposable Use(string language)
    {
        if (!Supported(language)) throw new ArgumentException("Unsupported language.", nameof(language));
        string? previous = RequestLanguage.Value; RequestLanguage.Value = language;
        // Dispose restores the value seen on entry, so nested scopes unwind correctly when they
        // are disposed innermost first.
        return new Scope(() => RequestLanguage.Value = previous);
    }

    /// <summary>
    /// A missing key falls back to the German source text.
    /// </summary>
    public static string T(string source) =>
        Language == "en" && English.TryGetValue(source, out string? translated) ? translated : source;

    public static string F(string source, params object?[] arguments) =>
        string.Format(Culture, T(source), arguments);

    public static string M(string markup)
    {
        if (Language == "de") return markup;
        // Each match is a text run at the start or after '>', up to the next '<'. Tags and their
        // attribute values are never changed.
        return Regex.Replace(markup, @"(^|>)([^<]+)", match =>
        {
            string raw = match.Groups[2].Value, trimmed = raw.Trim();
            string text = WebUtility.HtmlDecode(trimmed);
            if (!English.TryGetValue(text, out string? translated)) return match.Value;
            // Keeps the whitespace around the run: for raw "  Hallo ", the trimmed text starts at
            // offset 2, so both leading spaces and the trailing space survive.
            int offset = raw.IndexOf(trimmed, StringComparison.Ordinal);
            return match.Groups[1].Value + raw[..offset] + WebUtility.HtmlEncode(translated) +
                raw[(offset + trimmed.Length)..];
        });
    }

    private sealed class Scope(Action dispose) : IDisposable { public void Dispose() => dispose(); }
}
