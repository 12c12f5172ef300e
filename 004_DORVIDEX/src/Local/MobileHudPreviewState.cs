/*
 * Records describing a mobile HUD preview target and the request to open one.
 */
namespace DORVIDEX.Local;

public sealed record MobileHudPreviewTarget(
    string Id,
    string InstanceId,
    string WorkspaceId,
    string HudId,
    string Version,
    string Route,
    int Width = MobileHudPreview.Width,
    int Height = MobileHudPreview.Height,
    int IntervalMs = MobileHudPreview.IntervalMs);

public sealed record MobileHudPreviewOpen(
    string InstanceId,
    string WorkspaceId,
    string HudId,
    string Version,
    string Route);
