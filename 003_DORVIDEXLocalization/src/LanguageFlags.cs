/*
 * Maps a language tag to inline SVG markup for a flag icon. ContentSvg lower-cases the tag and
 * prefers an explicit region subtag. Without one, it falls back to a country picked from the
 * primary language. It then returns a built-in flag, the US flag drawn in code, or a globe icon
 * for anything unmapped. Flag wraps shape markup in a 60×40 svg element, while Svg holds two
 * ready-made icons with their own view boxes.
 */
namespace DORVIDEX.Localization;

public static class LanguageFlags
{
    public static string ContentSvg(string language)
    {
        var parts = language.ToLowerInvariant().Split('-');
        // Private-use "x-" and "i-" tags force the globe. Otherwise the first subtag after the
        // language that is two letters or three digits wins, and the search stops at any
        // one-character extension. So "pt-BR" gives "br", "es-419" gives "419" and then the globe,
        // and "de-x-ch" gives no region.
        var explicitCode = parts[0] is "x" or "i"
            ? "unknown"
            : parts.Skip(1).TakeWhile(part => part.Length > 1).FirstOrDefault(part =>
                (part.Length == 2 && part.All(char.IsAsciiLetter))
                || (part.Length == 3 && part.All(char.IsAsciiDigit)));
        // This mapping is used only when no region was found, so "en" alone maps to "gb". A region
        // always beats the language: "en-CA" yields "ca" and therefore the globe.
        var country = explicitCode ?? parts[0] switch
        {
            "de" => "de",
            "en" => "gb",
            "fr" => "fr",
            "es" => "es",
            "it" => "it",
            "nl" => "nl",
            "pl" => "pl",
            "pt" => "pt",
            _ => null,
        };
        // Any country without a case, including every numeric region, falls through to the globe.
        return country switch
        {
            "de" => Svg("de"),
            "gb" => Svg("en"),
            "fr" => Flag("<path fill='#fff' d='M0 0h60v40H0z'/><path fill='#002395' d='M0 0h20v40H0z'/><path fill='#ed2939' d='M40 0h20v40H40z'/>"),
            "it" => Flag("<path fill='#fff' d='M0 0h60v40H0z'/><path fill='#009246' d='M0 0h20v40H0z'/><path fill='#ce2b37' d='M40 0h20v40H40z'/>"),
            "nl" => Flag("<path fill='#21468b' d='M0 0h60v40H0z'/><path fill='#fff' d='M0 13.333h60v13.334H0z'/><path fill='#ae1c28' d='M0 0h60v13.333H0z'/>"),
            "pl" => Flag("<path fill='#fff' d='M0 0h60v40H0z'/><path fill='#dc143c' d='M0 20h60v20H0z'/>"),
            "es" => Flag("<path fill='#aa151b' d='M0 0h60v40H0z'/><path fill='#f1bf00' d='M0 10h60v20H0z'/><path fill='#aa151b' d='M15 16h6v9h-6z'/><path fill='#f1bf00' d='M16 17h4v3h-4z'/>"),
            "pt" => Flag("<path fill='#f00' d='M0 0h60v40H0z'/><path fill='#060' d='M0 0h24v40H0z'/><circle cx='24' cy='20' r='8' fill='none' stroke='#ff0' stroke-width='2'/><path fill='#fff' stroke='#c00' stroke-width='2' d='M20 15h8v9l-4 3-4-3z'/>"),
            "br" => Flag("<path fill='#009b3a' d='M0 0h60v40H0z'/><path fill='#fedf00' d='m30 5 25 15-25 15L5 20z'/><circle cx='30' cy='20' r='9' fill='#002776'/><path d='M21 17q10-1 17 6' fill='none' stroke='#fff' stroke-width='2'/>"),
            "us" => UnitedStates(),
            "at" => Flag("<path fill='#ed2939' d='M0 0h60v40H0z'/><path fill='#fff' d='M0 13.333h60v13.334H0z'/>"),
            "jp" => Flag("<path fill='#fff' d='M0 0h60v40H0z'/><circle fill='#bc002d' cx='30' cy='20' r='12'/>"),
            _ => "<svg class=\"language-flag language-globe\" viewBox=\"0 0 24 24\" fill=\"none\" stroke=\"currentColor\" stroke-width=\"1.6\" aria-hidden=\"true\" focusable=\"false\"><circle cx=\"12\" cy=\"12\" r=\"9\"/><path d=\"M3 12h18M12 3a17 17 0 0 1 0 18 17 17 0 0 1 0-18Z\"/></svg>",
        };
    }

    private static string Flag(string shapes)
        => "<svg class=\"language-flag\" viewBox=\"0 0 60 40\" aria-hidden=\"true\" focusable=\"false\">" + shapes + "</svg>";

    /// <summary>
    /// Draws seven red bands for i = 0, 2, …, 12 at y = i·40/13, each 40/13 ≈ 3.077 high, then the
    /// blue canton. On top go nine rows of dots alternating 6 and 5 per row, 50 in all, with odd
    /// rows shifted by half the 4.15 column spacing.
    /// </summary>
    private static string UnitedStates()
    {
        var shapes = "<path fill='#fff' d='M0 0h60v40H0z'/>";
        for (var i = 0; i < 13; i += 2)
            shapes += FormattableString.Invariant($"<path fill='#b31942' d='M0 {i * 40d / 13}h60v3.077H0z'/>");
        shapes += "<path fill='#0a3161' d='M0 0h25v21.54H0z'/>";
        for (var row = 0; row < 9; row++)
            for (var column = 0; column < (row % 2 == 0 ? 6 : 5); column++)
            {
                var x = 2.1 + column * 4.15 + (row % 2 == 0 ? 0 : 2.075);
                var y = 2.1 + row * 2.17;
                shapes += FormattableString.Invariant($"<circle fill='#fff' cx='{x}' cy='{y}' r='.65'/>");
            }

        return Flag(shapes);
    }

    /// <summary>
    /// Throws for anything but "de" and "en". The "en" icon uses a 60×30 view box, unlike the
    /// others.
    /// </summary>
    public static string Svg(string language)
        => language switch
        {
            "de" => """<svg class="language-flag" viewBox="0 0 60 40" aria-hidden="true" focusable="false"><path fill="#151515" d="M0 0h60v14H0z"/><path fill="#d00" d="M0 13.333h60v13.334H0z"/><path fill="#ffce00" d="M0 26.666h60V40H0z"/></svg>""",
            "en" => """<svg class="language-flag" viewBox="0 0 60 30" aria-hidden="true" focusable="false"><path fill="#012169" d="M0 0h60v30H0z"/><path stroke="#fff" stroke-width="6" d="m0 0 60 30M60 0 0 30"/><path stroke="#c8102e" stroke-width="2" d="m0 0 60 30M60 0 0 30"/><path fill="#fff" d="M25 0h10v30H25zM0 10h60v10H0z"/><path fill="#c8102e" d="M27 0h6v30h-6zM0 12h60v6H0z"/></svg>""",
            _ => throw new ArgumentOutOfRangeException(nameof(language)),
        };
}
