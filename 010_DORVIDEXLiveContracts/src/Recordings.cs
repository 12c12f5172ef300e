/*
 * Validates a recorded HUD snapshot that bundles round history, map analysis and economy history
 * for one match and map, and defines the messages that stream such recordings. The validator first
 * checks the envelope, then hands each dataset to its own validator, then checks that all three
 * agree with the snapshot and with each other. A selection record chooses which datasets to
 * include, and the message record carries one streamed chunk with sequence, reset, completion and
 * revision fields.
 */
namespace DORVIDEX.Live.Contracts;

using System;
using System.Collections.Immutable;
using System.IO;
using System.Linq;

public sealed record HudRecordingSnapshot(
    int SchemaVersion, string MatchId, string Map, HudRoundHistoryStatus Status,
    string Revision, DateTimeOffset? UpdatedAt, HudRoundHistory RoundHistory,
    HudMapAnalysis MapAnalysis, HudEconomyHistory EconomyHistory);
public static class HudRecordingSnapshotValidation{public static void Response(
    HudRecordingSnapshot value,string match,string map,int maximumRounds){
// Status==0 rejects the enum's default value. These checks throw before the per-dataset validators
// run, so those validators never see a null dataset.
if(value.SchemaVersion!=1||value.MatchId!=match||value.Map!=map||value.Status==0||value.RoundHistory==null||value.MapAnalysis==null||value.EconomyHistory==null){
throw new InvalidDataException("Invalid recording snapshot.");}HudRoundHistoryValidation.Response(value.RoundHistory,match,map,maximumRounds);
HudMapAnalysisValidation.Response(value.MapAnalysis,match,map,maximumRounds);HudEconomyHistoryValidation.Response(value.EconomyHistory,match,map,maximumRounds);
// Every dataset must list the same (Number, Status) pairs in the same order. For example, rounds 1
// and 2 in the history need exactly rounds 1 and 2, with the same statuses, in both other
// datasets.
var rounds=value.RoundHistory.Rounds.Select(r=>(r.Number,r.Status));
if(value.Status!=value.RoundHistory.Status||value.Status!=value.MapAnalysis.Status||value.Status!=value.EconomyHistory.Status||
!rounds.SequenceEqual(value.MapAnalysis.Rounds.Select(r=>(r.Number,r.Status)))||!rounds.SequenceEqual(value.EconomyHistory.Rounds.Select(r=>(r.Number,r.Status)))||
(value.Status==HudRoundHistoryStatus.Available&&(value.Revision==null||value.Revision.Length!=64||!value.UpdatedAt.HasValue))||
(value.Status!=HudRoundHistoryStatus.Available&&value.Revision!=null)){
throw new InvalidDataException("Inconsistent recording snapshot.");}}}
public sealed record HudRecordingSelection(bool RoundHistory=false,bool MapAnalysis=false,bool EconomyHistory=false){
public static HudRecordingSelection All{get;}=new(true,true,true);
/// <summary>
/// This throws for the default selection, where all three flags are false.
/// </summary>
public void Validate(){if(!RoundHistory&&!MapAnalysis&&!EconomyHistory){throw new ArgumentException(
"Select at least one recording dataset.");}}}
public sealed record HudRecordingMessage(int SchemaVersion,Guid StreamId,long Sequence,string MatchId,string Map,HudRecordingSelection Selection,bool Reset,bool Complete,
string? BaseRevision,string? Revision,HudRoundHistoryStatus Status,DateTimeOffset? UpdatedAt,int TotalRounds,ImmutableArray<int> RemovedRounds,
HudRoundHistory? RoundHistory,HudMapAnalysis? MapAnalysis,HudEconomyHistory? EconomyHistory){public const string Path="/hud-live/recordings";public const int ChunkSize=32;}
