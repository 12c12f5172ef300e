namespace DORVIDEX.Contracts;

/// <summary>
/// Shared default CS2 matchmaking pool and map set, with the
/// <see cref="MapDefaultsVersion"/> that default rows are stamped with.
/// </summary>
public static class WorkspaceDefaults
{
  /// <summary>
  /// Fixed id of the default Premier pool.
  /// </summary>
  public const string PremierPoolId = "default-premier";
  public const string PremierPoolName = "Premier";
  /// <summary>
  /// Stamped on default map rows, so a row's stamp can be compared with this value to tell which
  /// default set produced it.
  /// </summary>
  public const int MapDefaultsVersion = 3;

  // Default map set as (display name, game map code) pairs.
  public static IReadOnlyList<(string Name, string GameName)> Maps { get; } =
    Array.AsReadOnly(new[]
    {
      ("Cache", "de_cache"),
      ("Ancient", "de_ancient"),
      ("Anubis", "de_anubis"),
      ("Cobblestone", "de_cbble"),
      ("Dust II", "de_dust2"),
      ("Inferno", "de_inferno"),
      ("Mirage", "de_mirage"),
      ("Nuke", "de_nuke"),
      ("Overpass", "de_overpass"),
      ("Train", "de_train"),
      ("Vertigo", "de_vertigo"),
      ("Italy", "cs_italy"),
      ("Office", "cs_office"),
    });

  /// <summary>
  /// The CS2 map codes that make up the default Premier pool. Cobblestone
  /// (<c>de_cbble</c>) is in <see cref="Maps"/> but not in this list.
  /// </summary>
  public static IReadOnlyList<string> PremierMapNames { get; } = Array.AsReadOnly(new[]
  {
    "de_ancient",
    "de_anubis",
    "de_cache",
    "de_dust2",
    "de_inferno",
    "de_mirage",
    "de_nuke",
  });

  // Cobblestone's game map code.
  public const string CobblestoneGameName = "de_cbble";

  /// <summary>
  /// Builds the id of a default map row by prefixing the game map code, so "de_dust2" becomes
  /// "default-de_dust2". Ids derived this way share the "default-" prefix with PremierPoolId.
  /// </summary>
  public static string MapId(string gameName) => $"default-{gameName}";
}
