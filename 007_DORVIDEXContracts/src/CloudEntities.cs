/*
 * Immutable records for revisioned JSON documents, writes that name an expected revision, and a
 * conflict carrying the current document.
 */
using System.Text.Json.Nodes;

namespace DORVIDEX.Contracts;

public sealed record CloudDocument(string Kind, string Id, long Revision, bool Deleted, JsonObject Data);

/// <summary>Replacement or deletion marker.</summary>
public sealed record WriteCloudDocument(long ExpectedRevision, bool Deleted, JsonObject Data);

public sealed record DocumentConflict(CloudDocument Current);
