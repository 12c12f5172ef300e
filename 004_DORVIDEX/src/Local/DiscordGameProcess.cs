/*
 * Holds a process id, start time and a still-running check.
 */
using System;

namespace DORVIDEX.Local;

public sealed record DiscordGameProcess(int Id, DateTimeOffset StartedAt, Func<bool> IsRunning);
