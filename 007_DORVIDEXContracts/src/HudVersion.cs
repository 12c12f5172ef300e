/*
 * Immutable request records for creating and reviewing HUDs, selecting a release, setting listing
 * and approving grants.
 */
namespace DORVIDEX.Contracts;

// ---------- Requests ----------

public sealed record CreateHud(
    Guid OrganizationId,
    string Name,
    string Visibility,
    HudTranslationInput[]? Translations = null);

public sealed record ReviewHud(bool Approved, string? Reason);

public sealed record SelectHudVersion(Guid ReleaseId);

public sealed record SetHudVisibility(bool Listed);

public sealed record SetHudGrant(bool Approved);
