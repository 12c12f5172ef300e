/*
 * Immutable positional records carry cloud data: organization-owned HUDs, their versioned
 * releases, workspace grants and result sources, plus single-field request payloads; as records
 * they compare by value.
 */
using System;

namespace DORVIDEX.Contracts;

public sealed record CloudHud(
    Guid Id,
    Guid OrganizationId,
    string Name,
    string Visibility,
    bool Listed);

public sealed record CloudRelease(
    Guid Id,
    Guid HudId,
    string Version,
    string Hash,
    string State,
    string Review);

/// <summary>
/// Requested and PersonalOwnerEmail have defaults, so callers may omit them; SelectedReleaseId is
/// nullable.
/// </summary>
public sealed record CloudGrant(
    Guid HudId,
    Guid WorkspaceId,
    bool Approved,
    Guid? SelectedReleaseId,
    bool Requested = false,
    string? PersonalOwnerEmail = null);

public sealed record CloudResultSource(
    Guid WorkspaceId,
    string MatchId,
    string Device,
    string UserId,
    long Revision);

/// <summary>
/// Revision numbers here are long, matching CloudResultSource.Revision.
/// </summary>
public sealed record ClaimResultSource(
    string Device,
    long ExpectedRevision);

public sealed record TransferOrganization(string UserId);
public sealed record CopyWorkspace(Guid TargetWorkspace);
public sealed record SetStaffRole(bool Staff);
