using System.Text.Json.Serialization;

namespace EvdeTix.Desktop.Contracts;

/// <summary>
/// Payload til <c>indicate-element</c>-kommandoen. Bygges af brain'en og
/// sendes til helperen via JSON.
/// </summary>
public sealed record IndicateElementPayload(
    [property: JsonPropertyName("activityId")] string ActivityId,
    [property: JsonPropertyName("indicateWithSpace")] bool IndicateWithSpace = false,
    [property: JsonPropertyName("hideRpaStationOnIndicate")] bool HideRpaStationOnIndicate = false,
    [property: JsonPropertyName("selectorEngine")] string? SelectorEngine = null,
    [property: JsonPropertyName("captureField")] string? CaptureField = null);
