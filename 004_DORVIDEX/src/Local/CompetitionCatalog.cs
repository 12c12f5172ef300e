/*
 * Resolves and checks the tree of competitions, seasons and nested sections held in a CastLibrary,
 * and turns a match's assignment into labels, filters and a ManagedCompetition. Path walks
 * ParentId links from a section up to its root and underlies SectionPath, Summary, InSection, the
 * filter labels and Resolve, so a cycle or a missing section surfaces as InvalidDataException
 * wherever a path is built. Validate checks ids, names, media paths and ownership between
 * competition, season and section, then runs ValidateAssignment on each match. Labels and messages
 * start as German source strings passed through UiText.T.
 */
using DORVIDEX.Live.Contracts;
using DORVIDEX.Localization;
namespace DORVIDEX.Local;

/// <summary>Pure competition path/assignment rules for the Cast UI.</summary>
public static class CompetitionCatalog
{
    /// <summary>
    /// Returns the untranslated source string for a kind; Unknown and any undefined numeric value
    /// fall through to the last, generic label.
    /// </summary>
    private static string SourceLabel(CompetitionSectionKind kind) => kind switch
    {
        CompetitionSectionKind.Region => "Region",
        CompetitionSectionKind.Division => "Spielklasse / Division",
        CompetitionSectionKind.Phase => "Phase",
        CompetitionSectionKind.Group => "Gruppe",
        CompetitionSectionKind.Round => "Runde",
        _ => "Sonstiger Bereich",
    };
    /// <summary>
    /// Translation happens only here, so SourceLabel stays a stable set of keys that FilterLabel
    /// can also match against.
    /// </summary>
    public static string Label(CompetitionSectionKind kind) => UiText.T(SourceLabel(kind));
    public static string FilterLabel(string key)
    {
        // Only a known prefix followed by ": " is translated, and the user-entered rest is kept
        // verbatim; for example "Wettbewerb: Cup" becomes UiText.T("Wettbewerb") + ": Cup". A key
        // with no known prefix is translated whole.
        foreach (var value in System.Enum.GetValues<CompetitionSectionKind>().Select(SourceLabel).Append("Wettbewerb").Append("Season").Distinct())
            if (key.StartsWith(value + ": ", System.StringComparison.Ordinal)) return UiText.T(value) + key[value.Length..];
        return UiText.T(key);
    }
    /// <summary>
    /// Returns the sections from root down to the given one, or an empty list when id is null; a
    /// repeated id means a cycle and an unknown id means a dangling reference, and both throw.
    /// </summary>
    public static IReadOnlyList<CastCompetitionSection> Path(CastLibrary data, string? id)
    {
        var path = new List<CastCompetitionSection>();
        var seen = new HashSet<string>();
        while (id is not null)
        {
            if (!seen.Add(id)) throw new InvalidDataException(UiText.T("Die Wettbewerbsbereiche enthalten einen Kreis."));
            var section = data.CompetitionSections.Find(s => s.Id == id) ?? throw new InvalidDataException(UiText.T("Der Wettbewerbsbereich existiert nicht mehr."));
            path.Add(section);
            id = section.ParentId;
        }
        // The walk collects leaf first, so for Group → Phase → Region it must be reversed to give
        // [Region, Phase, Group].
        path.Reverse();
        return path;
    }
    /// <summary>
    /// Joins root-first names, e.g. "Europe → Playoffs → Group A".
    /// </summary>
    public static string SectionPath(CastLibrary data, string id) => string.Join(" → ", Path(data, id).Select(s => s.Name));
    /// <summary>
    /// A missing competition or season is skipped silently, but a missing or cyclic section still
    /// throws through Path; a blank round is left out.
    /// </summary>
    public static string Summary(CastLibrary data, CastMatch match)
    {
        var parts = new List<string>();
        var competition = data.Competitions.Find(c => c.Id == match.CompetitionId);
        if (competition is not null) parts.Add(competition.Name);
        var season = data.Seasons.Find(s => s.Id == match.SeasonId);
        if (season is not null) parts.Add(season.Name);
        parts.AddRange(Path(data, match.CompetitionSectionId).Select(s => s.Name));
        if (!string.IsNullOrWhiteSpace(match.CompetitionRound)) parts.Add(match.CompetitionRound);
        return string.Join(" → ", parts);
    }
    /// <summary>
    /// True when sectionId is the match's own section or any ancestor, so filtering on a parent
    /// section also shows matches in its child sections.
    /// </summary>
    public static bool InSection(CastLibrary data, CastMatch match, string sectionId) => Path(data, match.CompetitionSectionId).Any(s => s.Id == sectionId);
    /// <summary>
    /// Adds to the caller's dictionary in place and returns that same instance; a key that already
    /// exists is overwritten. Competitions are ordered by name, seasons by name and sections by
    /// their full path.
    /// </summary>
    public static IReadOnlyDictionary<string, Func<CastMatch, bool>> MatchFilters(CastLibrary data, Dictionary<string, Func<CastMatch, bool>> filters)
    {
        filters[UiText.T("Ohne Wettbewerbszuordnung")] = m => m.CompetitionId is null;
        filters[UiText.T("Mit Wettbewerbszuordnung")] = m => m.CompetitionId is not null;
        foreach (var competition in data.Competitions.OrderBy(c => c.Name))
        {
            // Each lambda captures its own foreach variable, so every filter tests the competition
            // of its own iteration.
            filters["Wettbewerb: " + competition.Name] = m => m.CompetitionId == competition.Id;
            foreach (var season in data.Seasons.Where(s => s.CompetitionId == competition.Id).OrderBy(s => s.Name))
                filters["Season: " + competition.Name + " / " + season.Name] = m => m.SeasonId == season.Id;
            foreach (var section in data.CompetitionSections.Where(s => s.CompetitionId == competition.Id).OrderBy(s => SectionPath(data, s.Id)))
            {
                // A section without a season gets the translated no-season text in its label.
                var label = "Bereich: " + competition.Name + " / " + (data.Seasons.Find(s => s.Id == section.SeasonId)?.Name ?? UiText.T("Ohne Season")) + " / " + SectionPath(data, section.Id);
                // The first section keeps the plain label and only a later colliding one gets its
                // id appended.
                if (filters.ContainsKey(label)) label += " (" + section.Id + ")"; // distinct filters for duplicate display names
                // InSection rebuilds the path each time the filter runs, so the result follows the
                // library object captured here.
                filters[label] = m => InSection(data, m, section.Id);
            }
        }
        return filters;
    }
    /// <summary>
    /// All validation funnels through here and stops at the first failure, so only one message
    /// reaches the caller.
    /// </summary>
    private static void Require(bool condition, string message) { if (!condition) throw new InvalidDataException(message); }
    public static void Validate(CastLibrary data)
    {
        // The null check comes first so that the later steps never dereference a missing list.
        Require(data.Competitions is not null && data.Seasons is not null && data.CompetitionSections is not null, UiText.T("Ungültiger Wettbewerbskatalog."));
        var competitions = data.Competitions;
        var seasons = data.Seasons;
        var sections = data.CompetitionSections;
        // Ids only need to be unique within one kind; a competition and a section may share an id.
        RequireUniqueIds(competitions.Select(c => (c.Id, c.Name)));
        RequireUniqueIds(seasons.Select(s => (s.Id, s.Name)));
        RequireUniqueIds(sections.Select(s => (s.Id, s.Name)));
        foreach (var competition in competitions)
        {
            // The sponsor list and its items are checked before RequireUniqueIds enumerates them.
            Require(competition.Sponsors is not null && competition.Sponsors.All(s => s is not null), UiText.T("Ungültige Sponsorenliste."));
            RequireUniqueIds(competition.Sponsors.Select(s => (s.Id, s.Name)));
            // A sponsor image must be a /cast-media/ path made of 64 lowercase hex characters plus
            // a png, jpg or gif extension; the logo below is optional and allows png or jpg only.
            foreach (var sponsor in competition.Sponsors) Require(sponsor.Image is not null && System.Text.RegularExpressions.Regex.IsMatch(sponsor.Image, @"\A/cast-media/[a-f0-9]{64}\.(png|jpg|gif)\z"), UiText.T("Jeder Sponsor benötigt eine lokal importierte PNG-, JPEG- oder GIF-Datei."));
            Require(competition.Logo is null || System.Text.RegularExpressions.Regex.IsMatch(competition.Logo, @"^/cast-media/[a-f0-9]{64}\.(png|jpg)$"), UiText.T("Wettbewerbslogos müssen lokal importierte PNG-/JPEG-Bilder sein."));
        }
        // Names are compared trimmed and upper-cased invariantly, so " cup" and "CUP" collide.
        Require(competitions.Select(c => c.Name.Trim().ToUpperInvariant()).Distinct().Count() == competitions.Count, UiText.T("Dieser Wettbewerbsname ist bereits vorhanden."));
        // Season names must be unique within a competition; the same name may appear in another
        // competition.
        Require(seasons.Select(s => (s.CompetitionId, s.Name.Trim().ToUpperInvariant())).Distinct().Count() == seasons.Count, UiText.T("Diese Season ist im Wettbewerb bereits vorhanden."));
        // Section names must be unique among siblings that share competition, season and parent.
        Require(sections.Select(s => (s.CompetitionId, s.SeasonId, s.ParentId, s.Name.Trim().ToUpperInvariant())).Distinct().Count() == sections.Count,
            UiText.T("Ein gleichnamiger Bereich ist unter dieser Zuordnung bereits vorhanden."));
        foreach (var season in seasons) Require(competitions.Any(c => c.Id == season.CompetitionId), UiText.T("Die Season benötigt einen vorhandenen Wettbewerb."));
        foreach (var section in sections)
        {
            // IsDefined rejects out-of-range casts such as (CompetitionSectionKind)99; Unknown is
            // excluded explicitly.
            Require(Enum.IsDefined(section.Kind) && section.Kind != CompetitionSectionKind.Unknown, UiText.T("Eine gültige Bereichsart auswählen."));
            Require(competitions.Any(c => c.Id == section.CompetitionId), UiText.T("Der Bereich benötigt einen vorhandenen Wettbewerb."));
            Require(section.SeasonId is null || seasons.Any(s => s.Id == section.SeasonId && s.CompetitionId == section.CompetitionId), UiText.T("Die Season gehört nicht zum Wettbewerb des Bereichs."));
            // Requiring the same competition and season for the parent keeps every path inside a
            // single season.
            Require(section.ParentId is null || sections.Any(s => s.Id == section.ParentId && s.CompetitionId == section.CompetitionId && s.SeasonId == section.SeasonId), UiText.T("Übergeordneter Bereich muss zum gleichen Wettbewerb und zur gleichen Season gehören."));
            // Called only for its exceptions, to catch cycles and dangling parents; the result is
            // discarded.
            Path(data, section.Id);
        }
        foreach (var match in data.Matches) ValidateAssignment(data, match);
    }
    /// <summary>
    /// Competition, season and section are each optional, but each one given must agree with the
    /// levels above it. The section check compares SeasonId directly, so a section without a season
    /// fits only a match without a season. A round needs a competition and may have at most 100
    /// characters.
    /// </summary>
    public static void ValidateAssignment(CastLibrary data, CastMatch match)
    {
        Require(match.CompetitionId is null || data.Competitions.Any(c => c.Id == match.CompetitionId), UiText.T("Der Wettbewerb des Matches existiert nicht mehr."));
        Require(match.SeasonId is null || data.Seasons.Any(s => s.Id == match.SeasonId && s.CompetitionId == match.CompetitionId), UiText.T("Die Season passt nicht zum Wettbewerb des Matches."));
        Require(match.CompetitionSectionId is null || data.CompetitionSections.Any(s => s.Id == match.CompetitionSectionId && s.CompetitionId == match.CompetitionId && s.SeasonId == match.SeasonId), UiText.T("Der Bereich passt nicht zu Wettbewerb und Season des Matches."));
        Require(match.CompetitionRound is null || match.CompetitionRound.Length <= 100, UiText.T("Spieltag / Runde darf maximal 100 Zeichen enthalten."));
        Require(match.CompetitionId is not null || string.IsNullOrWhiteSpace(match.CompetitionRound), UiText.T("Für Spieltag / Runde zuerst einen Wettbewerb auswählen."));
    }
    /// <summary>
    /// Single throws if the competition id is missing or duplicated, so this expects a library that
    /// has passed Validate.
    /// </summary>
    public static ManagedCompetition? Resolve(CastLibrary data, CastMatch match)
    {
        if (match.CompetitionId is null) return null;
        var competition = data.Competitions.Single(c => c.Id == match.CompetitionId);
        var season = data.Seasons.Find(s => s.Id == match.SeasonId);
        // A blank round becomes null, and Structure below carries every season and section of the
        // competition, not only the match's own path.
        return new ManagedCompetition(competition.Id, competition.Name, season?.Id, season?.Name, Path(data, match.CompetitionSectionId).Select(s => new ManagedCompetitionSection(s.Id, s.Name, s.Kind)).ToArray(), string.IsNullOrWhiteSpace(match.CompetitionRound) ? null : match.CompetitionRound)
        {
            Logo = competition.Logo,
            Sponsors = competition.Sponsors.Select(s => new ManagedCompetitionSponsor(s.Id, s.Name, s.Image)).ToArray(),
            SectionId = match.CompetitionSectionId,
            Structure = new ManagedCompetitionStructure(
                data.Seasons.Where(s => s.CompetitionId == competition.Id).Select(s => new ManagedCompetitionSeason(s.Id, s.CompetitionId, s.Name)).ToArray(),
                data.CompetitionSections.Where(s => s.CompetitionId == competition.Id).Select(s => new ManagedCompetitionStructureSection(s.Id, s.CompetitionId, s.SeasonId, s.ParentId, s.Name, s.Kind)).ToArray()),
        };
    }
    internal static void RequireUniqueIds(IEnumerable<(string Id, string Name)> entries)
    {
        // Materialized once so that both checks read the same entries; names must be non-blank and
        // at most 100 characters, and ids non-blank and distinct.
        var values = entries.ToArray();
        Require(values.All(e => !string.IsNullOrWhiteSpace(e.Id) && !string.IsNullOrWhiteSpace(e.Name) && e.Name.Length <= 100), UiText.T("Wettbewerbe, Seasons und Bereiche benötigen einen Namen (max. 100 Zeichen) und eine ID."));
        Require(values.Select(e => e.Id).Distinct().Count() == values.Length, UiText.T("Wettbewerbs-IDs müssen innerhalb ihrer Eintragsart eindeutig sein."));
    }
}
