/*
 * Immutable record contracts for writing batches of workspace document edits, asking which named
 * media a workspace lacks, and describing cloud members and accounts; they only carry data.
 */
using System.Text.Json.Nodes;

namespace DORVIDEX.Contracts;

/// <summary>
/// SourceRevision and SourceDevice are optional and stay null unless a caller sets them.
/// </summary>
public sealed record DocumentEdit(string Kind, string Id, long ExpectedRevision, bool Deleted, JsonObject Data, long? SourceRevision = null, string? SourceDevice = null);
public sealed record WriteDocuments(DocumentEdit[] Edits);
public sealed record CheckWorkspaceMedia(string[] Names);
public sealed record WorkspaceMediaPresence(string[] Missing);
public sealed record CloudMember(string Id, string Email, string Role, bool Publisher);
public sealed record CloudWorkspaceMember(string Id, string Email, string Role, bool Inherited);
/// <summary>
/// TrustedCreator is false unless a caller passes it.
/// </summary>
public sealed record CloudAccount(string Id, string Email, bool EmailConfirmed, bool Approved, bool Suspended, bool Staff, bool TrustedCreator = false);
