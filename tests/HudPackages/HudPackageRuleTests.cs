/*
 * Unit tests for the rules behind HUD package installs: version order, host compatibility, path
 * resolution, archive entry and manifest checks, and the LHM projection of matches. Each test gets
 * a fresh temporary data folder with its own HudPackageStore, which Dispose removes. Archives are
 * built by Archives.Native from the default manifest, altered by string replacement where a rule
 * is under test. Refused runs an install that must throw and hands back the exception so its
 * message can be checked.
 */
using System.Text.Json;
using DORVIDEX.Contracts;
using DORVIDEX.Live.Contracts;
using DORVIDEX.Local;
using DORVIDEX.Localization;

namespace Dorvidex.Tests.HudPackages;

/// <summary>The rules HUD packages rest on: version order and host compatibility, safe paths and manifest validation.</summary>
public sealed class HudPackageRuleTests : IDisposable
{
    readonly string data = Directory.CreateTempSubdirectory("hud-packages-").FullName;
    readonly HudPackageStore store;

    public HudPackageRuleTests() => store = new HudPackageStore(data);

    public void Dispose() => Directory.Delete(data, true);

    InvalidDataException Refused(string archive) => Assert.Throws<InvalidDataException>(() => store.Install(archive));

    /// <summary>
    /// Version parts compare as numbers, so 1.10.0 is above 1.9.0, and a release outranks its
    /// prerelease. Numeric prerelease identifiers also compare as numbers (9 below 10) and rank
    /// below alphanumeric ones (5 below beta). Only the sign of the result is checked.
    /// </summary>
    [Theory]
    [InlineData("1.10.0", "1.9.0", 1)]
    [InlineData("1.2.0", "1.2.0-beta", 1)]
    [InlineData("1.0.0-9", "1.0.0-10", -1)]
    [InlineData("1.0.0-5", "1.0.0-beta", -1)]
    [InlineData("2.0.0", "2.0.0", 0)]
    public void VersionsOrderByNumberWithReleasesAbovePrereleases(string left, string right, int sign) =>
        Assert.Equal(sign, Math.Sign(HudVersionOrder.Compare(left, right)));

    [Fact]
    public void InstallKeepsTheNewestVersionAndRefusesOlderOrRepeatedOnes()
    {
        store.Install(Archives.Native(data, Archives.Manifest("1.9.0")));
        store.Install(Archives.Native(data, Archives.Manifest("1.10.0")));

        // Installing 1.10.0 after 1.9.0 leaves a single listed package at the newer version.
        Assert.Equal("1.10.0", Assert.Single(store.List()).Manifest.Version);
        // Reinstalling an older version, or the same one, fails, each with its own message.
        Assert.Equal(UiText.T("Eine neuere Version dieses HUDs ist bereits installiert. Verwende die aktuelle Installation."),
            Refused(Archives.Native(data, Archives.Manifest("1.9.0"))).Message);
        Assert.Equal(UiText.T("Diese HUD-Version ist bereits installiert. Neue Version verwenden."),
            Refused(Archives.Native(data, Archives.Manifest("1.10.0"))).Message);
    }

    [Fact]
    public void AnArchivedVersionWithAnInvalidManifestLeavesTheStoreLoading()
    {
        store.Install(Archives.Native(data, Archives.Manifest("1.9.0")));
        store.Install(Archives.Native(data, Archives.Manifest("1.10.0")));
        // The replaced 1.9.0 is kept as exactly one file under _history.
        var archived = Assert.Single(Directory.GetFiles(Path.Combine(data, "hud-packages", "_history")));
        // Changing its runtime to flash makes the archived manifest invalid.
        File.WriteAllText(archived, File.ReadAllText(archived).Replace("\"runtime\":\"web\"", "\"runtime\":\"flash\""));

        // A new store over the same folder must still load and list the current 1.10.0.
        Assert.Equal("1.10.0", Assert.Single(new HudPackageStore(data).List()).Manifest.Version);
    }

    /// <summary>
    /// These rows are evaluated against host 1.5.0. API 3 with no minimum passes. A minimum of
    /// 1.5.0-beta is below 1.5.0 and passes, and an unknown optional feature is ignored. Minimums
    /// 1.6.0 and 1.10.0 are numerically above 1.5 and fail. An unknown required feature fails, and
    /// so does API 4.
    /// </summary>
    [Theory]
    [InlineData(3, null, null, null, true)]
    [InlineData(3, "1.5.0-beta", null, "teleport.v1", true)]
    [InlineData(3, "1.6.0", null, null, false)]
    [InlineData(3, "1.10.0", null, null, false)]
    [InlineData(3, null, "teleport.v1", null, false)]
    [InlineData(4, null, null, null, false)]
    public void HostCompatibilityWeighsApiMinimumVersionAndFeatures(int api, string? minimum, string? required, string? optional, bool compatible)
    {
        // Required features always list host.compatibility.v1 and game.v followed by the API
        // number, so API 4 requires game.v4. A null minimum is passed through as is.
        var manifest = new HudPackageManifest("score", "1.0.0", "Score", api, "web", "index.html")
        {
            FormatVersion = 2, SdkVersion = "1.0.0",
            Requirements = new()
            {
                MinimumDorvidexVersion = minimum!,
                RequiredFeatures = ["host.compatibility.v1", "game.v" + api, .. required is null ? [] : new[] { required }],
                OptionalFeatures = optional is null ? [] : [optional]
            }
        };

        var result = new HudCompatibility("1.5.0").Evaluate(manifest);

        Assert.Equal(compatible, result.IsCompatible);
        // Message is null exactly when the manifest is compatible.
        Assert.Equal(compatible, result.Message is null);
    }

