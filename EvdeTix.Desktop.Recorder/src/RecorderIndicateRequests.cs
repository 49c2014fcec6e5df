using System.Collections.Generic;
using EvdeTix.Desktop.Selectors;

namespace EvdeTix.Desktop.Recorder;

/// <summary>
/// Input for a highlight: a selector (optionally split into parts) with its window title,
/// or a raw point given by X/Y.
/// </summary>
public sealed record HighlightRequest(
    string? Selector,
    IReadOnlyList<SelectorPart>? SelectorParts,
    string? WindowTitle,
    int? X,
    int? Y,
    bool HideAssistant = false,
    bool SelectorHealing = true,
    SelectorPolicyMode Policy = SelectorPolicyMode.Legacy);

/// <summary>
/// Visual spec of a highlight: the element bounds and/or point, colour, duration and
/// whether the point marker is shown.
/// </summary>
public sealed record HighlightPresentation(
    ElementBounds? Bounds,
    int?           X,
    int?           Y,
    string         Color,
    int            DurationMs,
    bool           ShowPoint = true);

/// <summary>
/// What a highlight reports: the number of matched elements, an optional name, the selector
/// quality and confidence, and whether coordinates were used instead of a selector.
/// </summary>
public sealed record HighlightOutcome(
    int Count,
    string? Name = null,
    string? SelectorQuality = null,
    int? SelectorConfidence = null,
    bool UsedCoordinatesFallback = false);

/// <summary>
/// Indicate by activity: the activity id, whether to indicate with spaces, whether to hide the
/// assistant, and an optional capture field name.
/// </summary>
public sealed record IndicateRequest(
    string ActivityId,
    bool IndicateWithSpace = false,
    bool HideAssistant = false,
    string? CaptureField = null);
