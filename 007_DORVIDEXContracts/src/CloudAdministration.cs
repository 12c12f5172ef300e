/*
 * Immutable records for cloud profiles, workspaces and organizations, plus request bodies for
 * naming, membership, roles and staff decisions.
 */
namespace DORVIDEX.Contracts
{
public sealed record CloudProfile(string Id, string Email, bool Staff, string OfflinePermit, bool TrustedCreator = false);
/// <summary>
/// OrganizationId is nullable, so a workspace need not belong to an organization.
/// </summary>
public sealed record CloudWorkspace(System.Guid Id, string Name, System.Guid? OrganizationId, bool Personal, string Role);
public sealed record CloudOrganization(System.Guid Id, string Name, string Role, bool Publisher);
public sealed record CreateNamed(string Name);
public sealed record AddOrganizationMember(string Email);
public sealed record SetOrganizationMember(string Role, bool Publisher);
public sealed record SetWorkspaceRole(string Role);
public sealed record StaffDecision(bool Approved, bool Suspended);
}
