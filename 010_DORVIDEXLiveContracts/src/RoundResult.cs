/*
 * Records a round's number, its winning side and the reason for the win.
 */
namespace DORVIDEX.Live.Contracts;

public sealed record RoundResult(int RoundNumber, TeamSide Winner, RoundWinReason Reason);
