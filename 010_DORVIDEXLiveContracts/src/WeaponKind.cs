/*
 * Lists weapon and equipment kinds with fixed numbers, serialized through the HudEnumConverter
 * named by the attribute. Members are grouped by category, but their numbers follow a different
 * order, so every explicit value must stay as written.
 */
namespace DORVIDEX.Live.Contracts;

using System.Text.Json.Serialization;

[JsonConverter(typeof(HudEnumConverter<WeaponKind>))]
public enum WeaponKind
{
    /// <summary>
    /// Zero, so a default or unset WeaponKind reads as Unknown.
    /// </summary>
    Unknown = 0,

    Ak47 = 1,
    Aug = 2,
    Famas = 11,
    GalilAr = 15,
    M4A4 = 44,
    M4A1S = 45,
    Sg553 = 59,

    Awp = 3,
    G3Sg1 = 14,
    Scar20 = 58,
    Ssg08 = 61,

    PpBizon = 5,
    Mac10 = 46,
    Mp5Sd = 49,
    Mp7 = 50,
    Mp9 = 51,
    Negev = 52,
    P90 = 55,
    Tec9 = 63,
    Ump45 = 64,

    Cz75Auto = 7,
    DesertEagle = 8,
    DualBerettas = 10,
    FiveSeven = 12,
    Glock18 = 16,
    P2000 = 19,
    P250 = 54,
    R8Revolver = 56,
    UspS = 65,

    Mag7 = 47,
    Nova = 53,
    SawedOff = 57,
    Xm1014 = 66,

    Flashbang = 13,
    HighExplosiveGrenade = 18,
    IncendiaryGrenade = 20,
    Molotov = 48,
    SmokeGrenade = 60,
    Decoy = 9,

    C4 = 6,
    Healthshot = 17,
    ZeusX27 = 62,

    /// <summary>
    /// The knives take the unbroken run 21 to 42, except Bayonet at 4.
    /// </summary>
    Bayonet = 4,
    DefaultCtKnife = 21,
    ButterflyKnife = 22,
    SurvivalKnife = 23,
    ParacordKnife = 24,
    ClassicKnife = 25,
    FalchionKnife = 26,
    FlipKnife = 27,
    GutKnife = 28,
    NavajaKnife = 29,
    Karambit = 30,
    KukriKnife = 31,
    M9Bayonet = 32,
    NomadKnife = 33,
    ShadowDaggers = 34,
    SkeletonKnife = 35,
    StilettoKnife = 36,
    BowieKnife = 37,
    DefaultTKnife = 38,
    HuntsmanKnife = 39,
    UrsusKnife = 40,
    TalonKnife = 41,
    GoldenKnife = 42,

    /// <summary>
    /// Takes 43, between the knife block and M4A4 at 44, so each value from 0 to 66 is used exactly
    /// once.
    /// </summary>
    M249 = 43,
}
