using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Live;

/// <summary>
/// Classifies the game's own map and item names. A missing name gives null; a name that is known
/// to no member gives Unknown.
/// </summary>
public static class GsiContent
{
    /// <summary>Item names whose words differ from the member names.</summary>
    private static readonly Dictionary<string, WeaponKind> Items = new(StringComparer.OrdinalIgnoreCase)
    {
        ["sg556"] = WeaponKind.Sg553, ["bizon"] = WeaponKind.PpBizon, ["cz75a"] = WeaponKind.Cz75Auto,
        ["deagle"] = WeaponKind.DesertEagle, ["elite"] = WeaponKind.DualBerettas, ["glock"] = WeaponKind.Glock18,
        ["hkp2000"] = WeaponKind.P2000, ["revolver"] = WeaponKind.R8Revolver, ["uspsilencer"] = WeaponKind.UspS,
        ["m4a1"] = WeaponKind.M4A4, ["m4a1silencer"] = WeaponKind.M4A1S, ["hegrenade"] = WeaponKind.HighExplosiveGrenade,
        ["incgrenade"] = WeaponKind.IncendiaryGrenade, ["taser"] = WeaponKind.ZeusX27, ["knife"] = WeaponKind.DefaultCtKnife,
        ["knifet"] = WeaponKind.DefaultTKnife, ["knifecanis"] = WeaponKind.SurvivalKnife, ["knifecord"] = WeaponKind.ParacordKnife,
        ["knifecss"] = WeaponKind.ClassicKnife, ["knifegypsyjackknife"] = WeaponKind.NavajaKnife, ["knifekarambit"] = WeaponKind.Karambit,
        ["knifem9bayonet"] = WeaponKind.M9Bayonet, ["knifeoutdoor"] = WeaponKind.NomadKnife, ["knifepush"] = WeaponKind.ShadowDaggers,
        ["knifesurvivalbowie"] = WeaponKind.BowieKnife, ["knifetactical"] = WeaponKind.HuntsmanKnife,
        ["knifewidowmaker"] = WeaponKind.TalonKnife, ["knifegg"] = WeaponKind.GoldenKnife,
    };

    /// <summary>"de_dust2" gives Dust2; workshop paths and the mode prefix are dropped.</summary>
    public static MapKind? Map(string? name)
    {
        if (name is null) return null;
        var key = name[(name.LastIndexOf('/') + 1)..];
        key = key[(key.IndexOf('_') + 1)..].Replace("_", "");
        return key.Equals("cbble", StringComparison.OrdinalIgnoreCase) ? MapKind.Cobblestone : Parse<MapKind>(key) ?? MapKind.Unknown;
    }

    /// <summary>"weapon_ak47" gives Ak47, "weapon_knife_flip" gives FlipKnife.</summary>
    public static WeaponKind? Weapon(string? name)
    {
        if (name is null) return null;
        var key = (name.StartsWith("weapon_", StringComparison.OrdinalIgnoreCase) ? name[7..] : name).Replace("_", "");
        return Items.TryGetValue(key, out var kind) ? kind
            : Parse<WeaponKind>(key) ?? (key.StartsWith("knife", StringComparison.OrdinalIgnoreCase) ? Parse<WeaponKind>(key[5..] + "knife") : null) ?? WeaponKind.Unknown;
    }

    private static T? Parse<T>(string key) where T : struct, Enum =>
        key.Length > 0 && char.IsLetter(key[0]) && Enum.TryParse<T>(key, true, out var value) ? value : null;
}
