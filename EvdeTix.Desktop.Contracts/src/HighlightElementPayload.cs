using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EvdeTix.Desktop.Contracts;

/// <summary>
/// Payload til <c>highlight-element</c>-kommandoen. Selektoren kan være sendt
/// som fuld selektorstreng (<see cref="Selector"/>) eller som liste af enkelt-
/// led (<see cref="SelectorParts"/>).
/// </summary>
public sealed record HighlightElementPayload(
    [property: JsonPropertyName("selectorEngine")]      string? SelectorEngine = null,
    [property: JsonPropertyName("selector")]            string? Selector = null,
    [property: JsonPropertyName("selectorParts")]       IReadOnlyList<SelectorPartContract>? SelectorParts = null,
    [property: JsonPropertyName("windowTitle")]         string? WindowTitle = null,
    [property: JsonPropertyName("x")]                   int? X = null,
    [property: JsonPropertyName("y")]                   int? Y = null,
    [property: JsonPropertyName("hideRpaStationOnHighlight")] bool HideRpaStationOnHighlight = false,
    [property: JsonPropertyName("selectorHealing")]     bool SelectorHealing = true,
    [property: JsonPropertyName("requestId")]           string? RequestId = null,
    [property: JsonPropertyName("selectorPolicy")]      string? SelectorPolicy = null);
