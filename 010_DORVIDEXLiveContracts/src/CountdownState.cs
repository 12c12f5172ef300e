using System.Text.Json.Serialization;

namespace DORVIDEX.Live.Contracts;

/// <summary>Round countdown timing.</summary>
/// <param name="Phase">Countdown phase.</param>
/// <param name="SecondsRemaining">Countdown seconds remaining for the phase.</param>
public sealed record CountdownState(
    [property: JsonPropertyName("phase")] CountdownPhase? Phase,
    [property: JsonPropertyName("seconds_remaining")] double? SecondsRemaining);
