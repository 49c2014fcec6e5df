/*
 * Immutable JSON records for a captured recording event and for integer rectangle and point
 * coordinates, with explicit snake_case or lowercase field names.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EvdeTix.Desktop.Contracts;

/// <summary>
/// Data keeps arbitrary JSON unparsed as a JsonElement; only EventType, Timestamp and Data are
/// required, the rest default to null.
/// </summary>
public sealed record RecordingEventPayload(
    [property: JsonPropertyName("event_type")] string EventType,
    [property: JsonPropertyName("timestamp")] double Timestamp,
    [property: JsonPropertyName("data")] JsonElement Data,
    [property: JsonPropertyName("element_info")] JsonElement? ElementInfo = null,
    [property: JsonPropertyName("screenshot_path")] string? ScreenshotPath = null,
    [property: JsonPropertyName("screenshot_data")] string? ScreenshotData = null,
    [property: JsonPropertyName("preview_evidence")] StepPreviewEvidenceContract? PreviewEvidence = null);

/// <summary>
/// Edges are stored as four absolute coordinates rather than as a position plus width and height.
/// </summary>
public sealed record PreviewRectangleContract(
    [property: JsonPropertyName("left")] int Left,
    [property: JsonPropertyName("top")] int Top,
    [property: JsonPropertyName("right")] int Right,
    [property: JsonPropertyName("bottom")] int Bottom);

public sealed record PreviewPointContract(
    [property: JsonPropertyName("x")] int X,
    [property: JsonPropertyName("y")] int Y);
