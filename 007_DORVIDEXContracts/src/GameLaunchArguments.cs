/*
 * Parse splits a launch-option string into separate arguments using Windows command-line rules. It
 * rejects input that is too long, contains control characters or semicolons, leaves a quote open,
 * or uses a name from the reserved set or reserved prefixes. Format runs Parse and then rejoins
 * the arguments with spaces, re-quoting each one through Quote. The only shared state is the
 * read-only name set.
 */
using System.IO;
using System.Text;

namespace DORVIDEX.Contracts;

/// <summary>
/// Zerlegt <c>LaunchOptions</c> wie eine Windows-Anwendung.  Der Installer übergibt danach
/// jedes Argument einzeln, damit Leerzeichen, Anführungszeichen, <c>%VAR%</c> oder <c>$()</c>
/// weder im Verwaltungsprozess noch in einer Kommandozeile expandiert werden.
/// </summary>
public static class GameLaunchArguments
{
    public const int MaximumLength = 4096;
    /// <summary>
    /// Matching ignores case. Because a name ends at the first '=', space or tab, forms such as
    /// "-game=x" and a quoted "+exec cfg" are caught as well.
    /// </summary>
    private static readonly HashSet<string> Managed = new(StringComparer.OrdinalIgnoreCase)
    {"-secure", "-insecure", "-steam", "-nosteam", "-autoconfig", "-safe", "-game", "-gamedir",
     "-basedir", "-console", "-noconsole", "-windowed", "-window", "-sw", "-startwindowed",
     "-fullscreen", "-full", "-noborder", "-border", "+exec", "+execifexists", "+sv_lan", "+alias"};

    public static IReadOnlyList<string> Parse(string value)
    {
        // Validation runs before any parsing; an empty string passes and yields an empty list.
        if (value == null || value.Length > MaximumLength || value.Any(c => char.IsControl(c) || c == ';'))
            throw new InvalidDataException("Eigene Startparameter dürfen höchstens 4.096 Zeichen und keine Zeilenumbrüche, Steuerzeichen oder Semikolons enthalten.");
        var result = new List<string>();
        var argument = new StringBuilder();
        // started records that a token has begun even when it has no characters yet, so a bare ""
        // produces an empty argument.
        bool quoted = false, started = false;
        for (int i = 0; i < value.Length; i++)
        {
            char c = value[i];
            if (c == '\\')
            {
                int start = i;
                while (i < value.Length && value[i] == '\\') i++;
                int slashes = i - start;
                // Only a run of backslashes followed by a quote is halved: three then a quote give
                // one backslash and a literal quote, four give two and toggle quoting. Otherwise
                // the run stays literal and i steps back one, because the for loop advances again.
                if (i < value.Length && value[i] == '"')
                {
                    // CommandLineToArgvW: 2n Backslashes + Quote = n Backslashes und Quote-Umschaltung, 2n+1 = n Backslashes + wörtliches Quote.
                    argument.Append('\\', slashes / 2);
                    if (slashes % 2 == 1) argument.Append('"');
                    else quoted = !quoted;
                }
                else { argument.Append('\\', slashes); i--; }
                started = true;
            }
            else if (c == '"') { quoted = !quoted; started = true; }
            else if (char.IsWhiteSpace(c) && !quoted)
            {
                if (started) { result.Add(argument.ToString()); argument.Clear(); started = false; }
            }
            else { argument.Append(c); started = true; }
        }
        // An open quote can only be detected after the whole input is scanned.
        if (quoted) throw new InvalidDataException("In den eigenen Startparametern fehlt ein schließendes Anführungszeichen.");
        if (started) result.Add(argument.ToString());
        foreach (var arg in result)
        {
            int split = arg.IndexOfAny(new[] { '=', ' ', '\t' });
            var name = split < 0 ? arg : arg[..split];
            if (Managed.Contains(name) || name.StartsWith("+mirv_", StringComparison.OrdinalIgnoreCase) ||
                name.StartsWith("+gamestate_integration", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Der Startparameter {name} wird von dorviDex verwaltet. Verwende Anzeigemodus, Konsole und Startconfig; HLAE, GSI und der Start ohne VAC bleiben durch dorviDex eingerichtet.");
        }
        return result.AsReadOnly();
    }

    /// <summary>Formatiert validierte Argumente mit den Windows-Quoting-Regeln.</summary>
    public static string Format(string value) => string.Join(' ', Parse(value).Select(Quote));

    private static string Quote(string argument)
    {
        // Quote returns a non-empty argument without whitespace or quotes unchanged; an empty
        // argument becomes "".
        if (argument.Length > 0 && !argument.Any(character => char.IsWhiteSpace(character) || character == '"'))
            return argument;
        var result = new StringBuilder("\"");
        int backslashes = 0;
        foreach (var character in argument)
        {
            if (character == '\\') backslashes++;
            else if (character == '"') { result.Append('\\', backslashes * 2 + 1); result.Append('"'); backslashes = 0; }
            else { result.Append('\\', backslashes); result.Append(character); backslashes = 0; }
        }
        result.Append('\\', backslashes * 2);
        result.Append('"');
        return result.ToString();
    }
}