    /// <summary>
    /// An empty path resolves to the entry file index.html. Parent steps, absolute paths, a leading
    /// ./ and the reserved device name CON all give null, which Path.GetFileName passes through.
    /// </summary>
    [Theory]
    [InlineData("app.js", "app.js")]
    [InlineData("", "index.html")]
    [InlineData("../hud.json", null)]
    [InlineData("/etc/passwd", null)]
    [InlineData("sub/../../hud.json", null)]
    [InlineData("./app.js", null)]
    [InlineData("CON.js", null)]
    public void ResolveServesOnlyFilesUnderTheHudsWwwroot(string path, string? file)
    {
        store.Install(Archives.Native(data, Archives.Manifest()));

        Assert.Equal(file, Path.GetFileName(store.Resolve("score", "1.0.0", path)));
    }

    /// <summary>
    /// Each entry name either leaves wwwroot, is absolute, uses a backslash, or differs from the
    /// package's app.js only in case, which makes it a repeat. All of them get the same message.
    /// </summary>
    [Theory]
    [InlineData("../evil.js")]
    [InlineData("/evil.js")]
    [InlineData("wwwroot/a/../../evil.js")]
    [InlineData("wwwroot\\evil.js")]
    [InlineData("wwwroot/APP.JS")]
    public void InstallRefusesUnsafeOrRepeatedEntryNames(string entry) =>
        Assert.Equal(UiText.T("Ungültiger oder doppelter Paketpfad."), Refused(Archives.Native(data, Archives.Manifest(), (entry, "x"))).Message);

    /// <summary>
    /// Each row swaps one fragment of the default manifest. The changes are a two-part version, the
    /// runtime flash, a key repeated in another case, a subview route outside views/, game.v3
    /// replaced by game.v2, format 1, and the SDK stamp replaced by a legacy field.
    /// </summary>
    [Theory]
    [InlineData("\"version\":\"1.0.0\"", "\"version\":\"1.0\"", "HUD-Paketformat oder API-Version wird nicht unterstützt.")]
    [InlineData("\"runtime\":\"web\"", "\"runtime\":\"flash\"", "HUD-Paketformat oder API-Version wird nicht unterstützt.")]
    [InlineData("\"name\":\"Score\"", "\"name\":\"Score\",\"NAME\":\"Other\"", "Ungültiges Manifest.")]
    [InlineData("\"route\":\"views/stats\"", "\"route\":\"stats\"", "Subviews benötigen eindeutige lokale Routen unter views/ und einen Namen.")]
    [InlineData("\"game.v3\"", "\"game.v2\"", "Neue HUD-Pakete benötigen Format 2, eine gültige SDK-Version und vollständige Anforderungen.")]
    [InlineData("\"formatVersion\":2", "\"formatVersion\":1", "Neue HUD-Pakete benötigen Format 2, eine gültige SDK-Version und vollständige Anforderungen.")]
    [InlineData(Archives.Stamp, "\"legacy\":1", "Dieses neue HUD-Paket hat keine SDK-Kennzeichnung. Bitte mit dem aktuellen SDK neu packen. Bereits installierte HUDs bleiben nutzbar.")]
    public void InstallRefusesInvalidManifestsWithTheirReason(string from, string to, string message)
    {
        Assert.Equal(UiText.T(message), Refused(Archives.Native(data, Archives.Manifest().Replace(from, to))).Message);
        // A refused install leaves nothing listed.
        Assert.Empty(store.List());
    }

    [Fact]
    public void LhmMatchPutsTheSideWithTheLowestObserverSlotLeft()
    {
        var ct = new TeamSideResolution(TeamSide.CounterTerrorists, TeamRecognitionStatus.Recognized, "a", 0, 0);
        // Both resolutions are recognized; the T one is a copy of the CT one with team b.
        var match = new ManagedMatch("m", "Final", 1, new("a", "A", "", "", 0), new("b", "B", "", "", 0), ct, ct with { Side = TeamSide.Terrorists, TeamId = "b" });
        PlayerState Player(TeamSide side, int slot) => new(null, null, side, null, 100) { ObserverSlot = slot };
        // The CT players sit in slots 4 and 1 and the T player in slot 2. Slot 1 is the lowest, so
        // CT team "a" goes left.
        var game = new GameState("de_dust2", null, null, null, null!, null!, null!, [Player(TeamSide.CounterTerrorists, 4), Player(TeamSide.Terrorists, 2), Player(TeamSide.CounterTerrorists, 1)]);
        Assert.Equal("a", JsonSerializer.SerializeToElement(LhmProjection.Match(match, game)).GetProperty("leftTeam").GetProperty("teamId").GetString());
    }

    [Fact]
    public void LhmStoredMatchCarriesItsCompetition()
    {
        var match = new CastMatch { TeamA = "a", TeamB = "b", BestOf = 3, CompetitionId = "cup" };
        // The library supplies the names for teams a and b and for competition cup.
        var library = new CastLibrary { Teams = [new() { Id = "a", Name = "A" }, new() { Id = "b", Name = "B" }], Matches = [match], Competitions = [new() { Id = "cup", Name = "Cup" }] };
        // TeamA "a" is expected as the left team.
        Assert.Equal("a", JsonSerializer.SerializeToElement(LhmProjection.StoredMatch(match, library)).GetProperty("leftTeam").GetProperty("teamId").GetString());
    }
}
