/*
 * Defines immutable records for the JSON payloads of element results. An indicate result carries
 * the picked screen point, selector details and optional preview evidence nested as a
 * StepPreviewEvidenceContract. A highlight result reports a match count and selector quality.
 * Every key is fixed by JsonPropertyName, which takes precedence over any serializer naming
 * policy, so evidence keys stay snake_case and the others camelCase. Optional members default to
 * null or false, so senders may leave them out.
 */
#nullable enable

namespace EvdeTix.Desktop.Contracts;

using System.Text.Json.Serialization;

/// <summary>
/// Only the four leading strings are required. Image size and DPI are nullable, so a missing value
/// stays distinct from zero.
/// </summary>
public sealed record StepPreviewEvidenceContract(
    [property: JsonPropertyName("captured_at")] string CapturedAt,
    [property: JsonPropertyName("source_channel")] string SourceChannel,
    [property: JsonPropertyName("privacy_state")] string PrivacyState,
    [property: JsonPropertyName("capture_kind")] string CaptureKind,
    [property: JsonPropertyName("screen_device")] string? ScreenDevice = null,
    [property: JsonPropertyName("screen_bounds")] PreviewRectangleContract? ScreenBounds = null,
    [property: JsonPropertyName("crop_bounds")] PreviewRectangleContract? CropBounds = null,
    [property: JsonPropertyName("target_bounds")] PreviewRectangleContract? TargetBounds = null,
    [property: JsonPropertyName("cursor")] PreviewPointContract? Cursor = null,
    [property: JsonPropertyName("image_width")] int? ImageWidth = null,
    [property: JsonPropertyName("image_height")] int? ImageHeight = null,
    [property: JsonPropertyName("dpi_x")] float? DpiX = null,
    [property: JsonPropertyName("dpi_y")] float? DpiY = null,
    [property: JsonPropertyName("status")] string? Status = null);

/// <summary>
/// ElementInfo stays a raw JsonElement, so its shape is never bound to a type here. A failed
/// indicate can still return ActivityId and the point along with Error.
/// </summary>
public sealed record IndicateResultPayload(
    [property: JsonPropertyName("activityId")] string ActivityId,
    [property: JsonPropertyName("x")] int X,
    [property: JsonPropertyName("y")] int Y,
    [property: JsonPropertyName("selector")] string? Selector = null,
    [property: JsonPropertyName("selectorEngine")] string? SelectorEngine = null,
    [property: JsonPropertyName("windowTitle")] string? WindowTitle = null,
    [property: JsonPropertyName("elementInfo")] System.Text.Json.JsonElement? ElementInfo = null,
    [property: JsonPropertyName("captureField")] string? CaptureField = null,
    [property: JsonPropertyName("screenshotPath")] string? ScreenshotPath = null,
    [property: JsonPropertyName("previewEvidence")] StepPreviewEvidenceContract? PreviewEvidence = null,
    [property: JsonPropertyName("error")] string? Error = null);

/// <summary>
/// Count is the only required value, and UsedCoordinatesFallback reads as false when it is absent.
/// </summary>
public sealed record HighlightResultPayload(
    [property: JsonPropertyName("count")] int Count,
    [property: JsonPropertyName("name")] string? Name = null,
    [property: JsonPropertyName("selectorQuality")] string? SelectorQuality = null,
    [property: JsonPropertyName("selectorConfidence")] int? SelectorConfidence = null,
    [property: JsonPropertyName("usedCoordinatesFallback")] bool UsedCoordinatesFallback = false,
    [property: JsonPropertyName("requestId")] string? RequestId = null,
    [property: JsonPropertyName("error")] string? Error = null);
