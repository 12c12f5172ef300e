namespace DORVIDEX.Local;

/// <summary>
/// Defaults describe a 1920x1080 preview refreshed every 250 ms.
/// </summary>
public sealed record MobileHudPreviewTarget(
    string Id,
    string InstanceId,
    string WorkspaceId,
    string HudId,
    string Version,
    string Route,
    int Width = 1920,
    int Height = 1080,
    int IntervalMs = 250);

public sealed record MobileHudPreviewOpen(
    string InstanceId,
    string WorkspaceId,
    string HudId,
    string Version,
    string Route);
