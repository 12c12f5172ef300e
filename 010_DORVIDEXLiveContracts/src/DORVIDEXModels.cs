/*
 * Declares immutable positional records carrying live match data, such as flame positions,
 * provider and draft state, diagnostics counters and team details, compared by value as records
 * are.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using DORVIDEX.Live.Contracts;

namespace DORVIDEX.Live.Contracts;

public sealed record FlamePoint(string Id, Vector3State Position);
public sealed record ProviderState(string Name, int AppId, int? Version, string? SteamId, double? TimestampUnixSeconds);
/// <summary>
/// Every member is nullable, so a draft with no known status, event, stage or teams can still be
/// represented.
/// </summary>
public sealed record TournamentDraftState(DraftStatus? State, int? EventId, string? EventName, int? StageId, string? StageName, DraftTeam? FirstTeam, DraftTeam? SecondTeam);
public sealed record DraftTeam(int? Id, string? Name);
public sealed record LocalDiagnostics(long Accepted, long Rejected, int Subscribers, LiveSnapshot Snapshot);
public sealed record ManagedTeam(string Id, string Name, string ShortName, string Logo, int SeriesWins);
