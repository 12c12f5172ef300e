/*
 * Records for a mobile HUD preview's captured frames and its capability, with size and interval
 * defaulting to MobileHudPreview constants, plus an exception that carries a status code.
 */
using System;

namespace DORVIDEX.Local;

public sealed record MobileHudPreviewFrame(string Id,string InstanceId,string WorkspaceId,string HudId,string Version,string Route,long Sequence,DateTimeOffset CapturedAt,string Png,int Width=MobileHudPreview.Width,int Height=MobileHudPreview.Height);

public sealed record MobileHudPreviewCapability(bool Available,int Width=MobileHudPreview.Width,int Height=MobileHudPreview.Height,int IntervalMs=MobileHudPreview.IntervalMs);

public sealed class MobileHudPreviewException(int statusCode,string message):Exception(message) {
 /// <summary>
 /// Set once from the constructor argument, while the message is passed to the base Exception.
 /// </summary>
 public int StatusCode { get; } = statusCode;
}
