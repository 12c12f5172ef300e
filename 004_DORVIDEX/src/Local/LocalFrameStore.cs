/*
 * Immutable records report local playercam status: each camera's state, buffered seconds and
 * accepted frames, plus the overall delay, memory use and memory limit.
 */
using System;
using System.Collections.Generic;
namespace DORVIDEX.Local;
public sealed record PlayercamLocalCameraStatus(Guid Id, string SteamId, string Name, string State, string CandidateType, string Reason, double BufferedSeconds = 0, long AcceptedFrames = 0);
public sealed record PlayercamLocalStatus(int DelaySeconds, long MemoryLimitBytes, long MemoryBytes, IReadOnlyList<PlayercamLocalCameraStatus> Cameras);
