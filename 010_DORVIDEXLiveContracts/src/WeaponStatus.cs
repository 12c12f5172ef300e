/*
 * Lists weapon states, serialized through HudEnumConverter, with Unknown as the zero default.
 */
namespace DORVIDEX.Live.Contracts;

using System.Text.Json.Serialization;

[JsonConverter(typeof(HudEnumConverter<WeaponStatus>))]
public enum WeaponStatus
{
    Unknown = 0,
    Active = 1,
    Holstered = 2,
    Reloading = 3,
}
