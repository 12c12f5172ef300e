using System;
using DORVIDEX.Live.Contracts;
using DORVIDEX.Local;

namespace DORVIDEX.Maui;

/// <summary>Validated request for one camera-source editor window.</summary>
public sealed record CameraSourceEditorRequest(
    CameraSettingsContext Scope,
    string Kind,
    LocalCameraSelection Source,
    bool Rename)
{
    /// <summary>Unique editor request while open. Manual sources use their durable key rather than a row
    /// number, so display-name and ordering changes do not open a second editor for the same source.</summary>
    internal (CameraSettingsContext Scope, string Kind, string SourceKey, bool Rename) WindowKey =>
        (Scope, Kind, Source?.SourceKey, Rename);

    public string Title => Rename ? "Quelle umbenennen" : AddTitle(Kind);

    internal static string AddTitle(string kind) => kind switch
    {
        "usb" => "USB-Kamera hinzufügen",
        "ndi" => "NDI-Quelle hinzufügen",
        "network" => "Netzwerkkamera hinzufügen",
        _ => throw new ArgumentOutOfRangeException(nameof(kind))
    };

    internal static CameraSourceEditorRequest TryCreate(CameraSettingsContext scope, string kind,
        LocalCameraSelection source, bool rename)
    {
        // A rename needs an existing source and an add must not have one; any other combination or
        // an unknown kind yields null instead of throwing.
        if (kind is not ("usb" or "ndi" or "network") || rename != (source != null)) return null;
        // Network sources cannot be renamed here, and the source must match the requested kind and
        // carry a key so the window key stays stable.
        if (source != null && (kind == "network" || source.Kind != kind || string.IsNullOrWhiteSpace(source.SourceKey))) return null;
        return new(scope, kind, source, rename);
    }
    /// <summary>
    /// A request opened against an older camera service or a stopped runtime is treated as stale,
    /// so the editor never writes into a replaced service.
    /// </summary>
    public bool IsCurrent(LocalRuntime runtime) => runtime.ServiceStatus.State == LocalServiceState.Running
        && ReferenceEquals(runtime.CameraInputs, Scope.Service) && Scope.Service.IsCurrent(Scope);
}
