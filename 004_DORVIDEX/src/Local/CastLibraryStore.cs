/*
 * Keeps one JSON library per workspace directory. The library holds maps, map pools, teams,
 * players, matches and competition metadata, and the directory also stores content-addressed
 * images and per-match camera bindings. Most edits run through Change, which holds one lock while
 * it loads the file, lets a callback compare the caller's original snapshot with current data via
 * Same, applies the edit, then validates and replaces the file through a temporary copy. The two
 * import flows split into a Prepare step, which builds and validates a detached copy, and a Commit
 * step, which rechecks every touched record before writing. Apply projects the active match into
 * HUD options, and ApplyGameResult folds live scores into per-map results.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using DORVIDEX.Contracts;
using DORVIDEX.Live.Contracts;
using DORVIDEX.Localization;

namespace DORVIDEX.Local;

/// <summary>
/// The store's own methods raise Changed and the other events only after they leave editGate, so
/// handlers run without the lock held.
/// </summary>
public sealed class CastLibraryStore
{
    /// <summary>
    /// Indented output is used for the library file and for the deep copies in the live roster
    /// import. Same and several other round-trips use default options instead.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };
    /// <summary>
    /// Guards directory, workspaceRevision, initializePremierPool, WorkspaceReadOnly and every
    /// library file access. Monitor locks are reentrant, so code already holding it can call Load,
    /// Save, InWorkspace or Change again. CommitLiveRosterImport relies on this when it runs Change
    /// inside InWorkspace.
    /// </summary>
    private readonly object editGate = new();
    private string directory;
    /// <summary>
    /// Incremented only when SelectWorkspace moves to a different full path, compared
    /// case-insensitively, so selecting the current workspace again leaves it unchanged.
    /// </summary>
    private long workspaceRevision;
    /// <summary>
    /// Only matters for a workspace whose library file does not exist yet. When false, Load strips
    /// the default pools and the de_cbble map, and Save passes the flag to AddDefaultMaps so the
    /// cobblestone default is not added later.
    /// </summary>
    private bool initializePremierPool = true;
    /// <summary>
    /// The directory is stored as given. Only SelectWorkspace converts it to a full path, which is
    /// why InWorkspace normalizes both sides before comparing.
    /// </summary>
    public CastLibraryStore(string directory) => this.directory = directory;
    public string DataDirectory { get { lock (editGate) return directory; } }
    internal long WorkspaceRevision { get { lock (editGate) return workspaceRevision; } }
    /// <summary>
    /// Unlike InWorkspace, this runs the action under the lock without checking which workspace is
    /// current.
    /// </summary>
    internal T InCurrentWorkspace<T>(Func<T> action) { lock (editGate) return action(); }
    /// <summary>
    /// Both paths are made absolute and compared case-insensitively before the action runs. If
    /// another caller switched workspaces since expectedDirectory was captured, the action is never
    /// invoked and an InvalidDataException is thrown instead.
    /// </summary>
    public T InWorkspace<T>(string expectedDirectory, Func<T> action)
    {
        lock (editGate)
        {
            if (!string.Equals(Path.GetFullPath(expectedDirectory), Path.GetFullPath(directory), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(UiText.T("Der Workspace wurde gewechselt. Aktion bitte erneut auswählen."));
            return action();
        }
    }
    /// <summary>
    /// Written under editGate but read without it. Save applies the flag only to shared data, so
    /// local choices such as the active match stay writable.
    /// </summary>
    public bool WorkspaceReadOnly { get; private set; }
    public void SetReadOnly(bool value) { lock (editGate) WorkspaceReadOnly = value; }
    /// <summary>
    /// Unlike the other Save methods, this compares no original snapshot. Whatever template carries
    /// the same Id is removed and the incoming one is appended.
    /// </summary>
    public void SavePanelTemplate(CastPanelTemplate template) => Change(data =>
    {
        data.PanelTemplates.RemoveAll(t => t.Id == template.Id);
        data.PanelTemplates.Add(template);
    });
    public void SelectWorkspace(string path, bool readOnly, bool initializePremierPool = true)
    {
        lock (editGate)
        {
            var fullPath = Path.GetFullPath(path);
            // The revision is compared against the already-normalized new path, so switching
            // between two spellings of the same folder does not count as a switch.
            if (!string.Equals(directory, fullPath, StringComparison.OrdinalIgnoreCase)) workspaceRevision++;
            directory = fullPath;
            WorkspaceReadOnly = readOnly;
            this.initializePremierPool = initializePremierPool;
        }
        // Raised even when the path did not change, because the read-only flag or the pool setting
        // may have changed.
        Changed?.Invoke();
    }

    /// <summary>
    /// An optimistic replace of the whole library. The replacement is written only if the file
    /// still serializes identically to expected. Read-only is lifted just for this Save so a
    /// synchronized copy can land in a protected workspace, and the finally block restores the flag
    /// even when Save throws.
    /// </summary>
    public void ApplySynchronized(CastLibrary expected, CastLibrary replacement)
    {
        lock (editGate)
        {
            // Load may itself write the file when creating or upgrading defaults, before the
            // comparison runs.
            if (!Same(Load(), expected)) throw new InvalidDataException(UiText.T("Lokale Daten inzwischen geändert. Abgleich erneut versuchen."));
            var originalReadOnly = WorkspaceReadOnly;
            try { WorkspaceReadOnly = false; Save(replacement); }
            finally { WorkspaceReadOnly = originalReadOnly; }
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// Recomputed from the current directory on every access, so after SelectWorkspace it names the
    /// new workspace's file.
    /// </summary>
    string PathName => Path.Combine(directory, "cast-library.json");
    /// <summary>
    /// Returns a validated library for the current workspace. A missing file yields Defaults, and a
    /// file that deserializes to null throws. New or outdated libraries are written back before
    /// they are returned.
    /// </summary>
    public CastLibrary Load()
    {
        lock (editGate)
        {
            var existed = File.Exists(PathName);
            var loaded = existed
            ? JsonSerializer.Deserialize<CastLibrary>(File.ReadAllText(PathName), Json) ?? throw new InvalidDataException(UiText.T("Die lokale Verwaltung konnte nicht gelesen werden."))
            : Defaults();
            // A brand-new workspace that opted out of the premier pool keeps the other default
            // maps but drops every pool and the cobblestone map, which Defaults always adds.
            if (!existed && !initializePremierPool)
            {
                loaded.MapPools.Clear();
                loaded.Maps.RemoveAll(map => map.GameName == "de_cbble");
            }
            Validate(loaded);
            // Writes the library when the file did not exist or when its map defaults are older.
            // Save compares for read-only before AddDefaultMaps runs, and an unedited loaded
            // library matches the disk copy, so the upgrade is written even in a read-only
            // workspace.
            if (!existed || loaded.MapDefaultsVersion < WorkspaceDefaults.MapDefaultsVersion) Save(loaded);
            return loaded;
        }
    }
    /// <summary>
    /// Order matters here: the read-only comparison, then validation, then default maps, then
    /// validation again, then the write. Any failure before the move leaves the existing file
    /// untouched.
    /// </summary>
    public void Save(CastLibrary data)
    {
        // Active-match selection and manual CT sides are local. Compare only the
        // shared data against the file on disk (not a stale in-memory snapshot) so
        // such choices cannot be mistaken for a read-only workspace change.
        string Shared(CastLibrary value)
        {
            // Uses default serializer options so both sides of the comparison are produced the
            // same way, independent of the indented file format.
            var node = JsonSerializer.SerializeToNode(value)!.AsObject();
            node.Remove("ActiveMatchId");
            foreach (var match in node["Matches"]!.AsArray())
                match!.AsObject().Remove("ManualCtTeamId");
            return node.ToJsonString();
        }
        // The read-only check only applies when a file already exists, so a read-only workspace
        // without a library can still receive its first file.
        if (WorkspaceReadOnly && File.Exists(PathName) &&
            Shared(JsonSerializer.Deserialize<CastLibrary>(File.ReadAllText(PathName), Json)!) != Shared(data))
            throw new InvalidDataException(UiText.T("Dieser Workspace ist schreibgeschützt."));
        // The first validation rejects bad caller data before defaults are mixed in. The second
        // confirms the library again after AddDefaultMaps, which may have added maps or generated
        // replacement ids.
        Validate(data);
        AddDefaultMaps(data, initializePremierPool);
        Validate(data);
        // The data goes to a uniquely named temporary file beside the target, which then replaces
        // the target in one move. A failed write leaves the previous library in place, and the
        // finally block removes any leftover temporary file.
        Directory.CreateDirectory(directory);
        var temp = PathName + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temp, JsonSerializer.Serialize(data, Json)); File.Move(temp, PathName, true); }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
    /// <summary>
    /// Builds a fresh library with every default map, cobblestone included, plus one pool with Id
    /// "default-premier" whose map ids are derived from WorkspaceDefaults.PremierMapNames.
    /// AddDefaultMaps stamps the current defaults version on it.
    /// </summary>
    public static CastLibrary Defaults()
    {
        var data = new CastLibrary();
        AddDefaultMaps(data, includeCobblestone: true);
        data.MapPools.Add(new CastMapPool { Id = "default-premier", Name = "Premier", MapIds = WorkspaceDefaults.PremierMapNames.Select(WorkspaceDefaults.MapId).ToList() });
        return data;
    }

    // Versioned defaults: empty or partially edited user workspaces receive missing
    // maps only once. Later removals and edits are respected. This intentionally
    // simple workspace-local mechanism avoids a central CS2 map catalogue.
    static void AddDefaultMaps(CastLibrary data, bool includeCobblestone = true)
    {
        // A library already at the current defaults version is never touched again, even if maps
        // were deleted since.
        if (data.MapDefaultsVersion >= WorkspaceDefaults.MapDefaultsVersion) return;
        foreach (var (name, code) in WorkspaceDefaults.Maps)
        {
            // Cobblestone is offered to any library below the current version unless it is
            // excluded. Other maps are skipped at version 2 or higher; at version 1 only de_cache
            // is offered, and at version 0 all are. For example, a version-1 library gains
            // de_cache and, if allowed, de_cbble.
            if (code == "de_cbble") { if (!includeCobblestone) continue; }
            else if (data.MapDefaultsVersion >= 2 || (data.MapDefaultsVersion == 1 && code != "de_cache")) continue;
            // A map that already exists under the same CS2 code, in any letter case, counts as
            // present, so user-edited entries are never duplicated.
            if (data.Maps.Any(m => string.Equals(m.GameName, code, StringComparison.OrdinalIgnoreCase))) continue;
            var id = "default-" + code;
            // When the predictable "default-<code>" id is already taken by another map, a random
            // GUID in "N" format is used so map ids stay unique.
            if (data.Maps.Any(m => m.Id == id)) id = Guid.NewGuid().ToString("N");
            data.Maps.Add(new CastMap { Id = id, Name = name, GameName = code });
        }
        // Stamped no matter how many maps were actually added, including none.
        data.MapDefaultsVersion = WorkspaceDefaults.MapDefaultsVersion;
    }
    /// <summary>
    /// Throws an InvalidDataException with a localized message for the first broken rule, in the
    /// order written. Nothing is repaired, so callers must fix the data or abort.
    /// </summary>
    public static void Validate(CastLibrary data)
    {
        void Require(bool ok, string message) { if (!ok) throw new InvalidDataException(message); }
        Require(data.Version == 1, UiText.T("Unbekannte Version der lokalen Verwaltung."));
        Require(data.Maps.Select(m => m.Id).Distinct().Count() == data.Maps.Count, UiText.T("Map-IDs müssen eindeutig sein."));
        // CS2 codes must be unique ignoring case, while map ids are compared exactly.
        Require(data.Maps.Select(m => m.GameName).Distinct(StringComparer.OrdinalIgnoreCase).Count() == data.Maps.Count, UiText.T("CS2-Map-Kennungen müssen eindeutig sein."));
        foreach (var m in data.Maps)
        {
            Require(!string.IsNullOrWhiteSpace(m.Id) && !string.IsNullOrWhiteSpace(m.Name) && m.Name.Length <= 100, UiText.T("Maps benötigen einen Namen (max. 100 Zeichen)."));
            // The first character must be a lowercase letter, digit or underscore, followed by up
            // to 127 characters that may also include slashes and hyphens, so codes are 1 to 128
            // characters long. For example, "de_dust2" passes, while "De_Dust2", "/de" and
            // "maps//x" fail.
            Require(Regex.IsMatch(m.GameName, "^[a-z0-9_][a-z0-9_/-]{0,127}$") && !m.GameName.Contains("//"), UiText.T("CS2-Kennung: Kleinbuchstaben, Ziffern, Unterstrich, Bindestrich oder Schrägstrich verwenden."));
        }
        // Checks on competitions, seasons and sections are delegated to CompetitionCatalog and run
        // before teams, pools and matches are checked.
        CompetitionCatalog.Validate(data);

        Require(data.Teams.Select(t => t.Id).Distinct().Count() == data.Teams.Count, UiText.T("Team-IDs müssen eindeutig sein."));
        Require(data.MapPools.Select(p => p.Id).Distinct().Count() == data.MapPools.Count, UiText.T("Mappool-IDs müssen eindeutig sein."));
        foreach (var p in data.MapPools)
        {
            Require(!string.IsNullOrWhiteSpace(p.Id) && !string.IsNullOrWhiteSpace(p.Name) && p.Name.Length <= 100, UiText.T("Mappools benötigen einen Namen (max. 100 Zeichen)."));
            // A pool may not list a map twice, and every listed id must name a map in this
            // library.
            Require(p.MapIds.Distinct().Count() == p.MapIds.Count && p.MapIds.All(id => data.Maps.Any(map => map.Id == id)), UiText.T("Mappool enthält doppelte oder nicht mehr vorhandene Maps."));
        }
        Require(data.Matches.Select(m => m.Id).Distinct().Count() == data.Matches.Count, UiText.T("Match-IDs müssen eindeutig sein."));
        // Steam ids are unique across the whole library, regardless of team, so a player can sit
        // in at most one roster.
        Require(data.Players.Select(p => p.SteamId).Distinct().Count() == data.Players.Count, UiText.T("Eine Steam-ID darf nur einmal vorkommen."));
        // Only the length of ShortName is limited, so an empty short name passes.
        foreach (var t in data.Teams) Require(!string.IsNullOrWhiteSpace(t.Id) && !string.IsNullOrWhiteSpace(t.Name) && t.Name.Length <= 100 && t.ShortName.Length <= 16, UiText.T("Teams brauchen einen Namen (max. 100 Zeichen); Kürzel maximal 16 Zeichen."));
        foreach (var p in data.Players)
        {
            // An id must be exactly 17 ASCII digits and must parse to a number above the fixed
            // lower bound in the code. PrepareLiveRosterImport and PrepareImport apply the same
            // rule to skip players instead of failing.
            Require(p.SteamId.Length == 17 && p.SteamId.All(char.IsAsciiDigit) && ulong.TryParse(p.SteamId, out var id) && id > 76561197960265728UL, UiText.T("Spieler benötigen eine gültige Steam-ID64 (17 Ziffern)."));
            Require(!string.IsNullOrWhiteSpace(p.Name) && p.Name.Length <= 100, UiText.T("Spieler benötigen einen Anzeigenamen (max. 100 Zeichen)."));
            // A null or empty TeamId means the player is unassigned.
            Require(string.IsNullOrEmpty(p.TeamId) || data.Teams.Any(t => t.Id == p.TeamId), UiText.T("Der Kader verweist auf ein unbekanntes Team."));
        }
        foreach (var m in data.Matches)
        {
            Require(m.ManualCtTeamId is null || m.ManualCtTeamId == m.TeamA || m.ManualCtTeamId == m.TeamB, UiText.T("Manuelle CT-Seite muss einem Match-Team gehören."));
            // Matches without a pool skip this block. For a match with a pool, every played map
            // and every veto map must be in that pool.
            if (m.MapPoolId is not null)
            {
                var pool = data.MapPools.Find(p => p.Id == m.MapPoolId);
                Require(pool is not null, UiText.T("Das Match verweist auf einen unbekannten Mappool."));
                Require(m.MapIds.Concat(m.Vetos.Select(v => v.MapId)).All(id => pool!.MapIds.Contains(id)), UiText.T("Eine gewählte oder gebannte Map liegt außerhalb des Mappools. Entscheidung zuerst im Match zurücknehmen."));
            }
            Require(!string.IsNullOrWhiteSpace(m.Id) && !string.IsNullOrWhiteSpace(m.Name), UiText.T("Matches benötigen einen Namen."));
            // Both teams must exist and differ. The order of TeamA and TeamB stays significant
            // elsewhere, because wins and HUD sides follow it.
            Require(m.TeamA != m.TeamB && data.Teams.Any(t => t.Id == m.TeamA) && data.Teams.Any(t => t.Id == m.TeamB), UiText.T("Für ein Match zwei unterschiedliche Teams auswählen."));
            Require(m.BestOf is 1 or 3 or 5 or 7, UiText.T("Matchformat muss BO1, BO3, BO5 oder BO7 sein."));
            // A match lists at most BestOf maps, each at most once; a BO3, for example, allows up
            // to three.
            Require(m.MapIds.Count <= m.BestOf && m.MapIds.Distinct().Count() == m.MapIds.Count, UiText.T("Maximal eine Map pro Serienposition auswählen; keine Map doppelt zuordnen."));
            Require(m.MapIds.All(id => data.Maps.Any(map => map.Id == id)), UiText.T("Das Match verweist auf eine unbekannte Map."));
            Require(m.Vetos.Select(v => v.MapId).Distinct().Count() == m.Vetos.Count, UiText.T("Eine Map darf nur einmal im Veto-Verlauf stehen."));
            Require(m.Vetos.Count(v => v.Type == MapDecisionKind.Decider) <= 1, UiText.T("Höchstens ein Decider ist erlaubt."));
            foreach (var veto in m.Vetos)
            {
                // Every veto must reference a known map and a defined decision kind.
                Require(data.Maps.Any(map => map.Id == veto.MapId) && Enum.IsDefined(veto.Type), UiText.T("Unbekannte Map oder Veto-Art."));
                // Picks and bans belong to one of the two match teams. Deciders and undecided
                // entries must have no team.
                Require(veto.Type is MapDecisionKind.Pick or MapDecisionKind.Ban ? veto.TeamId == m.TeamA || veto.TeamId == m.TeamB : veto.TeamId is null, UiText.T("Bei Pick/Ban ein Match-Team wählen; Decider und ungeklärte Zuordnungen haben kein Team."));
                // A banned map must not be in the playing order, and every other veto kind,
                // undecided entries included, must name a map that is in it.
                Require(veto.Type == MapDecisionKind.Ban ? !m.MapIds.Contains(veto.MapId) : m.MapIds.Contains(veto.MapId), UiText.T("Spielreihenfolge und Veto-Verlauf widersprechen sich."));
                Require(m.BestOf != 1 || veto.Type != MapDecisionKind.Pick, UiText.T("Im BO1 ist die gespielte Map ein Decider, kein Team-Pick."));
            }
            // Integer division gives the wins needed: BO1 needs 1, BO3 needs 2, BO5 needs 3 and
            // BO7 needs 4.
            var winsNeeded = m.BestOf / 2 + 1;
            MatchResults.Validate(m);
            var winsA = MatchResults.WinsA(m); var winsB = MatchResults.WinsB(m);
            // Neither side may go below zero or above winsNeeded, and both may not reach it at
            // once. For a BO3, 2–1 passes, while 2–2 and 3–0 are rejected.
            Require(winsA >= 0 && winsB >= 0 && winsA <= winsNeeded && winsB <= winsNeeded && (winsA != winsNeeded || winsB != winsNeeded), UiText.T("Der Serienstand passt nicht zum Matchformat."));
        }
        // The active match may be null or an existing match id, so deleting a match must also
        // clear the active id.
        Require(data.ActiveMatchId is null || data.Matches.Any(m => m.Id == data.ActiveMatchId), UiText.T("Das aktive Match existiert nicht."));
    }
    /// <summary>
    /// Stores image bytes under a name derived from their SHA-256 hash and returns a site-relative
    /// path. When expectedDirectory is given, a workspace switch aborts the import before anything
    /// is written.
    /// </summary>
    public string ImportImage(byte[] bytes, bool allowGif = false, string? expectedDirectory = null)
    {
        lock (editGate)
        {
            if (expectedDirectory is not null && !string.Equals(Path.GetFullPath(expectedDirectory), Path.GetFullPath(directory), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(UiText.T("Der Workspace wurde gewechselt. Das Bild wurde nicht übernommen."));
            // At least eight bytes are required because the header checks below read that far. The
            // upper limit is 4,194,304 bytes, exactly 4 × 1024 × 1024.
            if (bytes.Length < 8 || bytes.Length > 4_194_304) throw new InvalidDataException(UiText.T("Bilder dürfen maximal 4 MB groß sein."));
            // The type comes from leading bytes, not from a file name: first the eight-byte header
            // the code maps to .png, then the three bytes it maps to .jpg, and the two six-byte
            // GIF headers only when allowGif is set. Anything else throws a message that lists the
            // formats allowed for this call.
            var extension = bytes.AsSpan(0, 8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) ? ".png"
                : bytes[0] == 255 && bytes[1] == 216 && bytes[2] == 255 ? ".jpg"
                : allowGif && (bytes.AsSpan(0, 6).SequenceEqual("GIF87a"u8) || bytes.AsSpan(0, 6).SequenceEqual("GIF89a"u8)) ? ".gif"
                : throw new InvalidDataException(allowGif ? UiText.T("Bitte eine PNG-, JPEG- oder GIF-Datei wählen.") : UiText.T("Bitte eine PNG- oder JPEG-Datei wählen."));
            // Lowercase hex of the hash gives 64 characters plus the extension. Identical bytes
            // therefore always produce the same name, which ResolveImage and LocalMedia accept.
            var name = Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() + extension;
            var media = Path.Combine(directory, "cast-media"); Directory.CreateDirectory(media);
            var file = Path.Combine(media, name);
            // An existing file with that name is not rewritten, so importing the same image twice
            // costs nothing.
            if (!File.Exists(file)) File.WriteAllBytes(file, bytes);
            // The return value is a site-relative path, not a file system path. It is what ends up
            // stored as a team logo or player avatar.
            return "/cast-media/" + name;
        }
    }
    /// <summary>
    /// Any extension other than .png or .gif, including .jpg, is reported as image/jpeg.
    /// </summary>
    public static string ImageContentType(string path) => Path.GetExtension(path) switch { ".png" => "image/png", ".gif" => "image/gif", _ => "image/jpeg" };
    /// <summary>
    /// The name must be exactly 64 lowercase hex characters plus one allowed extension; \A and \z
    /// also reject a trailing newline. The pattern leaves no room for separators, so a non-null
    /// result is always a file directly inside cast-media. Unknown names and missing files give
    /// null.
    /// </summary>
    public string? ResolveImage(string name) => !Regex.IsMatch(name, "\\A[a-f0-9]{64}\\.(png|jpg|gif)\\z") || !File.Exists(Path.Combine(directory, "cast-media", name)) ? null : Path.Combine(directory, "cast-media", name);
    /// <summary>
    /// Produces HUD options for the current workspace. Names are always reduced to plain text, the
    /// active match adds team info and library players, and camera bindings are overlaid.
    /// </summary>
    public DefaultHudOptions Apply(DefaultHudOptions original)
    {
        lock (editGate)
        {
        var data = Load();
        // With no active match, no local playercam playback, and names already plain, the caller's
        // object is returned unchanged, so callers must not assume a copy.
        if (data.ActiveMatchId is null && PlayercamPlayback is null && original.Players.Values.All(p => PlayerNameText.Plain(p.Name) == p.Name)) return original;
        // A JSON round-trip makes a deep copy, so the edits below never touch the caller's
        // original.
        var result = JsonSerializer.Deserialize<DefaultHudOptions>(JsonSerializer.Serialize(original))!;
        foreach (var player in result.Players.Values) player.Name = PlayerNameText.Plain(player.Name);
        // Without an active match, the copy only gets plain names. When local playback is
        // configured, all cameras are also cleared, so no stale cloud camera stays visible.
        if (data.ActiveMatchId is null)
        {
            if (PlayercamPlayback is not null)
                foreach (var player in result.Players.Values) player.Camera = null;
            return result;
        }
        // Single cannot miss here, because Load validated that ActiveMatchId names an existing
        // match.
        var match = data.Matches.Single(m => m.Id == data.ActiveMatchId);
        // TeamA always goes to the left and TeamB to the right. Wins come from MatchResults, so
        // they reflect per-map results or manual wins, whichever the match uses.
        result.Match = new HudMatch { RequireRosterIdentity = true, BestOf = match.BestOf, Left = TeamInfo(data, match.TeamA, MatchResults.WinsA(match)), Right = TeamInfo(data, match.TeamB, MatchResults.WinsB(match)) };
        // Every library player, not just the two rosters, replaces the incoming profile. The
        // library avatar wins and the incoming one is the fallback, while the incoming camera is
        // kept until ApplyPlayercams overrides it.
        foreach (var p in data.Players)
        {
            result.Players.TryGetValue(p.SteamId, out var existing);
            result.Players[p.SteamId] = new HudPlayerProfile { Name = PlayerNameText.Plain(p.Name), Avatar = p.Avatar ?? existing?.Avatar, Camera = existing?.Camera };
        }
        ApplyPlayercams(result, match.Id);
        return result;
        }
    }
    /// <summary>
    /// Throws unless the match's competition assignment is valid now and the referenced
    /// competition, season and section path still serialize exactly as in the before snapshot.
    /// </summary>
    static void CheckCompetitionContext(CastLibrary before, CastLibrary current, CastMatch match)
    {
        // Validate the current assignment itself first, then compare only the
        // referenced metadata the user reviewed.
        CompetitionCatalog.ValidateAssignment(current, match);
        // Each lookup may return null on both sides, which counts as unchanged. An entity that was
        // deleted, created or edited after the preview makes the pair differ. For example,
        // renaming the selected season between preview and commit fails here.
        if (!Same(before.Competitions.Find(c => c.Id == match.CompetitionId), current.Competitions.Find(c => c.Id == match.CompetitionId)) ||
            !Same(before.Seasons.Find(s => s.Id == match.SeasonId), current.Seasons.Find(s => s.Id == match.SeasonId)) ||
            !Same(CompetitionCatalog.Path(before, match.CompetitionSectionId), CompetitionCatalog.Path(current, match.CompetitionSectionId)))
            throw new InvalidDataException(UiText.T("Die Wettbewerbszuordnung wurde inzwischen geändert. Bitte erneut auswählen / Vorschau erneuern."));
    }
    /// <summary>
    /// A null original means the caller is creating a record, so no competition with draft.Id may
    /// exist yet. Otherwise the stored record must still match the original exactly, and its id
    /// must not change. Seasons and sections below follow the same pattern.
    /// </summary>
    public void SaveCompetition(CastCompetition? original, CastCompetition draft) => Change(data =>
    {
        if ((original is not null && original.Id != draft.Id) || !Same(data.Competitions.Find(c => c.Id == draft.Id), original))
            throw new InvalidDataException(UiText.T("Der Wettbewerb wurde inzwischen geändert. Fenster schließen und erneut öffnen."));
        // The name is trimmed before storing, so validation and later comparisons see the trimmed
        // value.
        draft.Name = draft.Name.Trim();
        data.Competitions.RemoveAll(c => c.Id == draft.Id); data.Competitions.Add(draft);
    });
    public void SaveSeason(CastSeason? original, CastSeason draft) => Change(data =>
    {
        if ((original is not null && original.Id != draft.Id) || !Same(data.Seasons.Find(s => s.Id == draft.Id), original))
            throw new InvalidDataException(UiText.T("Die Season wurde inzwischen geändert. Fenster schließen und erneut öffnen."));
        // A season may change competition only while no section or match refers to it, so existing
        // assignments cannot end up under the wrong competition.
        if (original is not null && original.CompetitionId != draft.CompetitionId &&
            (data.CompetitionSections.Any(s => s.SeasonId == draft.Id) || data.Matches.Any(m => m.SeasonId == draft.Id)))
            throw new InvalidDataException(UiText.T("Eine verwendete Season kann nicht in einen anderen Wettbewerb verschoben werden."));
        draft.Name = draft.Name.Trim();
        data.Seasons.RemoveAll(s => s.Id == draft.Id); data.Seasons.Add(draft);
    });
    public void SaveCompetitionSection(CastCompetitionSection? original, CastCompetitionSection draft) => Change(data =>
    {
        if ((original is not null && original.Id != draft.Id) || !Same(data.CompetitionSections.Find(s => s.Id == draft.Id), original))
            throw new InvalidDataException(UiText.T("Der Bereich wurde inzwischen geändert. Fenster schließen und erneut öffnen."));
        // Moving a section or changing its kind is refused while any match sits in it or in a
        // subsection, as decided by CompetitionCatalog.InSection. Renaming alone is still allowed.
        if (original is not null &&
            (original.ParentId != draft.ParentId || original.CompetitionId != draft.CompetitionId || original.SeasonId != draft.SeasonId || original.Kind != draft.Kind) &&
            data.Matches.Any(m => CompetitionCatalog.InSection(data, m, draft.Id)))
            throw new InvalidDataException(UiText.T("Dieser Bereich oder ein Unterbereich enthält Matches. Für eine neue Einteilung einen neuen Bereich anlegen; alte Zuordnungen bleiben erhalten."));
        draft.Name = draft.Name.Trim();
        data.CompetitionSections.RemoveAll(s => s.Id == draft.Id); data.CompetitionSections.Add(draft);
    });
    /// <summary>
    /// Deletion requires an unchanged record and no seasons, sections or matches that still
    /// reference the competition. Nothing is removed in cascade.
    /// </summary>
    public void DeleteCompetition(CastCompetition original) => Change(data =>
    {
        if (!Same(data.Competitions.Find(c => c.Id == original.Id), original)) throw new InvalidDataException(UiText.T("Der Wettbewerb wurde inzwischen geändert. Bitte erneut auswählen."));
        if (data.Seasons.Any(s => s.CompetitionId == original.Id) || data.CompetitionSections.Any(s => s.CompetitionId == original.Id) || data.Matches.Any(m => m.CompetitionId == original.Id))
            throw new InvalidDataException(UiText.T("Zuerst zugeordnete Matches, Seasons und Bereiche entfernen oder umzuordnen."));
        data.Competitions.RemoveAll(c => c.Id == original.Id);
    });
    public void DeleteSeason(CastSeason original) => Change(data =>
    {
        if (!Same(data.Seasons.Find(s => s.Id == original.Id), original)) throw new InvalidDataException(UiText.T("Die Season wurde inzwischen geändert. Bitte erneut auswählen."));
        // A season with sections or matches cannot be deleted, whichever competition those belong
        // to.
        if (data.CompetitionSections.Any(s => s.SeasonId == original.Id) || data.Matches.Any(m => m.SeasonId == original.Id))
            throw new InvalidDataException(UiText.T("Diese Season enthält noch Bereiche oder Matches."));
        data.Seasons.RemoveAll(s => s.Id == original.Id);
    });
    public void DeleteCompetitionSection(CastCompetitionSection original) => Change(data =>
    {
        if (!Same(data.CompetitionSections.Find(s => s.Id == original.Id), original)) throw new InvalidDataException(UiText.T("Der Bereich wurde inzwischen geändert. Bitte erneut auswählen."));
        // Only direct children and directly assigned matches are checked here. Deeper descendants
        // all have a parent somewhere, so a section with any descendant already has a direct
        // child.
        if (data.CompetitionSections.Any(s => s.ParentId == original.Id) || data.Matches.Any(m => m.CompetitionSectionId == original.Id))
            throw new InvalidDataException(UiText.T("Dieser Bereich enthält noch Unterbereiche oder Matches."));
        data.CompetitionSections.RemoveAll(s => s.Id == original.Id);
    });
    /// <summary>
    /// Edits the active match field by field. Changes made concurrently by others are kept wherever
    /// they touch different fields than this draft, and clashes on the same field throw.
    /// </summary>
    public void SaveActiveMatch(CastMatch original, CastMatch draft, CastLibrary? competitionContext = null) => Change(data =>
    {
        if (competitionContext is not null) CheckCompetitionContext(competitionContext, data, draft);
        // Both the active selection and the draft's id must still equal the original id, so a
        // stale editor cannot write into a newly activated match.
        if (data.ActiveMatchId != original.Id || draft.Id != original.Id) throw new InvalidDataException(UiText.T("Das aktive Match wurde gewechselt. Bitte erneut auswählen."));
        var current = data.Matches.Single(m => m.Id == original.Id);
        // Opponents are not mergeable here. Any change to either team since the editor opened
        // aborts the save.
        if (current.TeamA != original.TeamA || current.TeamB != original.TeamB) throw new InvalidDataException(UiText.T("Die Gegner wurden geändert. Bitte erneut versuchen."));
        // Each field is merged separately so concurrent edits of other fields survive.
        current.Name = ThreeWayMerge(original.Name, draft.Name, current.Name);
        current.StartsAt = ThreeWayMerge(original.StartsAt, draft.StartsAt, current.StartsAt);
        current.DelayedStartsAt = ThreeWayMerge(original.DelayedStartsAt, draft.DelayedStartsAt, current.DelayedStartsAt);
        // The competition, season, section and round are merged as one unit. A partial combination
        // of the user's and someone else's assignment therefore never arises; such a clash throws
        // instead.
        var competition = ThreeWayMerge(
            new[] { original.CompetitionId, original.SeasonId, original.CompetitionSectionId, original.CompetitionRound },
            new[] { draft.CompetitionId, draft.SeasonId, draft.CompetitionSectionId, draft.CompetitionRound },
            new[] { current.CompetitionId, current.SeasonId, current.CompetitionSectionId, current.CompetitionRound });
        current.CompetitionId = competition[0];
        current.SeasonId = competition[1];
        current.CompetitionSectionId = competition[2];
        current.CompetitionRound = competition[3];
        current.BestOf = ThreeWayMerge(original.BestOf, draft.BestOf, current.BestOf);
        current.WinsA = ThreeWayMerge(original.WinsA, draft.WinsA, current.WinsA);
        current.WinsB = ThreeWayMerge(original.WinsB, draft.WinsB, current.WinsB);
        current.MapPoolId = ThreeWayMerge(original.MapPoolId, draft.MapPoolId, current.MapPoolId);
        // Once a match had a pool, the merge must not clear it.
        if (original.MapPoolId is not null && current.MapPoolId is null) throw new InvalidDataException(UiText.T("Einen Mappool auswählen."));
        current.ManualCtTeamId = ThreeWayMerge(original.ManualCtTeamId, draft.ManualCtTeamId, current.ManualCtTeamId);
        // Maps and vetos are handled as a pair, and only when the draft changed one of them. The
        // stored pair must then still equal the original pair, and no map that has recorded result
        // data may be dropped.
        if (!Same(original.MapIds, draft.MapIds) || !Same(original.Vetos, draft.Vetos))
        {
            if (!Same(original.MapIds, current.MapIds) || !Same(original.Vetos, current.Vetos)) throw new InvalidDataException(UiText.T("Pick/Ban wurde inzwischen geändert. Bitte erneut versuchen."));
            if (current.MapResults?.Any(r => MatchResults.HasData(r) && !draft.MapIds.Contains(r.MapId)) == true) throw new InvalidDataException(UiText.T("Zuerst das Mapergebnis zurücksetzen."));
            current.MapIds = draft.MapIds;
            current.Vetos = draft.Vetos;
        }
        // Results merge as a whole list, and a match that already used per-map results cannot
        // return to a null list. Afterwards, result entries for maps no longer played are removed
        // only when they hold no data.
        current.MapResults = ThreeWayMerge(original.MapResults, draft.MapResults, current.MapResults);
        if (original.MapResults is not null && current.MapResults is null) throw new InvalidDataException(UiText.T("Mapergebnisse können nicht auf den alten Serienstand zurückgestellt werden."));
        current.MapResults?.RemoveAll(r => !current.MapIds.Contains(r.MapId) && !MatchResults.HasData(r));
    });
    /// <summary>
    /// Replaces a whole match after an optimistic check. Input rules come first, so the caller sees
    /// a validation message before any "changed meanwhile" message.
    /// </summary>
    public void SaveMatch(CastMatch? original, CastMatch draft, CastLibrary? competitionContext = null) => Change(data =>
    {
        if (competitionContext is not null) CheckCompetitionContext(competitionContext, data, draft);
        if (original is null)
        {
            // A new persisted match starts with per-map results.
            draft.MapResults ??= [];
        }
        // A match that already computes its series score from map results cannot go back to manual
        // wins by sending a null list.
        if (original?.MapResults is not null && draft.MapResults is null)
            throw new InvalidDataException(UiText.T("Der Serienstand wird bereits aus Mapergebnissen berechnet."));
        // Teams may only change while no map result holds data, because those scores are stored
        // per team side.
        if (original?.MapResults?.Any(MatchResults.HasData) == true && (original.TeamA != draft.TeamA || original.TeamB != draft.TeamB))
            throw new InvalidDataException(UiText.T("Vor dem Wechsel der Match-Teams die Mapergebnisse ausdrücklich zurücksetzen."));
        // New matches and matches that already had a pool need one. Only an existing match without
        // a pool may stay without.
        if (original is null || original.MapPoolId is not null)
            if (draft.MapPoolId is null) throw new InvalidDataException(UiText.T("Für das Match einen Mappool auswählen."));
        // For a new match, original is null, so no match with this id may exist; Same treats null
        // and null as equal.
        if (!Same(data.Matches.Find(m => m.Id == draft.Id), original)) throw new InvalidDataException(UiText.T("Dieses Match wurde inzwischen geändert. Fenster schließen und erneut öffnen."));
        data.Matches.RemoveAll(m => m.Id == draft.Id); data.Matches.Add(draft);
    });

    /// <summary>
    /// Re-applies source data to the active match, but only if it is still active.
    /// PrepareMatchRefresh reloads under the same reentrant lock and rejects a stale original.
    /// </summary>
    public void RefreshActiveMatch(CastMatch original, ImportedMatch source) => Change(data =>
    {
        if (data.ActiveMatchId != original.Id) throw new InvalidDataException(UiText.T("Das aktive Match wurde gewechselt. Keine Änderungen übernommen."));
        var draft = PrepareMatchRefresh(original, source);
        // Replacing at the found index keeps the match's position in the list.
        data.Matches[data.Matches.FindIndex(m => m.Id == original.Id)] = draft;
    });
    public event Action? Changed;
    /// <summary>
    /// Compares by default JSON serialization, so property values and list order count. Two lists
    /// with the same elements in a different order are not Same, and null equals null.
    /// </summary>
    static bool Same<T>(T a, T b) => JsonSerializer.Serialize(a) == JsonSerializer.Serialize(b);
    // A write belongs only to the workspace that produced it. Validate, mutate and
    // persist as one lock-protected operation; after an external workspace switch
    // no stale dialog may perform a conditional write or structural change.
    void Change(Action<CastLibrary> change) { lock (editGate) { var data = Load(); change(data); Save(data); } Changed?.Invoke(); }
    /// <summary>
    /// The team and its full roster must be unchanged. Players missing from the new roster are
    /// removed from the library entirely, not just unassigned. A roster entry whose Steam id
    /// belongs to another team's player creates a duplicate, which Save's validation rejects.
    /// </summary>
    public void SaveTeam(CastTeam original, IReadOnlyList<CastPlayer> originalRoster, CastTeam draft, IReadOnlyList<CastPlayer> roster) => Change(data =>
    {
        var team = data.Teams.Find(t => t.Id == draft.Id); var currentRoster = data.Players.Where(p => p.TeamId == draft.Id).ToList();
        // The current roster is taken in library order, so the original roster must be supplied in
        // that same order to compare as Same.
        if (!Same(team, original) || !Same<IReadOnlyList<CastPlayer>>(currentRoster, originalRoster)) throw new InvalidDataException(UiText.T("Dieses Team wurde inzwischen geändert. Fenster schließen und erneut öffnen."));
        data.Teams.RemoveAll(t => t.Id == draft.Id); data.Teams.Add(draft);
        data.Players.RemoveAll(p => p.TeamId == draft.Id);
        foreach (var player in roster) { player.TeamId = draft.Id; data.Players.Add(player); }
    });
    /// <summary>
    /// Receives the workspace directory captured inside the lock and the newly active id. It is
    /// raised only for activations, not for clearing.
    /// </summary>
    public event Action<string, string?>? MatchActivated;

    /// <summary>
    /// No existence check is made here; Save's validation rejects an unknown id. ActiveMatchId is
    /// excluded from the read-only comparison, so switching the active match also works in a
    /// read-only workspace.
    /// </summary>
    public void SetActiveMatch(string? id)
    {
        string directory;
        lock (editGate)
        {
            var data = Load();
            data.ActiveMatchId = id;
            Save(data);
            directory = this.directory;
        }
        if (id is not null) MatchActivated?.Invoke(directory, id);
        Changed?.Invoke();
    }
    /// <summary>
    /// The stored pool must still equal the original before the draft replaces it by id.
    /// </summary>
    public void SaveMapPool(CastMapPool original, CastMapPool draft) => Change(data =>
    {
        var current = data.MapPools.Find(p => p.Id == draft.Id);
        if (!Same(current, original)) throw new InvalidDataException(UiText.T("Dieser Mappool wurde inzwischen geändert. Fenster schließen und erneut öffnen."));
        data.MapPools.RemoveAll(p => p.Id == draft.Id); data.MapPools.Add(draft);
    });
    public void DeleteMapPool(CastMapPool original) => Change(data =>
    {
        var current = data.MapPools.Find(p => p.Id == original.Id);
        if (!Same(current, original)) throw new InvalidDataException(UiText.T("Dieser Mappool wurde inzwischen geändert. Bitte erneut auswählen."));
        // A pool still referenced by any match cannot be deleted, even if that match is not
        // active.
        if (data.Matches.Any(m => m.MapPoolId == original.Id)) throw new InvalidDataException(UiText.T("Dieser Mappool wird noch von einem Match verwendet."));
        data.MapPools.RemoveAll(p => p.Id == original.Id);
    });
    public void SaveMap(CastMap original, CastMap draft) => Change(data =>
    {
        if (!Same(data.Maps.Find(m => m.Id == draft.Id), original)) throw new InvalidDataException(UiText.T("Diese Map wurde inzwischen geändert. Fenster schließen und erneut öffnen."));
        data.Maps.RemoveAll(m => m.Id == draft.Id); data.Maps.Add(draft);
    });
    /// <summary>
    /// Pool usage is checked before the snapshot comparison, and match usage after it. A map counts
    /// as used when it is played in a match or appears in its veto history.
    /// </summary>
    public void DeleteMap(CastMap original) => Change(data =>
    {
        if (data.MapPools.Any(p => p.MapIds.Contains(original.Id))) throw new InvalidDataException(UiText.T("Diese Map wird noch in einem Mappool verwendet."));
        if (!Same(data.Maps.Find(m => m.Id == original.Id), original)) throw new InvalidDataException(UiText.T("Die Map wurde inzwischen geändert. Bitte erneut auswählen."));
        if (data.Matches.Any(m => m.MapIds.Contains(original.Id) || m.Vetos.Any(v => v.MapId == original.Id))) throw new InvalidDataException(UiText.T("Diese Map wird noch in einem Match verwendet."));
        data.Maps.RemoveAll(m => m.Id == original.Id);
    });
    public void DeleteTeam(CastTeam original) => Change(data =>
    {
        if (!Same(data.Teams.Find(t => t.Id == original.Id), original)) throw new InvalidDataException(UiText.T("Das Team wurde inzwischen geändert. Bitte erneut auswählen."));
        // A team that plays in any match cannot be deleted.
        if (data.Matches.Any(m => m.TeamA == original.Id || m.TeamB == original.Id)) throw new InvalidDataException(UiText.T("Dieses Team wird noch in einem Match verwendet."));
        data.Teams.RemoveAll(t => t.Id == original.Id);
        foreach (var player in data.Players.Where(p => p.TeamId == original.Id)) player.TeamId = null;   // Unassigned, but not deleted.
    });
    public void DeleteMatch(CastMatch original) => Change(data =>
    {
        if (!Same(data.Matches.Find(m => m.Id == original.Id), original)) throw new InvalidDataException(UiText.T("Das Match wurde inzwischen geändert. Bitte erneut auswählen."));
        data.Matches.RemoveAll(m => m.Id == original.Id);
        // Clearing the active id keeps the library valid, since the active match must exist.
        if (data.ActiveMatchId == original.Id) data.ActiveMatchId = null;
    });
    /// <summary>
    /// Only assigns players who are currently without a team. Moving a player between teams needs
    /// SaveTeam or an import. The target team's existence is checked by Save's validation.
    /// </summary>
    public void AssignPlayer(string steamId, string? teamId) => Change(data =>
    {
        var player = data.Players.Single(p => p.SteamId == steamId);
        if (!string.IsNullOrEmpty(player.TeamId)) throw new InvalidDataException(UiText.T("Der Spieler gehört inzwischen zu einem Team."));
        player.TeamId = teamId;
    });
    /// <summary>
    /// The Steam id list excludes coaches, so only playing roster members reach the HUD.
    /// </summary>
    static HudTeamInfo TeamInfo(CastLibrary data, string id, int wins) { var team = data.Teams.Single(t => t.Id == id); return new() { Id = team.Id, Name = team.Name, ShortName = team.ShortName, Logo = team.Logo, Wins = wins, SteamIds = data.Players.Where(p => p.TeamId == id && !p.IsCoach).Select(p => p.SteamId).ToList() }; }

    /// <summary>
    /// Returns now when the editor left the value as before. Otherwise the stored value must still
    /// equal before, and after wins. For example, before "A", after "A", now "B" gives "B"; before
    /// "A", after "C", now "A" gives "C"; before "A", after "C", now "B" throws. Even now "C"
    /// throws, because now differs from before.
    /// </summary>
    internal static T ThreeWayMerge<T>(T before, T after, T now)
    {
        if (Same(before, after)) return now;
        if (!Same(before, now)) throw new InvalidDataException(UiText.T("Diese Einstellung wurde inzwischen geändert. Bitte erneut versuchen."));
        return after;
    }
    /// <summary>
    /// Returning false for a match id stops automatic score updates for that match. When no
    /// delegate is set, updates are allowed.
    /// </summary>
    public Func<string, bool>? AutomaticResultPermission { get; set; }
    public event Action<string?>? AutomaticResultChanged;

    /// <summary>
    /// Writes live CS2 scores into the active match's per-map results when every condition holds.
    /// It always returns the library it loaded, changed or not.
    /// </summary>
    public CastLibrary ApplyGameResult(GameState? game)
    {
        CastLibrary data;
        bool changed = false;
        lock (editGate)
        {
            data = Load();
            var match = data.Matches.Find(m => m.Id == data.ActiveMatchId);
            // No update happens without an active match, without a game, outside the Live and
            // GameOver phases, in a read-only workspace, or when the permission delegate refuses.
            // A null game fails the phase test because its phase is null.
            if (match is null || game?.Phase is not MatchPhase.Live and not MatchPhase.GameOver ||
                WorkspaceReadOnly || AutomaticResultPermission?.Invoke(match.Id) is false) return data;
            // The CS2 code must match exactly, case included, and the map must be in the match's
            // playing order.
            var map = data.Maps.Find(m => m.GameName == game.Map && match.MapIds.Contains(m.Id));
            if (map is null || match.Vetos.Any(v => v.MapId == map.Id && v.Type == MapDecisionKind.Ban)) return data;
            // A match with manual wins other than 0–0 and no result list is left alone. A 0–0
            // manual match switches to per-map results on the next line.
            if (match.MapResults is null && (match.WinsA != 0 || match.WinsB != 0)) return data;
            match.MapResults ??= [];
            var result = match.MapResults.Find(r => r.MapId == map.Id);
            // Completed results are final and never overwritten automatically.
            if (result?.Status == MapResultStatus.Completed) return data;
            var resolved = TeamRecognition.Resolve(game, data);
            int? scoreA = null, scoreB = null;
            // Scores are assigned only when both sides resolve to two different library teams and
            // both scores are non-negative. For example, if CT resolves to TeamB with CT score 10
            // and T score 7, then scoreA is 7 and scoreB is 10.
            if (resolved.Ct.TeamId is { } ct && resolved.T.TeamId is { } t && ct != t &&
                game.Ct?.Score is >= 0 && game.T?.Score is >= 0)
            {
                scoreA = ct == match.TeamA ? game.Ct.Score : game.T.Score;
                scoreB = ct == match.TeamB ? game.Ct.Score : game.T.Score;
            }
            // Scores never move backwards. A lower reading than the stored one, such as after a
            // reconnect, is ignored.
            if (result is not null && ((scoreA is not null && scoreA < result.ScoreA) || (scoreB is not null && scoreB < result.ScoreB))) return data;
            // A map is marked completed only with known scores and a winner; a tied or unresolved
            // end is skipped.
            if (game.Phase == MatchPhase.GameOver && (scoreA is null || scoreB is null || scoreA == scoreB)) return data;
            var status = game.Phase == MatchPhase.GameOver ? MapResultStatus.Completed : MapResultStatus.Live;
            // An unknown score keeps the previously stored value, so a live update without team
            // resolution does not erase it.
            scoreA ??= result?.ScoreA; scoreB ??= result?.ScoreB;
            // When nothing would change, the method returns before writing, so no file write and
            // no events happen.
            if (result is not null && result.Status == status && result.ScoreA == scoreA && result.ScoreB == scoreB) return data;
            result ??= new CastMapResult { MapId = map.Id };
            if (!match.MapResults.Contains(result)) match.MapResults.Add(result);
            result.Status = status; result.ScoreA = scoreA; result.ScoreB = scoreB;
            // If the new result would break the series rules, for example a fourth win in a BO5,
            // Validate throws and nothing is saved.
            Validate(data);
            Save(data);
            changed = true;
        }
        if (changed) AutomaticResultChanged?.Invoke(data.ActiveMatchId);
        if (changed) Changed?.Invoke();
        return data;
    }
    /// <summary>
    /// Trims the name and returns null for null, empty, over-long or control-character names. It
    /// also returns null for anything that only names a side: spaces, hyphens and underscores are
    /// removed and the rest is lowercased before comparing. For example, "Counter-Terrorists" and
    /// "Team_CT" give null, while " Red Fox " gives "Red Fox".
    /// </summary>
    public static string? LiveRosterTeamName(string? name)
    {
        var trimmed = name?.Trim();
        if (trimmed is null || trimmed.Length is <= 0 or > 100 || trimmed.Any(char.IsControl)) return null;
        // CS2 side names (ct/t/counter-terrorist/terrorist etc.) are indicators,
        // not valid club/team names.
        var key = trimmed.Replace(" ", "").Replace("-", "").Replace("_", "").ToLowerInvariant();
        return key is "ct" or "t" or "counterterrorist" or "counterterrorists" or "terrorist" or "terrorists" or "terroristen" or "antiterroristen" or "teamct" or "teamt" or "teamcounterterrorists" or "teamterrorists" ? null : trimmed;
    }
    /// <summary>
    /// Accepts only a live snapshot received between 5 seconds in the future and 15 seconds in the
    /// past, with a game, a map and at least one player. The result is the snapshot's signature.
    /// </summary>
    static string LiveRosterContext(LiveSnapshot? snapshot)
    {
        // A snapshot without a receive time gets an age of TimeSpan.MaxValue and always fails the
        // freshness window.
        var age = snapshot?.ReceivedAt is { } received ? DateTimeOffset.UtcNow - received : TimeSpan.MaxValue;
        if (snapshot?.Freshness != DataFreshness.Live || snapshot.Game is not { } game ||
            age > TimeSpan.FromSeconds(15) || age < TimeSpan.FromSeconds(-5) ||
            string.IsNullOrWhiteSpace(game.Map) || game.Players.IsDefaultOrEmpty)
            throw new InvalidDataException(UiText.T("Keine aktuellen CS2-Kaderdaten vorhanden. Als Zuschauer verbinden und erneut laden."));
        return LiveRosterSignature(snapshot);
    }
    /// <summary>
    /// Serializes the session, map, observing player, filtered side names, series length and every
    /// player's id, name and side into one string. Players are sorted by Steam id, then side, so
    /// feed order does not matter, but any roster, name or side change does.
    /// </summary>
    static string LiveRosterSignature(LiveSnapshot snapshot) =>
        JsonSerializer.Serialize(new
        {
            snapshot.SessionId,
            snapshot.Game!.Map,
            snapshot.Game.Provider?.SteamId,
            Ct = LiveRosterTeamName(snapshot.Game.Ct?.Name),
            T = LiveRosterTeamName(snapshot.Game.T?.Name),
            snapshot.Game.MatchesToWinSeries,
            Players = snapshot.Game.Players.OrderBy(p => p.SteamId, StringComparer.Ordinal).ThenBy(p => p.Side)
                .Select(p => new { p.SteamId, p.Name, p.Side })
        });

    /// <summary>
    /// Builds an import plan on a deep copy of the library and writes nothing. The result carries
    /// the copy's teams, players and match together with the before snapshot and signature that
    /// CommitLiveRosterImport checks again.
    /// </summary>
    public LiveRosterImportPlan PrepareLiveRosterImport(LiveSnapshot snapshot, string? ctTeamId, string? ctName, string? tTeamId, string? tName, bool overwriteNames = false, LiveSnapshot? expectedSnapshot = null, bool useCtGameTeam = false, bool useTGameTeam = false, CastMatch? matchDraft = null, string? existingMatchId = null, bool includeCurrentMap = false)
    {
        lock (editGate)
        {
            var expectedContext = LiveRosterContext(snapshot);
            // When the caller already showed a preview, its snapshot must produce the same
            // signature as the current one.
            if (expectedSnapshot is not null && LiveRosterSignature(expectedSnapshot) != expectedContext)
                throw new InvalidDataException(UiText.T("CS2-Spieler, Seiten oder Match wurden inzwischen geändert. Vorschau erneut laden."));
            var before = Load();
            // before stays untouched as the comparison baseline; all edits below go to the
            // serialized copy.
            var data = JsonSerializer.Deserialize<CastLibrary>(JsonSerializer.Serialize(before, Json), Json)!;
            var notes = new List<string>();
            // Create the selected teams lazily. Cancelling or failing validation must
            // never leave empty teams behind; the same working snapshot is also validated
            // and returned as the rollback target for Apply CS2 data.
            CastTeam EnsureTeam(string? id, string? name, bool useGameTeam, string? gameName)
            {
                // With useGameTeam, the CS2 side name chosen by the game decides. One existing
                // team with that trimmed name, compared case-insensitively, is reused. Several
                // matches throw, and none falls through to creating a new team with id ignored.
                if (useGameTeam)
                {
                    name = LiveRosterTeamName(gameName) ?? throw new InvalidDataException(UiText.T("Für diese Seite ist kein Teamname aus CS2 verfügbar. Spieler erneut laden oder den Teamnamen manuell bearbeiten."));
                    var matches = data.Teams.Where(t => t.Name.Trim().Equals(name, StringComparison.OrdinalIgnoreCase)).ToArray();
                    if (matches.Length > 1) throw new InvalidDataException(UiText.T("Mehrere Teams haben den CS2-Teamnamen. Bitte das gewünschte vorhandene Team ausdrücklich auswählen."));
                    if (matches.Length == 1) { notes.Add(UiText.F("Vorhandenes Team aus CS2 verwenden: {0}.", matches[0].Name)); return matches[0]; }
                    // Without an unambiguous existing team, CS2 supplies the importable name.
                    id = null;
                }
                // An explicit team id always wins over the typed name, but the team must still
                // exist.
                if (!string.IsNullOrEmpty(id)) return data.Teams.Find(t => t.Id == id) ?? throw new InvalidDataException(UiText.T("Das gewählte Team existiert nicht mehr."));
                name = name?.Trim() ?? "";
                if (name.Length is <= 0 or > 100) throw new InvalidDataException(UiText.T("Für neue Teams einen Namen mit höchstens 100 Zeichen eingeben."));
                // A new typed name must not silently create a duplicate of an existing
                // team. Ask for an explicit selection instead.
                if (data.Teams.Any(t => t.Name.Trim().Equals(name, StringComparison.OrdinalIgnoreCase))) throw new InvalidDataException(UiText.T("Ein Team mit diesem Namen existiert bereits. Bitte das vorhandene Team auswählen."));
                // The short name is the first 16 characters of the name; a 20-character name keeps
                // its first 16.
                var team = new CastTeam { Name = name, ShortName = name[..Math.Min(16, name.Length)] };
                data.Teams.Add(team); notes.Add(UiText.F("Neues Team: {0}.", name)); return team;
            }
            // CT is resolved before T, and a newly created CT team is already in data. If both
            // sides take the same game name, the T lookup finds that team and the distinct-team
            // check below throws.
            var ct = EnsureTeam(ctTeamId, ctName, useCtGameTeam, snapshot.Game?.Ct?.Name); var t = EnsureTeam(tTeamId, tName, useTGameTeam, snapshot.Game?.T?.Name);
            if (ct.Id == t.Id) throw new InvalidDataException(UiText.T("CT und T müssen unterschiedlichen Teams zugeordnet werden."));
            var imported = new List<CastPlayer>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var source in snapshot.Game!.Players)
            {
                // Only entries on the CT or T side are imported.
                if (source.Side is not (TeamSide.CounterTerrorists or TeamSide.Terrorists)) continue;
                var id = source.SteamId;
                // Entries whose id fails the same Steam id rule as Validate are skipped with a
                // note instead of failing the import.
                if (id is null || id.Length != 17 || !id.All(char.IsAsciiDigit) || !ulong.TryParse(id, out var numericId) || numericId <= 76561197960265728UL)
                { notes.Add(UiText.T("Ein Eintrag ohne gültige Steam-ID wurde ausgelassen (zum Beispiel ein Bot).")); continue; }
                // A repeated Steam id in one feed throws instead of silently picking one side.
                if (!seen.Add(id)) throw new InvalidDataException(UiText.T("Eine Steam-ID kommt mehrfach in den CS2-Daten vor. Bitte erneut laden."));
                var side = source.Side!.Value;
                var team = side == TeamSide.CounterTerrorists ? ct : t;
                var existingPlayer = data.Players.Find(p => p.SteamId == id);
                var name = source.Name?.Trim();
                // A missing or over-long CS2 name is tolerated only for players already in the
                // library, who keep their stored name. Unknown players are skipped.
                if (string.IsNullOrWhiteSpace(name) || name.Length > 100)
                {
                    if (existingPlayer is null) { notes.Add(UiText.F("Steam-ID {0}: kein gültiger Spielername, Eintrag ausgelassen.", id)); continue; }
                    name = existingPlayer.Name;
                }
                var player = existingPlayer ?? new CastPlayer { SteamId = id, Name = name };
                if (existingPlayer is null) { data.Players.Add(player); notes.Add(UiText.F("Neuer Spieler: {0}.", name)); }
                else if (player.TeamId != team.Id) notes.Add(UiText.F("Kaderwechsel: {0} von {1} zu {2}.", player.Name, data.Teams.Find(t => t.Id == player.TeamId)?.Name ?? UiText.T("Ohne Team"), team.Name));
                // Names are replaced only on request and only when they differ, each time with a
                // note.
                if (overwriteNames && player.Name != name) { notes.Add(UiText.F("Spielername überschreiben: {0} → {1}.", player.Name, name)); player.Name = name; }
                // Every imported player is moved to the team of their current side. Library
                // players absent from the feed keep their existing team.
                player.TeamId = team.Id; imported.Add(player);
            }
            // Both chosen teams need at least one valid imported player, so a half-empty feed
            // cannot produce a one-sided roster.
            if (!imported.Any(p => p.TeamId == ct.Id) || !imported.Any(p => p.TeamId == t.Id))
                throw new InvalidDataException(UiText.T("Für beide Seiten werden Spieler mit gültiger Steam-ID benötigt. Als Zuschauer vollständige Kaderdaten empfangen."));
            CastMatch? matchAssignment = null;
            if (matchDraft is not null && existingMatchId is not null) throw new InvalidDataException(UiText.T("Entweder ein neues Match anlegen oder ein vorhandenes Match auswählen."));
            if (existingMatchId is not null)
            {
                matchAssignment = data.Matches.Find(m => m.Id == existingMatchId) ?? throw new InvalidDataException(UiText.T("Das gewählte Match existiert nicht mehr."));
                // The existing match's two teams must equal the CT and T teams as a set, in either
                // order.
                if (!new HashSet<string>([matchAssignment.TeamA, matchAssignment.TeamB], StringComparer.Ordinal).SetEquals([ct.Id, t.Id]))
                    throw new InvalidDataException(UiText.T("Die gewählten Teams stimmen nicht mit den Gegnern des vorhandenen Matches überein."));
                notes.Add(UiText.T("Vorhandenes Match verwenden. Name, Format, Startzeit, Wettbewerb, Maps, Veto und Ergebnisse bleiben erhalten; Kader werden ergänzt."));
            }
            else if (matchDraft is not null)
            {
                var name = matchDraft.Name?.Trim();
                // Match names may be up to 200 characters, twice the limit used for teams and
                // players.
                if (string.IsNullOrWhiteSpace(name) || name.Length > 200 || name.Any(char.IsControl)) throw new InvalidDataException(UiText.T("Für das Match einen Namen mit höchstens 200 Zeichen eingeben."));
                if (matchDraft.BestOf is not (1 or 3 or 5 or 7)) throw new InvalidDataException(UiText.T("Matchformat muss BO1, BO3, BO5 oder BO7 sein."));
                var pool = data.MapPools.Find(p => p.Id == matchDraft.MapPoolId) ?? throw new InvalidDataException(UiText.T("Einen vorhandenen Mappool auswählen."));
                var mapIds = new List<string>();
                if (includeCurrentMap)
                {
                    // CS2 codes are unique ignoring case, so SingleOrDefault finds at most one
                    // map. The map must be in the chosen pool.
                    var current = data.Maps.SingleOrDefault(m => m.GameName.Equals(snapshot.Game?.Map, StringComparison.OrdinalIgnoreCase));
                    if (current is null || !pool.MapIds.Contains(current.Id))
                        throw new InvalidDataException(UiText.F("Map {0} fehlt im gewählten Mappool. Stammdaten/Pool ergänzen oder Mapübernahme abwählen.", snapshot.Game?.Map ?? ""));
                    mapIds.Add(current.Id);
                }
                // The CT team becomes TeamA and the T team becomes TeamB. The empty result list
                // puts the new match in per-map result mode.
                matchAssignment = new CastMatch { Name = name, TeamA = ct.Id, TeamB = t.Id, BestOf = matchDraft.BestOf, MapPoolId = pool.Id, StartsAt = matchDraft.StartsAt, CompetitionId = matchDraft.CompetitionId, SeasonId = matchDraft.SeasonId, CompetitionSectionId = matchDraft.CompetitionSectionId, CompetitionRound = matchDraft.CompetitionRound, MapIds = mapIds, MapResults = [] };
                data.Matches.Add(matchAssignment);
                notes.Add(UiText.F("Neues Match: {0}.", matchAssignment.Name));
            }
            // The import never changes the active match; the user activates an
            // imported match from the match list.
            if (matchAssignment is not null)
                notes.Add(UiText.T("Das aktive Match bleibt unverändert. Das importierte Match kann anschließend in der Matchliste geöffnet werden."));
            // Validating the copy surfaces every rule violation while previewing, before anything
            // reaches disk.
            Validate(data);
            // Directory pins the plan to this workspace, Context holds the signature the commit
            // compares, and ExistingMatch tells the commit whether to add a match.
            return new LiveRosterImportPlan { Before = before, Directory = directory, Context = expectedContext, Teams = [ct, t], Players = imported, Notes = notes, Match = matchAssignment, ExistingMatch = existingMatchId is not null };
        }
    }

    /// <summary>
    /// InWorkspace holds the lock while Change reenters it, so the workspace check, the freshness
    /// check, all rechecks and the write form one critical section.
    /// </summary>
    public void CommitLiveRosterImport(LiveRosterImportPlan plan, LiveSnapshot snapshot)
    {
        InWorkspace(plan.Directory, () =>
        {
            // Read-only is refused up front, before any comparison runs.
            if (WorkspaceReadOnly) throw new InvalidDataException(UiText.T("Zum Übernehmen werden Bearbeitungsrechte benötigt."));
            if (LiveRosterContext(snapshot) != plan.Context) throw new InvalidDataException(UiText.T("CS2-Spieler, Seiten oder Match wurden inzwischen geändert. Vorschau erneut laden."));
            Change(data =>
            {
                // The active match and its two teams must be exactly as they were when previewed.
                if (data.ActiveMatchId != plan.Before.ActiveMatchId) throw new InvalidDataException(UiText.T("Das aktive Match wurde gewechselt. Vorschau erneut laden."));
                var previousActive = plan.Before.Matches.Find(m => m.Id == plan.Before.ActiveMatchId);
                var currentActive = data.Matches.Find(m => m.Id == data.ActiveMatchId);
                if (previousActive?.TeamA != currentActive?.TeamA || previousActive?.TeamB != currentActive?.TeamB)
                    throw new InvalidDataException(UiText.T("Die Match-Teams wurden geändert. Vorschau erneut laden."));
                if (plan.Match is not null)
                {
                    // The match draft must still belong to the same teams, and the
                    // selected pool must not have changed between preview and commit.
                    if (!new HashSet<string>([plan.Match.TeamA, plan.Match.TeamB], StringComparer.Ordinal).SetEquals(plan.Teams.Select(t => t.Id)))
                        throw new InvalidDataException(UiText.T("Die gewählten Teams stimmen nicht mit den Gegnern des vorhandenen Matches überein."));
                    var beforeMatch = plan.Before.Matches.Find(m => m.Id == plan.Match.Id);
                    var currentMatch = data.Matches.Find(m => m.Id == plan.Match.Id);
                    // Preview drafts get a generated id; existing-match imports keep theirs.
                    if (plan.ExistingMatch)
                    {
                        // For an existing match, the plan's copy, the before copy and the stored
                        // copy must all serialize identically.
                        if (beforeMatch is null || !Same(plan.Match, beforeMatch) || !Same(currentMatch, beforeMatch))
                            throw new InvalidDataException(UiText.T("Das Match wurde inzwischen geändert. Vorschau erneut erstellen."));
                    }
                    else
                    {
                        // A new match id may exist neither in the baseline nor now. Its
                        // competition context, pool and chosen maps must be unchanged since the
                        // preview.
                        if (beforeMatch is not null || currentMatch is not null) throw new InvalidDataException(UiText.T("Dieses Match wurde inzwischen importiert."));
                        CheckCompetitionContext(plan.Before, data, plan.Match);
                        if (!Same(data.MapPools.Find(p => p.Id == plan.Match.MapPoolId), plan.Before.MapPools.Find(p => p.Id == plan.Match.MapPoolId)) ||
                            plan.Match.MapIds.Any(id => !Same(data.Maps.Find(m => m.Id == id), plan.Before.Maps.Find(m => m.Id == id))))
                            throw new InvalidDataException(UiText.T("Der Mappool oder eine übernommene Map wurde inzwischen geändert. Vorschau erneut erstellen."));
                    }
                }
                // Every team and its roster must be unchanged. For a team that is new in the plan,
                // no team with the same trimmed name, ignoring case, may have appeared meanwhile.
                foreach (var team in plan.Teams) if (!Same(data.Teams.Find(t => t.Id == team.Id), plan.Before.Teams.Find(t => t.Id == team.Id)) ||
                    !Same(data.Players.Where(p => p.TeamId == team.Id).ToArray(), plan.Before.Players.Where(p => p.TeamId == team.Id).ToArray()) ||
                    (!plan.Before.Teams.Any(t => t.Id == team.Id) && data.Teams.Any(t => t.Name.Trim().Equals(team.Name.Trim(), StringComparison.OrdinalIgnoreCase))))
                    throw new InvalidDataException(UiText.T("Ein Team oder Kader wurde inzwischen geändert. Vorschau erneut laden."));
                // Every imported player must still equal their baseline copy; players absent at
                // preview time must still be absent.
                foreach (var player in plan.Players) if (!Same(data.Players.Find(p => p.SteamId == player.SteamId), plan.Before.Players.Find(p => p.SteamId == player.SteamId))) throw new InvalidDataException(UiText.T("Ein Spieler wurde inzwischen geändert. Vorschau erneut laden."));
                // Teams and players are replaced by id and Steam id. The match is added only when
                // it is new; an existing match is left untouched.
                foreach (var team in plan.Teams) { data.Teams.RemoveAll(t => t.Id == team.Id); data.Teams.Add(team); }
                foreach (var player in plan.Players) { data.Players.RemoveAll(p => p.SteamId == player.SteamId); data.Players.Add(player); }
                if (plan.Match is not null && !plan.ExistingMatch) data.Matches.Add(plan.Match);
            });
            return true;
        });
    }
    /// <summary>
    /// Builds an import plan for an externally sourced match on a detached copy. It matches teams
    /// and players by their external and Steam ids, reuses a prior match with the same source ids,
    /// and returns the before and after libraries for CommitImport.
    /// </summary>
    public MatchImportPlan PrepareImport(ImportedMatch source, string poolId, int bestOf, bool includeMaps, bool overwritePlayers = false, CastMatch? competitionAssignment = null)
    {
        var before = Load();
        var data = JsonSerializer.Deserialize<CastLibrary>(JsonSerializer.Serialize(before))!;
        if (string.IsNullOrWhiteSpace(source.FaceitId)) throw new InvalidDataException(UiText.T("FACEIT-Match-ID fehlt."));
        // A prior match is found by FaceitId, ignoring case, or by a non-null DachcsId. Two
        // different hits throw.
        var priorMatches = data.Matches.Where(m => string.Equals(m.FaceitId, source.FaceitId, StringComparison.OrdinalIgnoreCase) || (source.DachcsId is not null && m.DachcsId == source.DachcsId)).ToArray();
        if (priorMatches.Length > 1) throw new InvalidDataException(UiText.T("Quellkennungen verweisen auf verschiedene Matches."));
        var prior = priorMatches.SingleOrDefault();
        // A match found only through DachcsId must also carry the same FaceitId. Conflicting
        // DachcsIds throw too.
        if (prior is not null && (!string.Equals(prior.FaceitId, source.FaceitId, StringComparison.OrdinalIgnoreCase) ||
            (prior.DachcsId is not null && source.DachcsId is not null && prior.DachcsId != source.DachcsId)))
            throw new InvalidDataException(UiText.T("Die Match-Quellkennungen widersprechen sich."));
        if (source.Teams.Length != 2) throw new InvalidDataException(UiText.T("Genau zwei Teams erforderlich."));
        // A prior match keeps its own pool. Only new matches use poolId, and they require it to
        // exist.
        var pool = data.MapPools.SingleOrDefault(p => p.Id == (prior?.MapPoolId ?? poolId));
        if (prior is null && pool is null) throw new InvalidDataException(UiText.T("Einen vorhandenen Mappool auswählen."));
        var notes = new List<string>(); var ids = new List<string>(); var sourceIds = new HashSet<string>();
        foreach (var st in source.Teams)
        {
            // Teams are found only by external ids, never by name. Without a hit a new team is
            // created from the source name, and the note warns when a same-named team already
            // exists.
            var candidates = data.Teams.Where(t => string.Equals(t.FaceitId, st.FaceitId, StringComparison.OrdinalIgnoreCase) || (st.DachcsId is not null && t.DachcsId == st.DachcsId)).ToArray();
            if (candidates.Length > 1) throw new InvalidDataException(UiText.T("Quellkennungen verweisen auf verschiedene lokale Teams."));
            var team = candidates.SingleOrDefault();
            if (team is null) { team = new CastTeam { Name = st.Name, ShortName = st.Name[..Math.Min(16, st.Name.Length)] }; data.Teams.Add(team); notes.Add(UiText.F(UiText.T("Neues Team: {0}."), team.Name) + (before.Teams.Any(t => t.Name.Equals(team.Name, StringComparison.OrdinalIgnoreCase)) ? UiText.T(" Ein gleichnamiges Team ohne passende Quellkennung bleibt separat erhalten.") : "")); }
            else notes.Add(UiText.F(UiText.T("Vorhandenes Team: {0}. Lokaler Name und Bilder bleiben erhalten."), team.Name));
            // Stored external ids must agree with the source. FaceitId is then set, while DachcsId
            // and the logo only fill empty fields, so local names and images are kept.
            if ((team.FaceitId is not null && !team.FaceitId.Equals(st.FaceitId, StringComparison.OrdinalIgnoreCase)) || (team.DachcsId is not null && st.DachcsId is not null && team.DachcsId != st.DachcsId)) throw new InvalidDataException(UiText.T("Die externen Teamkennungen widersprechen der lokalen Zuordnung."));
            team.FaceitId = st.FaceitId; team.DachcsId ??= st.DachcsId; team.Logo ??= LocalMedia(st.Image);
            ids.Add(team.Id);
            if (st.Players.Length == 0) notes.Add(UiText.F(UiText.T("{0}: Die Quelle liefert keinen Kader."), team.Name));
            foreach (var sp in st.Players)
            {
                // Players with ids failing the Steam id rule are skipped with a note.
                if (sp.SteamId.Length != 17 || !sp.SteamId.All(char.IsAsciiDigit) || !ulong.TryParse(sp.SteamId, out var steamNumber) || steamNumber <= 76561197960265728UL) { notes.Add(UiText.F(UiText.T("{0}: keine gültige Steam-ID64, Spieler wird ausgelassen."), sp.Name)); continue; }
                // The duplicate check spans both teams' players, so one person listed on both
                // sides throws.
                if (!sourceIds.Add(sp.SteamId)) throw new InvalidDataException(UiText.T("Ein Spieler kommt mehrfach im gelieferten Kader vor."));
                var p = data.Players.SingleOrDefault(x => x.SteamId == sp.SteamId);
                if (p is null) { p = new CastPlayer { SteamId = sp.SteamId, Name = sp.Name }; data.Players.Add(p); }
                else if (p.TeamId != team.Id) notes.Add(UiText.F(UiText.T("Kaderwechsel: {0} von {1} zu {2}."), p.Name, data.Teams.Find(t => t.Id == p.TeamId)?.Name ?? UiText.T("Ohne Team"), team.Name));
                // With overwritePlayers, name and image are replaced only for players that existed
                // before the import. The image is replaced only when the source offers a local
                // media path.
                if (overwritePlayers && before.Players.Any(x => x.SteamId == sp.SteamId))
                {
                    if (p.Name != sp.Name) notes.Add(UiText.F(UiText.T("Spielername überschreiben: {0} → {1} ({2})."), p.Name, sp.Name, sp.SteamId));
                    p.Name = sp.Name;
                    var importedAvatar = LocalMedia(sp.Image);
                    if (importedAvatar is not null && importedAvatar != p.Avatar) { notes.Add(UiText.F(UiText.T("Spielerbild ersetzen: {0} ({1})."), p.Name, p.SteamId)); p.Avatar = importedAvatar; }
                }
                // Every listed player moves to this team, and an empty avatar is filled from the
                // source.
                p.TeamId = team.Id; p.Avatar ??= LocalMedia(sp.Image);
                if (sp.IsSubstitute) notes.Add(UiText.F(UiText.T("Ersatzspieler: {0} wird in den Kader von {1} übernommen."), p.Name, team.Name));
            }
        }
        // Both source teams must map to two different local teams.
        if (ids.Distinct().Count() != 2) throw new InvalidDataException(UiText.T("Beide Gegner würden demselben Team zugeordnet."));
        var mapIds = new List<string>();
        // Maps are taken only for a new match and only when requested. Each code, ignoring case,
        // must exist and be in the pool.
        if (prior is null && includeMaps) foreach (var name in source.Maps) { var map = data.Maps.SingleOrDefault(m => m.GameName.Equals(name, StringComparison.OrdinalIgnoreCase)); if (map is null || !pool!.MapIds.Contains(map.Id)) throw new InvalidDataException(UiText.F(UiText.T("Map {0} fehlt im gewählten Mappool. Stammdaten/Pool ergänzen oder Mapübernahme abwählen."), name)); mapIds.Add(map.Id); }
        // A new match is named "<first team> – <second team>". The first source team becomes
        // TeamA.
        var match = prior ?? new CastMatch { Name = source.Teams[0].Name + " – " + source.Teams[1].Name, FaceitId = source.FaceitId, DachcsId = source.DachcsId, TeamA = ids[0], TeamB = ids[1], BestOf = bestOf, MapPoolId = pool!.Id, MapIds = mapIds, MapResults = [] };
        if (prior is null)
        {
            // A competition assignment applies only to new matches; a prior match keeps its own.
            if (competitionAssignment is not null)
            {
                match.CompetitionId = competitionAssignment.CompetitionId;
                match.SeasonId = competitionAssignment.SeasonId;
                match.CompetitionSectionId = competitionAssignment.CompetitionSectionId;
                match.CompetitionRound = competitionAssignment.CompetitionRound;
            }
            data.Matches.Add(match);
        }
        else
        {
            // An explicit retry wires FACEIT/DACHCS ids onto an old local draft.
            // Never overwrite a locally chosen opponent mapping or gameplay result.
            if (!new HashSet<string>(ids).SetEquals([match.TeamA, match.TeamB]))
                throw new InvalidDataException(UiText.T("Die Gegner stimmen nicht mit dem vorhandenen Match überein."));
            match.DachcsId ??= source.DachcsId;
            notes.Add(UiText.T("Erneuter Import: vorhandenes Match wird verwendet. Name, Format, Pool, Maps, Veto und Ergebnisse bleiben erhalten; Kader werden ergänzt."));
        }
        // A delivered start time overwrites the stored one even for prior matches. The note shows
        // it converted to local time.
        if (source.StartsAt is { } startsAt) { match.StartsAt = startsAt; notes.Add(UiText.F(UiText.T("Matchstart übernehmen: {0:dd.MM.yyyy HH:mm zzz}."), startsAt.ToLocalTime())); }
        Validate(data);
        notes.Add(UiText.T("Das aktive Match bleibt unverändert. Bestehende Spieler außerhalb des gelieferten Kaders werden nicht entfernt."));
        return new() { Before = before, After = data, Match = match, Notes = notes };
    }
    /// <summary>
    /// Accepts only a PNG or JPEG path in the form ImportImage returns. Other values, such as
    /// remote URLs or GIF paths, become null and are never stored through this method.
    /// </summary>
    static string? LocalMedia(string? path) => path is not null && Regex.IsMatch(path, "^/cast-media/[a-f0-9]{64}\\.(png|jpg)$") ? path : null;
    public void CommitImport(MatchImportPlan plan) => Change(data =>
    {
        // The preview may wait on a network. Never reapply its old snapshot if
        // tournament data changed while that request was in flight.
        CheckCompetitionContext(plan.Before, data, plan.Match);
        // The target match must equal its baseline; for a new match both lookups give null.
        var previousMatch = plan.Before.Matches.Find(m => m.Id == plan.Match.Id);
        var currentMatch = data.Matches.Find(m => m.Id == plan.Match.Id);
        if (!Same(currentMatch, previousMatch)) throw new InvalidDataException(UiText.T("Das Match wurde inzwischen geändert. Vorschau erneut erstellen."));
        // No other match may have picked up the same FaceitId or DachcsId since the preview.
        if (data.Matches.Any(m => m.Id != plan.Match.Id && (string.Equals(m.FaceitId, plan.Match.FaceitId, StringComparison.OrdinalIgnoreCase) || (plan.Match.DachcsId is not null && m.DachcsId == plan.Match.DachcsId))))
            throw new InvalidDataException(UiText.T("Dieses Match wurde inzwischen importiert."));
        // The pool the match uses must be unchanged since the preview.
        if (!Same(data.MapPools.Find(p => p.Id == plan.Match.MapPoolId), plan.Before.MapPools.Find(p => p.Id == plan.Match.MapPoolId)))
            throw new InvalidDataException(UiText.T("Der Mappool wurde inzwischen geändert. Vorschau erneut erstellen."));
        foreach (var team in plan.Teams)
        {
            if (!Same(data.Teams.Find(t => t.Id == team.Id), plan.Before.Teams.Find(t => t.Id == team.Id)))
                throw new InvalidDataException(UiText.T("Ein Team wurde inzwischen geändert. Vorschau erneut erstellen."));
            if (!Same(data.Players.Where(p => p.TeamId == team.Id).ToArray(), plan.Before.Players.Where(p => p.TeamId == team.Id).ToArray()))
                throw new InvalidDataException(UiText.T("Ein Kader wurde inzwischen geändert. Vorschau erneut erstellen."));
            // No other team may have gained this team's external ids while the preview was open.
            if (data.Teams.Any(t => t.Id != team.Id && (string.Equals(t.FaceitId, team.FaceitId, StringComparison.OrdinalIgnoreCase) || (team.DachcsId is not null && t.DachcsId == team.DachcsId))))
                throw new InvalidDataException(UiText.T("Ein Team wurde inzwischen anderweitig importiert. Vorschau erneut erstellen."));
        }
        // Only players the preview actually changed are written, each after rechecking that it
        // still equals its baseline.
        foreach (var p in plan.After.Players.Where(p => !Same(p, plan.Before.Players.Find(b => b.SteamId == p.SteamId))))
        {
            if (!Same(data.Players.Find(x => x.SteamId == p.SteamId), plan.Before.Players.Find(x => x.SteamId == p.SteamId)))
                throw new InvalidDataException(UiText.T("Ein Spieler wurde inzwischen geändert. Vorschau erneut erstellen."));
            data.Players.RemoveAll(x => x.SteamId == p.SteamId); data.Players.Add(p);
        }
        // Teams replace their stored versions by id, then the match is replaced or added. It moves
        // to the end of the list either way.
        foreach (var t in plan.Teams) { data.Teams.RemoveAll(x => x.Id == t.Id); data.Teams.Add(t); }
        data.Matches.RemoveAll(m => m.Id == plan.Match.Id); data.Matches.Add(plan.Match);
    });
    // Recompute the refresh from the same source inside one lock-protected
    // write transaction.
    public void CommitMatchRefresh(CastMatch original, ImportedMatch source) => Change(data =>
    {
        // PrepareMatchRefresh loads again under the same reentrant lock, so its staleness check
        // and this write see the same library.
        var draft = PrepareMatchRefresh(original, source);
        data.Matches[data.Matches.FindIndex(m => m.Id == original.Id)] = draft;
    });

    // Build a validated replacement without writing. An empty FACEIT map list is not
    // an empty map pool. Keep the local selection until FACEIT has concrete maps.
    public CastMatch PrepareMatchRefresh(CastMatch original, ImportedMatch source)
    {
        var data = Load();
        // The caller's copy must still equal the stored match, otherwise the refresh restarts.
        if (!Same(data.Matches.Find(m => m.Id == original.Id), original)) throw new InvalidDataException(UiText.T("Dieses Match wurde inzwischen geändert. Aktualisierung erneut starten."));
        if (string.IsNullOrWhiteSpace(original.FaceitId) ||
            !string.Equals(original.FaceitId, source.FaceitId, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException(UiText.T("Die Antwort gehört nicht zum gespeicherten FACEIT-Match."));
        // Both local teams need FaceitIds, and together they must equal the source's two team ids
        // as a set, compared case-insensitively.
        var saved = new[] { original.TeamA, original.TeamB }
            .Select(id => data.Teams.Single(t => t.Id == id).FaceitId).ToArray();
        if (source.Teams.Length != 2 || saved.Any(string.IsNullOrWhiteSpace)
            || !saved.ToHashSet(StringComparer.OrdinalIgnoreCase)
                     .SetEquals(source.Teams.Select(t => t.FaceitId)))
            throw new InvalidDataException(UiText.T("Die FACEIT-Gegner stimmen nicht mit den gespeicherten Teams überein."));
        if (source.Maps.Length == 0)
            throw new InvalidDataException(UiText.T("Noch keine Maps geliefert. Die vorhandene Auswahl bleibt erhalten."));
        var pool = data.MapPools.Find(p => p.Id == original.MapPoolId)
            ?? throw new InvalidDataException(UiText.T("Zuerst einen Mappool im Match auswählen."));
        // The draft is a JSON deep copy, so the checks below never touch the caller's original.
        var draft = JsonSerializer.Deserialize<CastMatch>(JsonSerializer.Serialize(original))!;
        // A missing source start time keeps the stored one.
        draft.StartsAt = source.StartsAt ?? original.StartsAt;
        // A missing BestOf keeps the stored format, while an unsupported one rejects the whole
        // refresh.
        if (source.BestOf is not null)
        {
            if (source.BestOf is not (1 or 3 or 5 or 7))
                throw new InvalidDataException(UiText.T("Die Quelle liefert ein nicht unterstütztes Matchformat. Keine Änderungen übernommen."));
            draft.BestOf = source.BestOf.Value;
        }
        // Maps keep the source order. Each code must exist, ignoring case, and belong to the
        // match's pool.
        draft.MapIds = source.Maps.Select(name =>
        {
            var map = data.Maps.Find(m => m.GameName.Equals(name, StringComparison.OrdinalIgnoreCase));
            if (map is null || !pool.MapIds.Contains(map.Id)) throw new InvalidDataException(UiText.F(UiText.T("Map {0} fehlt im Mappool dieses Matches."), name));
            return map.Id;
        }).ToList();
        // Dropping a map that has result data is refused, so the user resets that result first.
        if (draft.MapResults?.Any(r => MatchResults.HasData(r) && !draft.MapIds.Contains(r.MapId)) == true)
            throw new InvalidDataException(UiText.T("Die neue Mapliste würde eine Map mit Ergebnis entfernen. Ergebnis zuerst ausdrücklich im Editor zurücksetzen."));
        // Removing a chosen map or playing a banned one would contradict the
        // existing decisions. Let the user inspect and resolve that explicitly.
        if (draft.Vetos.Any(v =>
                v.Type == MapDecisionKind.Ban
                    ? draft.MapIds.Contains(v.MapId)
                    : v.Type != MapDecisionKind.Unknown && !draft.MapIds.Contains(v.MapId)))
            throw new InvalidDataException(UiText.T("Die neue Mapliste widerspricht vorhandenen Pick-/Ban-Entscheidungen. Diese zuerst im Editor prüfen."));
        // Results for dropped maps are removed here; after the check above, none of them holds
        // data.
        draft.MapResults?.RemoveAll(r => !draft.MapIds.Contains(r.MapId));
        // Drop undecided entries for maps no longer listed and add newly listed
        // undecided maps as Remaining.
        draft.Vetos.RemoveAll(v => v.Type == MapDecisionKind.Unknown && !draft.MapIds.Contains(v.MapId));
        foreach (var mapId in draft.MapIds.Where(id => draft.Vetos.All(v => v.MapId != id)))
            draft.Vetos.Add(new CastVeto { MapId = mapId, Type = MapDecisionKind.Unknown });
        // The draft is placed into the loaded copy only to validate it with the whole library;
        // nothing is saved here.
        data.Matches[data.Matches.FindIndex(m => m.Id == original.Id)] = draft;
        Validate(data);
        return draft;
    }
    /// <summary>
    /// Given a match id and a Steam id, may return a viewer URL that overrides the stored one for
    /// the cloud bindings in ApplyPlayercams. Null falls back to the stored URL.
    /// </summary>
    public Func<string, string, string?>? PlayercamViewer { get; set; }
    /// <summary>
    /// When set, local playback replaces stored bindings entirely. It maps a match id to viewer
    /// paths keyed by Steam id, and also makes Apply clear all cameras when no match is active.
    /// </summary>
    public Func<string, IReadOnlyDictionary<string, string>>? PlayercamPlayback { get; set; }
    /// <summary>
    /// Raises Changed without touching data, so anything that recomputes on changes runs Apply
    /// again.
    /// </summary>
    public void NotifyPlayercamPlayback() => Changed?.Invoke();
    public event Action<string, Guid?>? PlayercamPresetsChanged;
    long playercamListingRevision;
    /// <summary>
    /// Interlocked.Read gives an untorn 64-bit read of a counter that is updated without editGate.
    /// </summary>
    internal long PlayercamListingRevision => Interlocked.Read(ref playercamListingRevision);
    public void NotifyPlayercamPresetsChanged(string workspaceDirectory, Guid? removedId = null)
    {
        // Bump the listing revision so the currently open dock rechecks its
        // preset artifacts.
        InWorkspace(workspaceDirectory, () => Interlocked.Increment(ref playercamListingRevision));
        PlayercamPresetsChanged?.Invoke(workspaceDirectory, removedId);
    }
    /// <summary>
    /// The persisted shape of one binding in playercams.json.
    /// </summary>
    sealed record PlayercamBinding(string MatchId, CloudPlayercam[] Cameras);
    /// <summary>
    /// Returns a copied array, or an empty one when the match has no binding.
    /// </summary>
    public CloudPlayercam[] Playercams(string workspaceDirectory, string match) => InWorkspace(workspaceDirectory, () =>
        ReadPlayercams().FirstOrDefault(value => value.MatchId == match)?.Cameras.ToArray() ?? []);
    // Persist per-match player camera bindings. The listing revision lets the
    // open dock recheck preset artifacts.
    public void SetPlayercams(string workspaceDirectory, string match, CloudPlayercam[] cameras)
    {
        // InWorkspace returns whether the file was rewritten, and Changed is raised only in that
        // case.
        if (InWorkspace(workspaceDirectory, () =>
        {
            var path = Path.Combine(directory, "playercams.json");
            var bindings = ReadPlayercams();
            // Player preset rows are an in-memory UI aid only and are not persisted.
            var persistent = cameras.Where(value => !value.IsPlayerPreset).ToArray();
            var current = bindings.FirstOrDefault(value => value.MatchId == match)?.Cameras ?? [];
            // Element equality follows CloudPlayercam's own Equals. An unchanged list returns
            // early without writing or bumping the revision.
            if (current.SequenceEqual(persistent)) return false;
            bindings.RemoveAll(value => value.MatchId == match);
            // An empty camera list removes the match's binding entirely instead of storing an
            // empty entry.
            if (persistent.Length != 0) bindings.Add(new(match, persistent));
            // Uses the same temporary-file-then-move pattern as Save, so a failed write leaves the
            // previous bindings file in place.
            var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                File.WriteAllText(temp, JsonSerializer.Serialize(bindings));
                File.Move(temp, path, true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
            Interlocked.Increment(ref playercamListingRevision);
            return true;
        })) Changed?.Invoke();
    }
    /// <summary>
    /// A missing file, an I/O failure or unreadable JSON all yield an empty list. Every caller in
    /// this class invokes it while holding editGate.
    /// </summary>
    List<PlayercamBinding> ReadPlayercams()
    {
        var path = Path.Combine(directory, "playercams.json");
        try { return !File.Exists(path) ? [] : JsonSerializer.Deserialize<List<PlayercamBinding>>(File.ReadAllText(path)) ?? []; }
        catch (Exception exception) when (exception is IOException or JsonException) { return []; }
    }
    /// <summary>
    /// Overlays cameras onto the HUD copy in one of two modes: local playback associations, or
    /// stored cloud bindings for the match.
    /// </summary>
    void ApplyPlayercams(DefaultHudOptions result, string match)
    {
        if (PlayercamPlayback is { } local)
        {
            // In local mode every camera is cleared first, so only current local associations
            // stay.
            foreach (var player in result.Players.Values) player.Camera = null;
            // An association is used only if its key is 17 digits, its value starts with the local
            // viewer prefix, and PlayercamUrls.Viewer returns it unchanged. A player missing from
            // the profiles is added with an empty profile.
            foreach (var association in local(match))
                if (association.Key.Length == 17 && association.Key.All(char.IsAsciiDigit) &&
                    association.Value.StartsWith("/playercams/local/view/", StringComparison.Ordinal) &&
                    PlayercamUrls.Viewer(association.Value) == association.Value)
                {
                    if (!result.Players.TryGetValue(association.Key, out var player)) result.Players[association.Key] = player = new();
                    player.Camera = association.Value;
                }
            return;
        }
        foreach (var camera in ReadPlayercams().FirstOrDefault(value => value.MatchId == match)?.Cameras ?? [])
        {
            // Expired bindings and viewer URLs that PlayercamUrls.Viewer rejects are skipped.
            // Players without a profile get a new one, as in local mode.
            if (camera.ExpiresAt <= DateTimeOffset.UtcNow || PlayercamUrls.Viewer(camera.ViewerUrl) is null) continue;
            if (!result.Players.TryGetValue(camera.SteamId, out var player)) result.Players[camera.SteamId] = player = new();
            player.Camera = PlayercamViewer?.Invoke(match, camera.SteamId) ?? camera.ViewerUrl;
        }
    }
}
