/*
 * Local camera choices are stored as a kind plus an optional source key and name, and each choice
 * is mapped to a source Guid. Configuration failures are reported through a fixed message plus a
 * reason limited to known codes. Small records carry the settings context (service, directory,
 * revision) and prepared per-match choices with their override keys.
 */
using System.Text.Json.Serialization;

namespace DORVIDEX.Local;

public sealed record LocalCameraSelection(
    string Kind,
    string? SourceKey = null,
    string? Name = null)
{
    /// <summary>
    /// Derived on demand and left out of JSON, so only Kind, SourceKey and Name are stored. A
    /// network key must pass ValidId before it is parsed as a 32-digit "N" Guid. Any other kind, or
    /// an empty key, gives null.
    /// </summary>
    [JsonIgnore]
    public Guid? SourceId => Kind switch
    {
        "usb" when !string.IsNullOrEmpty(SourceKey) =>
            UsbCameraIdentity.SourceId(SourceKey),
        "ndi" when !string.IsNullOrEmpty(SourceKey) =>
            NdiCameraIdentity.SourceId(SourceKey),
        "network" when StoredNetworkCamera.ValidId(SourceKey) =>
            Guid.ParseExact(SourceKey!, "N"),
        _ => null
    };
}

public sealed class LocalCameraConfigurationException : Exception
{
    public LocalCameraConfigurationException(string reason)
        : base("Camera source selection could not be applied.")
    {
        // Any code outside this list becomes "settings-unavailable", so callers only ever see
        // known reasons. The message stays the same for every reason.
        Reason =
            reason is "context-changed" or "device-assigned" or
            "invalid-selection" or "network-duplicate" or
            "camera-not-found" or "device-not-saved" or
            "settings-invalid" or "device-invalid-name" or
            "device-already-saved" or "ndi-source-not-found" or
            "ndi-source-ambiguous" or "network-invalid-name" or
            "network-source-not-found" or
            "network-invalid-address" or
            "network-invalid-credentials"
                or "network-limit"
                ? reason
                : "settings-unavailable";
    }

    public string Reason { get; }
}

public sealed record CameraSettingsContext(
    LocalCameraSourceService Service,
    string Directory,
    long Revision);

public sealed record PreparedMatchCameraSelections(
    IReadOnlyDictionary<string, LocalCameraSelection> Choices,
    IReadOnlySet<string> Overrides);
