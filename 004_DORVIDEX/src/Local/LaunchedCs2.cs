using System.ComponentModel;
using System.Diagnostics;

namespace DORVIDEX.Local;

/// <summary>
/// A running CS2 process, kept by id and start time so a reused process id never counts as the
/// same game.
/// </summary>
public sealed class LaunchedCs2
{
    private LaunchedCs2(int processId, DateTimeOffset startedAt) { ProcessId = processId; StartedAt = startedAt; }
    public int ProcessId { get; }
    public DateTimeOffset StartedAt { get; }

    public bool IsRunning()
    {
        try
        {
            using var process = Process.GetProcessById(ProcessId);
            return !process.HasExited && new DateTimeOffset(process.StartTime) == StartedAt;
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or Win32Exception) { return false; }
    }

    /// <summary>
    /// The game started by the HLAE loader: the cs2.exe of the chosen installation, not the loader
    /// itself, started at or after the launch request.
    /// </summary>
    public static LaunchedCs2? Find(string cs2, int loaderId, DateTimeOffset requestedAt)
    {
        var executable = Path.GetFullPath(Path.Combine(cs2, "game", "bin", "win64", "cs2.exe"));
        return Single(process => process.Id != loaderId && new DateTimeOffset(process.StartTime) >= requestedAt &&
            string.Equals(process.MainModule?.FileName, executable, StringComparison.OrdinalIgnoreCase));
    }

    public static LaunchedCs2? FindRunning() => Single(process => !process.HasExited);

    /// <summary>
    /// Exactly one matching process is required; none or several give null.
    /// </summary>
    private static LaunchedCs2? Single(Func<Process, bool> match)
    {
        var processes = Process.GetProcessesByName("cs2");
        try
        {
            var found = processes.Select(process =>
            {
                try { return match(process) ? new LaunchedCs2(process.Id, new DateTimeOffset(process.StartTime)) : null; }
                catch (Exception error) when (error is InvalidOperationException or Win32Exception or NotSupportedException) { return null; }
            }).OfType<LaunchedCs2>().ToArray();
            return found.Length == 1 ? found[0] : null;
        }
        finally { foreach (var process in processes) process.Dispose(); }
    }
}
